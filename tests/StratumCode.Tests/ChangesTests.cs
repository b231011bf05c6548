/*
 * Drives ChangesPanel against real git repositories: it lists changed and untracked files, reverts
 * one file or the whole repository after a question, undoes that revert, commits, pushes to a
 * local bare remote and summarises a pull request. The second class has the CLI draft a commit
 * message from the diff. Each step awaits one of the panel's async methods, then reads its row
 * texts, captions and flags.
 */
using Lorledor.Work;

namespace StratumCode.Tests;

/// <summary>The Changes dock's work through git: changes listed, reverted with a backup and restored, a commit made and pushed.</summary>
[Collection("cli")]
public class ChangesTests
{
    // A control made on the test's thread would install WinForms' context there, and with no message loop the awaits never come back.
    public ChangesTests() => WindowsFormsSynchronizationContext.AutoInstall = false;

    [Fact]
    public async Task ChangesAreListedRevertedAndRestored()
    {
        var repo = TestEnv.Repo();
        string a = Path.Combine(repo, "a.txt"), made = Path.Combine(repo, "new", "b.txt");
        // The committed a.txt holds a and a newline, as the revert check shows. The test changes
        // it and adds an untracked file in a new folder.
        File.WriteAllText(a, "changed\n");
        Directory.CreateDirectory(Path.GetDirectoryName(made)!);
        File.WriteAllText(made, "new\n");
        string? asked = null;
        // The lambda records the question it is given and answers yes to any non-null one.
        var panel = new ChangesPanel { AnswerFor = q => (asked = q) != null };
        panel.Follow(repo);
        await panel.RefreshNowAsync();
        Assert.Equal(["M  a.txt", "??  new/b.txt"], panel.RowTexts);

        panel.SelectRow(panel.RowOf("a.txt"));
        Assert.Contains("+changed", panel.DiffText);
        // With a file row selected, the button restores that file; after a refresh leaves none
        // selected, it offers to revert the whole repository.
        Assert.Equal("Restore", panel.RevertCaption);
        await panel.RevertAsync();
        Assert.Equal("a\n", File.ReadAllText(a));
        Assert.Equal(["??  new/b.txt"], panel.RowTexts);

        File.WriteAllText(a, "again\n");
        await panel.RefreshNowAsync();
        Assert.Equal("Revert repository", panel.RevertCaption);
        await panel.RevertAsync();
        Assert.StartsWith("Restore all changes to:", asked);
        Assert.Contains("new/b.txt", asked);
        // The whole-repository revert also deletes untracked files, as made no longer exists.
        Assert.Equal((0, "a\n", false), (panel.ListCount, File.ReadAllText(a), File.Exists(made)));
        Assert.True(panel.UndoRevertShown);

        // The revert kept a backup, so undoing it brings back both the edited file and the
        // untracked one, and hides the undo button again.
        await panel.UndoRevertAsync();
        Assert.Equal(("again\n", "new\n", 2), (File.ReadAllText(a), File.ReadAllText(made), panel.ListCount));
        Assert.False(panel.UndoRevertShown);

        // A no answer leaves both changes listed.
        panel.AnswerFor = _ => false;
        await panel.RevertAsync();
        Assert.Equal(2, panel.ListCount);
    }

    [Fact]
    public async Task ACommitIsMadeAndPushed()
    {
        var repo = TestEnv.Repo();
        var bare = TestEnv.NewDir("origin.git");
        Worktrees.Git(bare, "init", "-q", "--bare", "-b", "main");
        Worktrees.Git(repo, "remote", "add", "origin", bare);
        var panel = new ChangesPanel();
        panel.Follow(repo);
        await panel.RefreshNowAsync();
        // The new branch isn't on the remote yet, so Push is enabled even before any commit and
        // turns off once pushed.
        Assert.True(panel.PushEnabled);
        await panel.PushAsync();
        Assert.False(panel.PushEnabled);

        File.WriteAllText(Path.Combine(repo, "a.txt"), "changed\n");
        await panel.RefreshNowAsync();
        // Commit stays off while the message is empty, even with a change listed; once a message
        // is set, the caption names the branch.
        Assert.False(panel.CommitEnabled);
        panel.Message = "Change a";
        Assert.Equal("Commit main", panel.CommitCaption);
        await panel.CommitAsync();
        Assert.Equal(("Change a", 0, ""), (Worktrees.Git(repo, "log", "-1", "--pretty=%s").output.Trim(), panel.ListCount, panel.Message));
        // ↑1 counts the one commit not yet on the remote; after the push the title shows no arrow.
        Assert.StartsWith("main ↑1", panel.TitleText);
        // ShowCommits(true) lists commits in place of files, here two rows, and selecting the
        // first shows its diff.
        panel.ShowCommits(true);
        panel.SelectRow(0);
        Assert.Equal(2, panel.ListCount);
        Assert.Contains("+changed", panel.DiffText);
        panel.ShowCommits(false);

        await panel.PushAsync();
        Assert.Equal("Change a", Worktrees.Git(bare, "log", "-1", "--pretty=%s", "main").output.Trim());
        Assert.StartsWith("main - ", panel.TitleText);
    }

    [Fact]
    public void PullRequestIsSummarisedFromGitHubsJson() =>
        Assert.Equal("Create PR to main from written-while-viewing",
            ChangesPanel.Summarise("{\"base\":{\"ref\":\"main\"},\"head\":{\"ref\":\"written-while-viewing\"}}"));
}

/// <summary>Write message behind the licence gate: the real CLI drafts the commit message against the stand-in model API.</summary>
[Collection("cli")]
public class ChangesMessageTests(CliFixture cli)
{
    [Fact]
    public async Task MessageIsWrittenFromTheDiff()
    {
        // Turned off before the panel is made, for the same reason as in ChangesTests'
        // constructor.
        WindowsFormsSynchronizationContext.AutoInstall = false;
        var repo = Path.Combine(cli.Folder, "message");
        Directory.CreateDirectory(repo);
        Worktrees.Git(repo, "init", "-q", "-b", "main");
        File.WriteAllText(Path.Combine(repo, "a.txt"), "a\n");
        var panel = new ChangesPanel();
        panel.Follow(repo);
        await panel.RefreshNowAsync();

        // Only a non-blank message and an enabled Commit are checked, since the wording comes from
        // the model's answer.
        await panel.WriteMessageAsync("add a");
        Assert.NotEmpty(panel.Message.Trim());
        Assert.True(panel.CommitEnabled);
    }
}
