/*
 * Builds a throwaway git repository with a bare remote and registers it as work threads in the
 * window's tree. It then drives the changes panel through refresh, message drafting, commit,
 * history viewing and push, checking its captions and text after each step. Each tree selection is
 * followed by a wait until the panel has a handle and is idle, then a sync and refresh, before any
 * state is read. Git commands run through Run and the panel share one repository, so the steps
 * only hold in this order.
 */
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
        // Failed checks are counted here; the closure logs each failure with its detail and hands
        // back the result.
        int failed = 0;
        bool expected (bool pass, string detail) { if (!pass) { failed++; log.AppendLine("FAIL " + detail); } return pass; }

        // No git work starts until the panel exists, so the first selection has something to load
        // into.
        await Wait(() => changesPanel.IsHandleCreated, 20000);
        folder = Path.GetFullPath(folder);
        // The linked worktree path is only reserved here; the worktree itself is created much
        // later.
        string repo = Path.Combine(folder, "vega"), bare = Path.Combine(folder, "remote.git"), wt = Path.Combine(folder, "linked");
        Directory.CreateDirectory(repo);
        // The bare remote is created on main first, so the upstream push below has a target.
        Run(folder, "init", "-q", "--bare", "-b", "main", bare);
        Run(repo, "init", "-q", "-b", "main");
        // The user name set here is the text later expected in the title and the git label.
        Run(repo, "config", "user.name", "Lorledor");
        Run(repo, "config", "user.email", "work@test");
        // The file sits in the working tree, so the seed commit tracks it; appending to it later
        // gives the history diff a known context line.
        File.WriteAllText(Path.Combine(repo, "COMMIT_EDITMSG"), "seed stray message line one\nline two\n");
        Run(repo, "add", "-A");
        Run(repo, "commit", "-q", "-m", "add Rust source and a README");
        Run(repo, "remote", "add", "origin", bare);
        Run(repo, "push", "-q", "-u", "origin", "main");

        WorkThread thread = new() { Name = "vega", Folder = repo };
        WorkThread thread2 = new() { Name = "vega-linked", Folder = wt };
        // The second thread points at a folder that does not exist yet.
        workIndex.Areas.Add(new WorkArea { Name = "vega", Products = { new WorkProduct { Name = "main", Threads = { thread, thread2 } } } });
        RefreshTree(null, false);
        // Every node's Tag is cast to WorkThread, and First throws if no node matches the
        // repository folder.
        tree.SelectedNode = Nodes(tree.Nodes).First(n => ((WorkThread) n.Tag!).Folder.Equals(repo, StringComparison.OrdinalIgnoreCase));
        await Wait(() => changesPanel.IsHandleCreated && !changesPanel.Busy, 8000);
        SyncRepository();
        await changesPanel.RefreshNowAsync();
        expected(changesPanel.TitleText.Contains("main - Lorledor"), "title " + changesPanel.TitleText.Replace('\n', '|'));
        expected(changesPanel.GitLineText.StartsWith("Lorledor\nGitHub"), "long git label " + changesPanel.GitLineText.Replace('\n', '|'));
        expected(changesPanel.GitLineText.Contains("%"), "divergence missing from git label");
        // Main has just been pushed, so Push and PR are expected to be disabled.
        expected(changesPanel.PushCaption == "Push" && !changesPanel.PushEnabled && !changesPanel.PrEnabled, $"clean push state, push '{changesPanel.PushCaption}' pr {changesPanel.PrEnabled}");
        expected(changesPanel.CommitsCaption == "Commits", "Commits caption on feature " + changesPanel.CommitsCaption);

        // Two changes result: an edit to the tracked file and a new untracked main.rs.
        File.AppendAllText(Path.Combine(repo, "COMMIT_EDITMSG"), "native check draft\n");
        File.WriteAllText(Path.Combine(repo, "main.rs"), "fn main() { println!(\"changed\"); }\n");
        await changesPanel.RefreshNowAsync();
        expected(changesPanel.FilesCaption == "Changes" && changesPanel.CommitCaption == "Commit main", $"change panel captions {changesPanel.FilesCaption} / {changesPanel.CommitCaption}");
        expected(!changesPanel.CommitEnabled, "Commit enabled with an empty message");

        // The panel writes its own draft; only the first line is kept as the subject, which must
        // be 1 to 99 characters.
        await changesPanel.WriteMessageAsync();
        string written = changesPanel.Message.Trim(), subject = written.Split('\n')[0].Trim();
        expected(subject.Length is > 0 and < 100, "native draft subject " + written.Replace("\"", "'"));
        expected(changesPanel.CommitEnabled, "Commit disabled with a message");
        await changesPanel.CommitAsync();
        expected(Run(repo, "log", "-1", "--pretty=%s") == subject, "native commit " + Run(repo, "log", "-1", "--pretty=%s"));
        // After committing, the panel is expected to switch to Checks and show one commit ahead of
        // origin.
        expected(changesPanel.FilesCaption == "Checks" && changesPanel.TitleText.Contains("↑1"), "checks panel after commit " + changesPanel.TitleText.Replace('\n', '|'));
        expected(changesPanel.GitLineText.StartsWith("Lorledor\nGitHub") && changesPanel.PushCaption == "Push" && changesPanel.PushEnabled, $"push enabled {changesPanel.GitLineText.Replace('\n', '|')} / {changesPanel.PushCaption}");
        changesPanel.ShowCommits(true);
        // Two rows are expected: the seed commit and the new one.
        expected(changesPanel.CommitsCaption == "Commits" && changesPanel.ListCount == 2, "Commits caption " + changesPanel.CommitsCaption);
        changesPanel.SelectRow(0);
        // Row 0 is the newest commit, so its diff should carry the appended line and the seed line
        // around it.
        await Wait(() => changesPanel.DiffText.Contains("+native check draft") && changesPanel.DiffText.Contains("seed stray message line one"), 8000);
        expected(changesPanel.DiffText.Contains("main.rs") && changesPanel.DiffText.Contains("seed stray message line one"), "historical diff missing");
        // The short delay and DoEvents let the panel paint before it is captured to pinned.png.
        await Task.Delay(200);
        Application.DoEvents();
        using (Bitmap bitmap = new(changesPanel.Width, changesPanel.Height)) { changesPanel.DrawToBitmap(bitmap, new Rectangle(0, 0, changesPanel.Width, changesPanel.Height)); bitmap.Save(Path.Combine(folder, "pinned.png")); }

        await changesPanel.PushAsync();
        // The remote is read directly with git -C, so this check does not depend on what the panel
        // reports.
        expected(Run(folder, "-C", bare, "log", "-1", "--pretty=%s", "main") == subject, "origin received");
        expected(changesPanel.GitLineText.StartsWith("Lorledor\nGitHub") && changesPanel.PushCaption == "Push", "clean push " + changesPanel.GitLineText.Replace('\n', '|'));

        changesPanel.ShowCommits(false);
        // The worktree is added on a new branch, which gives the second thread an existing folder.
        Run(repo, "worktree", "add", "-q", "-b", "written-while-viewing", wt);
        tree.SelectedNode = Nodes(tree.Nodes).First(n => ((WorkThread) n.Tag!).Folder.EndsWith("linked", StringComparison.OrdinalIgnoreCase));
        await Wait(() => changesPanel.IsHandleCreated && !changesPanel.Busy, 8000);
        SyncRepository(showLocal);

        await changesPanel.RefreshNowAsync();
        expected(changesPanel.TitleText.Contains("written-while-viewing") && changesPanel.GitLineText.StartsWith("Lorledor\nGitHub"), "feature push " + changesPanel.GitLineText.Replace('\n', '|'));
        expected(changesPanel.PushEnabled, "Push disabled on feature");
        await changesPanel.PushAsync();
        expected(changesPanel.GitLineText.Contains("github.com"), "forge label " + changesPanel.GitLineText.Replace('\n', '|'));
        // Summarise is checked on its own with a minimal JSON body holding only base.ref and
        // head.ref.
        string summary = ChangesPanel.Summarise("{\"base\":{\"ref\":\"main\"},\"head\":{\"ref\":\"written-while-viewing\"}}");
        expected(summary == "Create PR to main from written-while-viewing", "native PR summary " + summary);

        // This walks up from the app directory until .git exists as a folder or a file, as in a
        // linked worktree; GetDirectoryName returns null at the root, which ends the loop.
        string here = Path.GetFullPath(AppContext.BaseDirectory);
        while (here is not null && !Directory.Exists(Path.Combine(here, ".git")) && !File.Exists(Path.Combine(here, ".git")))
            here = Path.GetDirectoryName(here);
        if (here is not null)
        {
            WorkThread thread3 = new() { Name = "Lorledor Forms", Folder = here };
            // The thread is appended to the last area's first product.
            workIndex.Areas[^1].Products[0].Threads.Add(thread3);
            RefreshTree(null, false);
            tree.SelectedNode = Nodes(tree.Nodes).First(n => ReferenceEquals(n.Tag, thread3));
            await Wait(() => changesPanel.IsHandleCreated && !changesPanel.Busy, 8000);
            await changesPanel.RefreshNowAsync();
            // This result is only logged and never counted as a failure.
            log.AppendLine("self repo  " + changesPanel.GitLineText.Replace('\n', '|') + "  " + changesPanel.PrCaption + (changesPanel.PrEnabled ? " (PR)" : " (no PR)"));
        }
        // Forced removal drops the linked worktree even if it still has local changes.
        Run(repo, "worktree", "remove", "--force", wt);

        // Zero means every check passed.
        return failed;
    }

    #endregion
}
