/*
 * Exercises the Git worktree helpers and the worktrees panel against real temporary repositories
 * made with Repo and Commit. RepoWithTree is the shared setup for both classes: it excludes the
 * .lorledor folder in the main tree, then adds a feature/x worktree inside it. Each test builds
 * commits, edits or locks, then checks what List, StateOf, Merge, Remove and the panel report. The
 * panel tests clear the synchronization context while they block on the panel's asynchronous work,
 * and put it back afterwards.
 */
using System.IO;
using System.Reflection;
using Lorledor.Work;
using static StratumCode.Tests.TestEnv;

namespace StratumCode.Tests;

/// <summary>Git worktrees (Worktrees.cs) against real git in temporary repositories.</summary>
public class WorktreesTests
{
    internal static (string repo, string tree) RepoWithTree()
    {
        // Inside the repo, as the CLI's trees are, so git still runs from a removed tree's parent.
        var repo = Repo();
        // The exclude comes first: without it, the nested tree would show in the main tree's
        // status, and its Changed count would no longer be 0.
        Worktrees.Exclude(Worktrees.List(repo)[0]);
        var tree = Path.Combine(repo, ".lorledor", "feat");
        Worktrees.Git(repo, "worktree", "add", "-q", "-b", "feature/x", tree);
        return (repo, tree);
    }

    /// <summary>
    /// List returns full paths, so the path is normalised before matching. Single throws unless
    /// exactly one worktree matches.
    /// </summary>
    static Worktree At(string repo, string path) => Worktrees.List(repo).Single(w => w.Path == Path.GetFullPath(path));

    [Fact]
    public void ListAndStateCountChangesAndCommitsAgainstTheBase()
    {
        var (repo, tree) = RepoWithTree();
        File.WriteAllText(Path.Combine(tree, "b.txt"), "b\n");
        Commit(tree, "on the branch");
        File.WriteAllText(Path.Combine(tree, "a.txt"), "changed\n");
        File.WriteAllText(Path.Combine(tree, "new.txt"), "untracked\n");
        File.WriteAllText(Path.Combine(repo, "c.txt"), "c\n");
        // Trace: the branch has one commit (b.txt), one modified file (a.txt) and one untracked
        // file (new.txt). Main has one commit the branch lacks (c.txt). That gives Changed 2,
        // Ahead 1, Behind 1 and not merged.
        Commit(repo, "on main");

        var list = Worktrees.List(repo);

        Assert.Equal(new[] { Path.GetFullPath(repo), Path.GetFullPath(tree) }, list.Select(w => w.Path));
        Assert.Equal(new[] { true, false }, list.Select(w => w.Main));
        Assert.Equal(new[] { "main", "feature/x" }, list.Select(w => w.Branch));
        var state = Worktrees.StateOf(list[1], "main");
        Assert.Equal((2, 1, 1, false), (state.Changed, state.Ahead, state.Behind, state.Merged));
        var main = Worktrees.StateOf(list[0], "main");
        Assert.Equal((0, 0, 0, false), (main.Changed, main.Ahead, main.Behind, main.Merged));
        // From inside the tree, MainOf gives the main worktree and TopOf gives the tree's own top.
        // A folder outside any repository has no top.
        Assert.Equal(Path.GetFullPath(repo), Worktrees.MainOf(tree));
        Assert.Equal(Path.GetFullPath(tree), Worktrees.TopOf(tree));
        Assert.Null(Worktrees.TopOf(NewDir("plain")));
    }

