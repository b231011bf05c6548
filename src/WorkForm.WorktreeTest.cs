/*
 * Runs an end-to-end worktree self-test against the live form: it seeds a git repo in the given
 * folder, adds a test thread to the index, turns worktree mode on and sends a prompt so a session
 * starts in its own worktree. It then drives the worktrees dock through dismiss, commit, merge and
 * remove, and finally switches worktree mode back off. Each step relies on the state the step
 * before it left, so the order matters. Every check appends a PASS or FAIL line to the log, and
 * the method returns how many checks failed. The shared permissionMode is swapped for the run and
 * put back in the finally block.
 */
using System;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
#pragma warning disable 0168, 2002, 0219, 0414, 0649, 1058, 8073, 8600, 618, 162, 8632, 8653
namespace Lorledor.Work
{
    // Test-only automation: drives the running form through a worktree
    // session - settings, a session, the dock's merge and remove cycles;
    // asserts everything.

    public sealed partial class WorkForm: Lorledor.UI.StratumRibbonForm, IWorkHost
    {
        struct CheckRun
        {
            public StringBuilder log; public int failed;
        }

        /// <summary>
        /// Makes the folder absolute, creates it and commits one README on main, so the merge
        /// target exists locally; the result is the number of failed checks, and 0 means all
        /// passed.
        /// </summary>
        internal async Task<int> WorktreeTestAsync(StringBuilder log, string folder)
        {
            var failed = 0;
            // Waits until the tree is out of label editing and reachable from this thread before
            // it is touched, with 20000 as the limit passed to CheckUntilAsync.
            await CheckUntilAsync(() => !tree.LabelEdit && !tree.InvokeRequired, 20000);
            // Dropping a trailing backslash keeps the later StartsWith(root) test on the session's
            // Cwd working, e.g. a folder given as C:\t\ becomes C:\t.
            var root = Path.GetFullPath(folder).TrimEnd('\\');
            Directory.CreateDirectory(root);
            // A seeded repo, so merge works without a remote.
            SafeGit(root, "init", "-q", "-b", "main");
            File.WriteAllText(Path.Combine(root, "README.md"), "# test\n"); SafeGit(root, "add", "-A");
            SafeGit(root, "commit", "-qm", "init");
            var saved = permissionMode;

            // The thread goes under a fresh area and product, and RefreshTree then gives it a node
            // to select.
            var thread = new WorkThread { Name = "e2e", Folder = root, Model = "claude-test", Effort = "medium" };
            workIndex.Areas.Add(new WorkArea { Name = "e2e", Products = { new WorkProduct { Name = "e2e product", Threads = { thread } } } });
            RefreshTree(null, false);
            IWorkHost host = this;

            // A failed check only counts and logs, so the run goes on, and later lines guard
            // values that may be null with ?. and null tests.
            void check(bool ok, string about) { log.AppendLine((ok ? "PASS " : "FAIL ") + about); if (!ok) failed++; }
            try
            {
                permissionMode = "test-settings"; //   no dialog modal in the test run
                // First throws if no node's text starts with the thread name, which ends the run
                // through the finally block.
                tree.SelectedNode = AllNodes(tree.Nodes).First(n => n.Text.StartsWith(thread.Name));
                await CheckUntilAsync(() => thread.Page != null, 30000);
                ShowMainPage();
                SyncMainCopyButton();
                check(!worktreeButton.Checked && host.WorktreeName(thread, root, "test") == null, "Worktree starts off: " + worktreeButton.ToolTip);
                WorktreeClicked();
                check(thread.Worktree == "on" && worktreeButton.Checked && worktreeButton.ToolTip.Contains("On: new sessions"), "Worktree: on: " + worktreeButton.ToolTip);
                // A temp folder named with six hex characters of a new GUID, with no repo in it;
                // it is deleted right after the check.
                var fresh = Path.Combine(Path.GetTempPath(), "work-e2e-" + Guid.NewGuid().ToString("N").Substring(0, 6));
                Directory.CreateDirectory(fresh);
                // A folder without a repo: no worktree can be created.
                check(host.WorktreeName(thread, fresh, "test") == null, "Apply now writes nothing without a repo");
                Directory.Delete(fresh);
                await mainPage.TestSend("log what sessions already exist"); //   completion lands as a turn
                await CheckUntilAsync(() => mainPage.SessionId != null, 180000);
                var sid = mainPage.SessionId;
                log.AppendLine("++sid " + sid);
                var info = sid != null ? SessionById(sid) : null;
                // The session's working folder must be a session worktree under root, and the
                // prefix test ignores case.
                check(info != null && Worktrees.IsSessionWorktree(info.Cwd) && info.Cwd.StartsWith(root, StringComparison.OrdinalIgnoreCase), "session in its own worktree: " + info?.Cwd);
                // Falls back to an empty string so the Path.Combine calls below still run when no
                // session was found.
                var cwd = info?.Cwd ?? "";
                check(File.Exists(Path.Combine(cwd, ".mcp.json")) && !File.Exists(Path.Combine(root, ".mcp.json")), "worktree carries the same .mcp.json (copied at creation)");
                check(mainPage.AllEntries.Any(e => e.Text.StartsWith("Instruct agent ")), "instruction is one collapsible entry");
                var node = sid == null ? null : AllNodes(tree.Nodes).FirstOrDefault(n => n.Name == sid);
                check(node != null && node.Text.StartsWith("Untitled thread"), "named by the split: " + node?.Text);
                ShowWorktreesPanel();
                // Two rows are expected: main, then the session's worktree.
                await CheckUntilAsync(() => worktreesDock.Visibility == Lorledor.UI.StratumDockVisibility.Show && worktreesPanel.States.Count == 2, 15000);
                log.AppendLine("++dock " + worktreesPanel.TitleText.Replace('\n', '|') + " rows " + worktreesPanel.ListText.Replace('\n', '|'));
                check(worktreesDock.Visibility == Lorledor.UI.StratumDockVisibility.Show && worktreesPanel.States.Count == 2 && worktreesPanel.States[0].Tree.Main,
                    "dock shown, main under the product: " + worktreesPanel.ListText.Replace('\n', '|'));
                // ElementAtOrDefault gives null rather than throwing when the dock has fewer than
                // two rows.
                var wt = worktreesPanel.States.ElementAtOrDefault(1);
                check(wt != null && wt.Changed == 1 && wt.Ahead == 0 && worktreesPanel.ListText.Contains("uncommitted") && worktreesPanel.ListText.Contains("upstream"),
                    "dock row 3: commit then commit and push");
                check(wt != null && wt.Tree.StaleLock && worktreesPanel.UnlockEnabled, "crashed agent's hold outranks merge: " + wt?.Tree.LockReason);
                check(worktreesPanel.ExcludeShown, "stale agent is offered dismissal");
                worktreesPanel.PressExclude(); // the ribbon's one button: dismiss
                await CheckUntilAsync(() => !worktreesPanel.ExcludeShown, 10000);
                // After dismissal, git status in root must not list anything under .claude.
                check(!worktreesPanel.ExcludeShown && !SafeGit(root, "status", "--porcelain").Item2.Contains(".claude"), "dismiss held, sandboxed holds");
                // Committing the worktree's change and refreshing should turn the row into one
                // commit ahead with nothing changed, which enables Merge.
                SafeGit(cwd, "add", "-A");
                SafeGit(cwd, "commit", "-qm", "next");
                await worktreesPanel.RefreshAsync();
                wt = worktreesPanel.States.ElementAtOrDefault(1);
                check(wt != null && wt.Ahead == 1 && wt.Changed == 0 && worktreesPanel.MergeEnabled && worktreesPanel.MergeCaption == "Merge",
                    "dock row 3: commit then merge: " + worktreesPanel.MergeCaption);
                // A null result means the merge succeeded; any other value is the message, which
                // is logged.
                var merged = await worktreesPanel.MergeNowAsync(wt);
                check(merged == null && File.Exists(Path.Combine(root, ".mcp.json")), "merged & deleted: " + (merged ?? "(ok)"));
                wt = worktreesPanel.States.ElementAtOrDefault(1);
                check(wt != null && wt.Ahead == 0, "merged, nothing ahead");
                // A second turn on the same session must not add a worktree, so the count stays at
                // two.
                if (info != null)
                {
                    await mainPage.ShowAsync(SessionById(info.Id) ?? info);
                    await mainPage.TestSend("log again");
                    await CheckUntilAsync(() => !mainPage.Busy, 180000);
                    check(Worktrees.List(root).Count == 2, "worktrees after the second turn: " + Worktrees.List(root).Count.ToString());
                }
                await worktreesPanel.RefreshAsync();
                // Row 0 is the main tree, so Remove must be disabled while it is selected.
                worktreesPanel.Select(0); // the remove cycle - the top host is never removable
                check(!worktreesPanel.RemoveEnabled, "dock: the top host is never removable");
                wt = worktreesPanel.States.ElementAtOrDefault(1);
                // Returns a success flag and a message; here the message is expected to say the
                // branch was deleted.
                var (removedOk, removed) = await worktreesPanel.RemoveNowAsync(wt);
                check(removedOk && !Directory.Exists(cwd) && removed.Contains("deleted"), "dock removed, dir deleted: " + removed);
                check(!SafeGit(root, "branch").Item2.Contains(wt.Tree.Branch), "branch also deleted");
                // Builds a worktree by hand on its own branch with one commit, to check that
                // removing it keeps the branch, with a message containing "kept".
                var wref = Path.Combine(root, ".claude", "worktrees", "e2e-wt"); // a plain worktree alongside (not ours)
                SafeGit(root, "worktree", "add", "-q", "-b", "e2e-branch", wref);
                File.WriteAllText(Path.Combine(wref, "n.txt"), "test");
                SafeGit(wref, "add", "-A");
                SafeGit(wref, "commit", "-qm", "review");
                await worktreesPanel.RefreshAsync();
                var review = worktreesPanel.States.FirstOrDefault(x => x.Tree.Name == "e2e-wt");
                check(review != null && review.Ahead == 1, "plain worktree appeared");
                var (reviewOk, reviewRemoved) = await worktreesPanel.RemoveNowAsync(review);
                check(reviewOk && !Directory.Exists(wref) && reviewRemoved.Contains("kept") && SafeGit(root, "branch").Item2.Contains("e2e-branch"),
                    "remove on a review worktree with commits: " + reviewRemoved);
                // A second click turns worktree mode off again for this thread.
                WorktreeClicked();
                check(thread.Worktree == "off" && host.WorktreeName(thread, root, "test") == null, "Worktree back off");
            }
            finally
            {
                // Restores the saved mode, even when a step threw.
                permissionMode = saved;
            }
            return failed;
        }
    }
}
#pragma warning restore 0168, 2002, 0219, 0414, 0649, 1058, 8073, 8600, 618, 162, 8632, 8653
