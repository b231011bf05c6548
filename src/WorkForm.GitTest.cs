#pragma warning disable IDE1006
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using Lorledor.UI;

namespace Lorledor.Work;

public sealed partial class WorkForm : StratumRibbonForm, IWorkHost
{
    #region Self test

    /// <summary>Scripted drive of the whole window against a throwaway Vega repo: Write message and Commit, Push, history selection and a linked worktree. Every step asserts the text the window actually shows and logs each failure. Returns the number of failed steps.</summary>
    public async Task<int> GitTestAsync(StringBuilder log, string folder)
    {
        int failed = 0;
        // Failures are counted and logged but never stop the run, so later steps still execute and
        // the return value is the total of failed checks.
        bool expected (bool pass, string detail) { if (!pass) { failed++; log.AppendLine("FAIL " + detail); } return pass; }

        // Nothing below may touch the page until its handle exists.
        await Wait(() => repositoryPage.IsHandleCreated, 20000);
        folder = Path.GetFullPath(folder);
        string repo = Path.Combine(folder, "vega"), bare = Path.Combine(folder, "remote.git"), wt = Path.Combine(folder, "linked");
        Directory.CreateDirectory(repo);
        Run(folder, "init", "-q", "--bare", "-b", "main", bare);
        Run(repo, "init", "-q", "-b", "main");
        Run(repo, "config", "user.name", "Lorledor");
        Run(repo, "config", "user.email", "work@test");
        // Written into the working tree rather than .git, so it is tracked and committed. Its
        // first line later appears as context in the history diff.
        File.WriteAllText(Path.Combine(repo, "COMMIT_EDITMSG"), "seed stray message line one\nline two\n");
        Run(repo, "add", "-A");
        Run(repo, "commit", "-q", "-m", "add Rust source and a README");
        Run(repo, "remote", "add", "origin", bare);
        Run(repo, "push", "-q", "-u", "origin", "main");

        WorkThread thread = new() { Name = "vega", Folder = repo };
        // This folder does not exist until the worktree is added further down, so this thread must
        // not be selected before then.
        WorkThread thread2 = new() { Name = "vega-linked", Folder = wt };
        workspace.Areas.Add(new WorkArea { Name = "vega", Products = { new WorkProduct { Name = "main", Threads = { thread, thread2 } } } });
        BuildString(null, false);
        // Windows paths compare case-insensitively. First throws if the tree has no matching node.
        threadTree.SelectedNode = Nodes(threadTree.Nodes).First(n => ((WorkThread) n.Tag!).Folder.Equals(repo, StringComparison.OrdinalIgnoreCase));
        await Wait(() => repositoryPage.IsHandleCreated && !repositoryPage.Busy, 8000);
        SyncRepository();
        await repositoryPage.RefreshNowAsync();
        expected(repositoryPage.TitleText.Contains("main - Lorledor"), "title " + repositoryPage.TitleText.Replace('\n', '|'));
        expected(repositoryPage.GitLineText.StartsWith("Lorledor\nGitHub"), "long git label " + repositoryPage.GitLineText.Replace('\n', '|'));
        expected(repositoryPage.GitLineText.Contains("%"), "divergence missing from git label");
        expected(repositoryPage.PushCaption == "Push" && !repositoryPage.PushEnabled && !repositoryPage.PrEnabled, $"clean push state, push '{repositoryPage.PushCaption}' pr {repositoryPage.PrEnabled}");
        expected(repositoryPage.CommitsCaption == "Commits", "Commits caption on feature " + repositoryPage.CommitsCaption);

        File.AppendAllText(Path.Combine(repo, "COMMIT_EDITMSG"), "native check draft\n");
        File.WriteAllText(Path.Combine(repo, "main.rs"), "fn main() { println!(\"changed\"); }\n");
        await repositoryPage.RefreshNowAsync();
        expected(repositoryPage.FilesCaption == "Changes" && repositoryPage.CommitCaption == "Commit main", $"change panel captions {repositoryPage.FilesCaption} / {repositoryPage.CommitCaption}");
        // Pending file changes alone must not enable Commit.
        expected(!repositoryPage.CommitEnabled, "Commit enabled with an empty message");

        await repositoryPage.WriteMessageAsync();
        // Only the first line of the drafted message is compared, because git's %s yields the
        // subject.
        string written = repositoryPage.Message.Trim(), subject = written.Split('\n')[0].Trim();
        expected(subject.Length is > 0 and < 100, "native draft subject " + written.Replace("\"", "'"));
        expected(repositoryPage.CommitEnabled, "Commit disabled with a message");
        await repositoryPage.CommitAsync();
        expected(Run(repo, "log", "-1", "--pretty=%s") == subject, "native commit " + Run(repo, "log", "-1", "--pretty=%s"));
        // ↑1 means one local commit is not yet on origin.
        expected(repositoryPage.FilesCaption == "Checks" && repositoryPage.TitleText.Contains("↑1"), "checks panel after commit " + repositoryPage.TitleText.Replace('\n', '|'));
        expected(repositoryPage.GitLineText.StartsWith("Lorledor\nGitHub") && repositoryPage.PushCaption == "Push" && repositoryPage.PushEnabled, $"push enabled {repositoryPage.GitLineText.Replace('\n', '|')} / {repositoryPage.PushCaption}");
        repositoryPage.ShowCommits(true);
        // Two rows: the seed commit and the one just made.
        expected(repositoryPage.CommitsCaption == "Commits" && repositoryPage.ListCount == 2, "Commits caption " + repositoryPage.CommitsCaption);
        repositoryPage.SelectRow(0);
        // Selecting a row loads its diff asynchronously, so wait for both the added line and the
        // context line.
        await Wait(() => repositoryPage.DiffText.Contains("+native check draft") && repositoryPage.DiffText.Contains("seed stray message line one"), 8000);
        expected(repositoryPage.DiffText.Contains("main.rs") && repositoryPage.DiffText.Contains("seed stray message line one"), "historical diff missing");
        // Lets pending layout and paint finish before the page is captured.
        await Task.Delay(200);
        Application.DoEvents();
        using (Bitmap bitmap = new(repositoryPage.Width, repositoryPage.Height)) { repositoryPage.DrawToBitmap(bitmap, new Rectangle(0, 0, repositoryPage.Width, repositoryPage.Height)); bitmap.Save(Path.Combine(folder, "pinned.png")); }

        await repositoryPage.PushAsync();
        // Reads main directly from the bare remote to prove the push arrived.
        expected(Run(folder, "-C", bare, "log", "-1", "--pretty=%s", "main") == subject, "origin received");
        expected(repositoryPage.GitLineText.StartsWith("Lorledor\nGitHub") && repositoryPage.PushCaption == "Push", "clean push " + repositoryPage.GitLineText.Replace('\n', '|'));

        repositoryPage.ShowCommits(false);
        // A new branch is required because git refuses to check out main in a second worktree
        // while the first one has it.
        Run(repo, "worktree", "add", "-q", "-b", "written-while-viewing", wt);
        threadTree.SelectedNode = Nodes(threadTree.Nodes).First(n => ((WorkThread) n.Tag!).Folder.EndsWith("linked", StringComparison.OrdinalIgnoreCase));
        await Wait(() => repositoryPage.IsHandleCreated && !repositoryPage.Busy, 8000);
        SyncRepository(showLocal);

        await repositoryPage.RefreshNowAsync();
        expected(repositoryPage.TitleText.Contains("written-while-viewing") && repositoryPage.GitLineText.StartsWith("Lorledor\nGitHub"), "feature push " + repositoryPage.GitLineText.Replace('\n', '|'));
        expected(repositoryPage.PushEnabled, "Push disabled on feature");
        await repositoryPage.PushAsync();
        expected(repositoryPage.GitLineText.Contains("github.com"), "forge label " + repositoryPage.GitLineText.Replace('\n', '|'));
        string summary = ChangesPanel.Summarise("{\"base\":{\"ref\":\"main\"},\"head\":{\"ref\":\"written-while-viewing\"}}");
        expected(summary == "Create PR to main from written-while-viewing", "native PR summary " + summary);

        string here = Path.GetFullPath(AppContext.BaseDirectory);
        // A .git file also counts, since linked worktrees and submodules use one.
        while (here is not null && !Directory.Exists(Path.Combine(here, ".git")) && !File.Exists(Path.Combine(here, ".git")))
            here = Path.GetDirectoryName(here);
        if (here is not null)
        {
            WorkThread thread3 = new() { Name = "Lorledor Forms", Folder = here };
            workspace.Areas[^1].Products[0].Threads.Add(thread3);
            BuildString(null, false);
            threadTree.SelectedNode = Nodes(threadTree.Nodes).First(n => ReferenceEquals(n.Tag, thread3));
            await Wait(() => repositoryPage.IsHandleCreated && !repositoryPage.Busy, 8000);
            await repositoryPage.RefreshNowAsync();
            // Logged only, not asserted, because the result depends on whatever repository hosts
            // the build.
            log.AppendLine("self repo  " + repositoryPage.GitLineText.Replace('\n', '|') + "  " + repositoryPage.PrCaption + (repositoryPage.PrEnabled ? " (PR)" : " (no PR)"));
        }
        // --force removes the worktree even if it still has changes.
        Run(repo, "worktree", "remove", "--force", wt);

        return failed;
    }

    #endregion
}