    [Fact]
    public void LocksNameTheirHolderAndDetachedTreesSaySo()
    {
        var (repo, tree) = RepoWithTree();
        // The lock reason carries a process number, which LockPid reads back out of the text.
        Worktrees.Git(repo, "worktree", "lock", "--reason", "claude session pid 2147483000", tree);
        var detached = tree + "-d";
        Worktrees.Git(repo, "worktree", "add", "-q", "--detach", detached);
        // This lock has no reason and the tree has no branch, which gives the LockedBare,
        // "(detached)" and non-stale case checked below.
        Worktrees.Git(repo, "worktree", "lock", detached);

        var (held, bare) = (At(repo, tree), At(repo, detached));

        Assert.Equal(2147483000, held.LockPid);
        Assert.True(held.StaleLock);
        Assert.Equal((true, "(detached)", false, true), (bare.LockedBare, bare.Branch, bare.StaleLock, bare.Locked));
        // Unlock returns null on success, and relisting confirms the lock is gone.
        Assert.Null(Worktrees.Unlock(bare));
        Assert.False(At(repo, detached).Locked);
    }

    [Fact]
    public void MergeThenRemoveDeletesTheMergedBranch()
    {
        var (repo, tree) = RepoWithTree();
        File.WriteAllText(Path.Combine(tree, "b.txt"), "b\n");
        Commit(tree, "work");
        var (main, w) = (Worktrees.List(repo)[0], At(repo, tree));

        // The main worktree can never be removed; the refusal comes back with ok false and a
        // message.
        Assert.Equal((false, "That is this folder's own Git worktree."), Worktrees.Remove(main, "main", false));
        // Merge refuses while the main tree has uncommitted changes. The file is deleted again
        // before the real merge.
        File.WriteAllText(Path.Combine(repo, "dirty.txt"), "x");
        Assert.Contains("has its own changes", Worktrees.Merge(main, w));
        File.Delete(Path.Combine(repo, "dirty.txt"));
        // A null result means the merge went through, which brings b.txt into the main tree.
        Assert.Null(Worktrees.Merge(main, w));
        Assert.True(File.Exists(Path.Combine(repo, "b.txt")));

        File.WriteAllText(Path.Combine(tree, "a.txt"), "unsaved\n");
        Assert.False(Worktrees.Remove(w, "main", false).ok);
        // Without the last argument, the unsaved a.txt blocks removal; with it, the tree goes.
        // Because feature/x is already merged into main, the branch is deleted too.
        Assert.Equal((true, $"Removed {w.Name}; branch feature/x merged into main and deleted"), Worktrees.Remove(w, "main", true));
        Assert.False(Directory.Exists(tree));
        Assert.DoesNotContain("feature/x", Worktrees.Git(repo, "branch").output);
    }

    [Fact]
    public void MergeConflictIsAbortedAndReported()
    {
        var (repo, tree) = RepoWithTree();
        File.WriteAllText(Path.Combine(tree, "a.txt"), "theirs\n");
        Commit(tree, "theirs");
        File.WriteAllText(Path.Combine(repo, "a.txt"), "ours\n");
        Commit(repo, "ours");
        // Both sides changed a.txt differently. Merge reports the stop, and the empty status shows
        // the merge was aborted, not left half done.
        Assert.StartsWith("Merge stopped: ", Worktrees.Merge(Worktrees.List(repo)[0], At(repo, tree)));
        Assert.Equal("", Worktrees.Git(repo, "status", "--porcelain").output.Trim());
    }

    [Fact]
    public void NewNameTakesUpToFourWordsAndARandomTail()
    {
        // Only the first four words are kept, lowercased and joined by hyphens, followed by four
        // hex digits.
        Assert.Matches("^fix-the-login-bug-[0-9a-f]{4}$", Worktrees.NewName("Fix the login bug in the a form"));
        // This input keeps no words, so the name falls back to "work".
        Assert.Matches("^work-[0-9a-f]{4}$", Worktrees.NewName("é ! x"));
        // The 26-letter word is kept whole, but the second word is cut to five letters.
        Assert.Matches("^abcdefghijklmnopqrstuvwxyz-abcde-[0-9a-f]{4}$", Worktrees.NewName("abcdefghijklmnopqrstuvwxyz abcdef"));
    }

    [Fact]
    public void ExcludeAddsTheFolderOnceAndHidesItFromStatus()
    {
        var repo = Repo();
        var main = Worktrees.List(repo)[0];
        Directory.CreateDirectory(Path.Combine(repo, ".lorledor"));
        File.WriteAllText(Path.Combine(repo, ".lorledor", "x"), "x");
        Assert.True(Worktrees.ShowsInStatus(main));
        // Excluding twice still succeeds, yet the exclude file gets the line only once.
        Assert.Null(Worktrees.Exclude(main));
        Assert.Null(Worktrees.Exclude(main));
        Assert.False(Worktrees.ShowsInStatus(main));
        Assert.Single(File.ReadAllLines(Path.Combine(repo, ".git", "info", "exclude")), l => l == ".lorledor/");
    }
}

/// <summary>The worktrees panel (WorktreesPanel.cs) on a real repository.</summary>
[Collection("cli")]
public class WorktreesPanelTests
{
    /// <summary>
    /// Creating the panel must not install a Windows Forms context on the test thread.
    /// </summary>
    public WorktreesPanelTests() => WindowsFormsSynchronizationContext.AutoInstall = false;

    // Waited for here, with no context to come back to: an awaiting test would move the collection on to another
    // thread than the one Windows Forms posts to, and the window tests after it would wait for ever.
    [Fact]
    public void RemoveKeepsATreeWithUncommittedChanges()
    {
        var (repo, tree) = WorktreesTests.RepoWithTree();
        File.WriteAllText(Path.Combine(tree, "a.txt"), "unsaved\n");
        var outer = SynchronizationContext.Current;
        SynchronizationContext.SetSynchronizationContext(null);
        using var panel = new WorktreesPanel();
        panel.Follow(repo);
        panel.RefreshAsync().Wait();

        // The second state is the feature tree. Its unsaved a.txt makes the removal refuse and
        // leaves the file as it was.
        var (ok, _) = panel.RemoveNowAsync(panel.States[1]).Result;

        SynchronizationContext.SetSynchronizationContext(outer);
        Assert.False(ok);
        Assert.Equal("unsaved\n", File.ReadAllText(Path.Combine(tree, "a.txt")));
    }

    [Fact]
    public void SourceControlHandsTheEditorAPathWithSpacesAsOneArgument()
    {
        var (repo, _) = WorktreesTests.RepoWithTree();
        var spaced = Path.GetFullPath(Path.Combine(repo, ".lorledor", "my tree"));
        Worktrees.Git(repo, "worktree", "add", "-q", "-b", "spaced", spaced);
        // A stand-in editor first on PATH writes down its arguments, one a line.
        var bin = NewDir("editor");
        var said = Path.Combine(bin, "said");
        // The script writes to a temporary file and renames it, so the poll below never reads a
        // half-written list.
        File.WriteAllText(Path.Combine(bin, "code"), $"#!/bin/sh\nprintf '%s\\n' \"$@\" > '{said}.new' && mv '{said}.new' '{said}'\n");
        System.Diagnostics.Process.Start("chmod", "+x " + Path.Combine(bin, "code"))!.WaitForExit();
        // The editor's folder is put first on PATH, so this code script is the one that gets
        // launched.
        lock (typeof(Stubs)) Environment.SetEnvironmentVariable("PATH", bin + ":" + Environment.GetEnvironmentVariable("PATH"));
        var outer = SynchronizationContext.Current;
        SynchronizationContext.SetSynchronizationContext(null);
        using var panel = new WorktreesPanel();
        panel.Follow(repo);
        panel.RefreshAsync().Wait();
        SynchronizationContext.SetSynchronizationContext(outer);
        panel.Select(panel.States.ToList().FindIndex(s => s.Tree.Path == spaced));

        var source = typeof(WorktreesPanel).GetField("source", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(panel);
        // The private button is clicked through Control.OnClick, just as a user click would raise
        // it.
        typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(source, [EventArgs.Empty]);

        // Polls for at most 100 × 100 ms, which is 10 s, while the editor starts.
        for (int i = 0; i < 100 && !File.Exists(said); i++) Thread.Sleep(100);
        // A single line shows the path with a space arrived as one argument.
        Assert.Equal(new[] { spaced }, File.ReadAllLines(said));
    }
}
