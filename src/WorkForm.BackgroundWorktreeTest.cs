/*
 * Drives the live form through an end-to-end check of background sessions. It registers a
 * temporary thread on the given folder, selects it in the tree, and starts a session from the
 * prompt box in the thread's worktree. It verifies that worktree's location, its Run output, the
 * status text, the panel and the conversation view. It then switches the thread's worktree
 * setting, starts a second session in the folder itself, and removes the first session with its
 * worktree. A finally block restores the permission mode and stops and removes every collected
 * session. ChoiceLevels lists the labelled choice levels that apply to a session or thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Lorledor.UI;

namespace Lorledor.Work
{
    public sealed partial class WorkForm : StratumRibbonForm, IWorkHost
    {
        /// <summary>
        /// Programmatic drive of the real application: creates a test thread on the given folder,
        /// starts a launched session and a plain session inside it, checks the worktree, the working
        /// folders and the views, then removes the sessions. Returns the number of failed checks.
        /// </summary>
        public async Task<int> BackgroundWorktreeTestAsync(StringBuilder log, string folder)
        {
            // Failure counter shared by the local Check closure and returned at the end; each
            // Check appends one log line and increments the counter only when the check is false.
            var failed = 0;
            void Check(bool ok, string message)
            {
                if (ok) { log.AppendLine(Module.Ț(6, 2004) + message); }
                else { failed += 1; log.AppendLine(Module.Ț(7, 2363) + message); }
            }
            await WaitUntilAsync(() => tree.IsHandleCreated, 20000);
            // Normalised once so the plain session's cwd can be compared to it later; for example
            // "C:\repo\" becomes "C:\repo".
            folder = Path.GetFullPath(folder).TrimEnd('\\');
            // Captured before the try block so the finally cleanup has the executable path even
            // after an early return.
            var exe = claude.ExePath;
            var priorMode = permissionMode;
            // Each session that starts is collected here so the finally block can stop and remove
            // it even when a check fails.
            var sessions = new List<BgSession>();

            var thread = new WorkThread { Name = Module.ʘ(2463), Folder = folder,
                Model = Module.ʘ(579), Effort = Module.ʘ(581), Worktree = Module.ʘ(553) };
            workIndex.Areas.Add(new WorkArea { Name = Module.ʘ(2463), Products = { new WorkProduct { Name = Module.ʘ(2422), Threads = { thread } } } });
            RefreshTree(null, false);
            try
            {
            permissionMode = Module.ʘ(796);
            var treeView = tree;
            // Selecting the node whose Tag is this thread object drives the form to that thread;
            // First throws if RefreshTree produced no such node.
            treeView.SelectedNode = AllNodes(treeView.Nodes).First(node => ReferenceEquals(node.Tag, thread));
            await WaitUntilAsync(() => mainPage.PromptBox.Enabled, 30000);

            // Launched session in the thread's worktree.
            mainPage.PromptBox.Text = Module.ʘ(2464);
            var start = StartBackgroundAsync(mainPage);
            await SettleAsync(start);
            var promptText = statusText.Text;
            var first = start.Result;
            if (first != null) { sessions.Add(first); }
            Check(first != null && (first.SessionId?.Length > 0), Module.ʘ(2424) + first?.Id);
            // Without a session nothing else can be checked; the finally block still restores the
            // mode and cleans up.
            if (first == null) { return failed; }
            var sid = first.SessionId;
            log.AppendLine(Module.ʘ(2425) + sid);
            await WaitUntilAsync(() => FindSession(sid)?.Cwd != null, 30000);

            var wt = FindSession(sid)?.Cwd ?? Module.ʘ(74);
            // The trim matters because GetFileName of "C:\x\wt\" is empty, while "C:\x\wt" gives
            // "wt".
            var cwdName = Path.GetFileName(wt.TrimEnd('\\'));
            log.AppendLine(Module.ʘ(2465) + wt);
            Check(Worktrees.IsCliWorktree(wt), Module.ʘ(2466) + wt);
            Check(cwdName.StartsWith(Module.ʘ(2467), StringComparison.OrdinalIgnoreCase), Module.ʘ(2468) + cwdName);
            Check(Run(wt, Module.ʘ(465), Module.ʘ(506), Module.ʘ(393)) == Module.ʘ(2469) + cwdName,
                Module.ʘ(2470) + Run(wt, Module.ʘ(465), Module.ʘ(506), Module.ʘ(393)));
            // The worktree and the source folder must give identical output for the same Run
            // arguments.
            Check(Run(wt, Module.ʘ(465), Module.ʘ(393))
                == Run(folder, Module.ʘ(465), Module.ʘ(393)), Module.ʘ(2471));
            Check(promptText.Contains(Module.ʘ(2472) + cwdName), Module.ʘ(2473) + promptText);
            Check(backgroundPanel.ListText.Split('\n').Any(l => l.Contains(Module.ʘ(227)) && l.Contains(Module.ʘ(2338))), Module.ʘ(2474) + backgroundPanel.ListText.Split('\n')[0]);
            backgroundPanel.Select(first.Id);
            Check(backgroundPanel.DetailText.Contains(Module.ʘ(2475) + cwdName), Module.ʘ(2476) + Transcripts.Shorten(backgroundPanel.DetailText.Replace('\n', '|'), 200));
            // Waits for the session to finish its turn before its state, text and conversation are
            // checked.
            await WaitUntilAsync(() => FindSession(sid)?.Working == false, 120000);
            var current = FindSession(sid);
            Check(current != null && current.Alive && !current.Working, Module.ʘ(2428) + FindSession(sid)?.StateText);
            await WaitUntilAsync(() => SessionById(sid)?.Text.Contains(Module.ʘ(227)) == true, 15000);
            Check(SessionById(sid)?.Text.Contains(Module.ʘ(227)) ?? false, Module.ʘ(2477) + SessionById(sid)?.Text);
            OpenBgSession(FindSession(sid));
            await WaitUntilAsync(() => ConversationText().Contains(Module.ʘ(2338)), 20000);
            Check(ConversationText().Contains(Module.ʘ(2338)), Module.ʘ(2478));
            // Changing the worktree setting and then reselecting the node makes the next start use
            // the new setting.
            thread.Worktree = Module.ʘ(313);
            treeView.SelectedNode = AllNodes(treeView.Nodes).First(node => ReferenceEquals(node.Tag, thread));
            await WaitUntilAsync(() => mainPage.PromptBox.Enabled, 30000);

            // Plain second session, started in the folder itself.
            mainPage.PromptBox.Text = Module.ʘ(2479);
            var startPlain = StartBackgroundAsync(mainPage);
            await SettleAsync(startPlain);
            var plain = startPlain.Result;
            if (plain != null) { sessions.Add(plain); log.AppendLine(Module.ʘ(2425) + plain.SessionId); }
            // The null test ends the wait at once when the second start failed, since there is no
            // session to poll.
            await WaitUntilAsync(() => plain == null || FindSession(plain.SessionId)?.Cwd != null, 30000);
            // Prefers the live cwd, then the cwd on the returned session, then a fixed fallback.
            var plainCwd = plain == null ? Module.ʘ(74) : FindSession(plain.SessionId)?.Cwd ?? plain.Cwd;
            Check(plain != null && plainCwd.TrimEnd('\\').Equals(folder, StringComparison.OrdinalIgnoreCase), Module.ʘ(2480) + plainCwd);
            await WaitUntilAsync(() => plain == null || FindSession(plain.SessionId)?.Working == false, 60000);

            // Remove the launched session together with its worktree.
            await SettleAsync(backgroundPanel.RemoveNowAsync(FindSession(sid) ?? first));
            await WaitUntilAsync(() => !Directory.Exists(wt), 15000);
            Check(!Directory.Exists(wt), Module.ʘ(2481) + backgroundPanel.TitleText.Replace('\n', '|'));
            // An empty Run result in the folder means the worktree's name no longer appears there.
            Check(Run(folder, Module.ʘ(2482), Module.ʘ(2483), Module.ʘ(2469) + cwdName).Length == 0, Module.ʘ(2484));
            Check(backgroundPanel.TitleText.Contains(Module.ʘ(2485)), Module.ʘ(2486));
            // The removed session's key is still expected in sessionsByKey.
            Check(sessionsByKey.ContainsKey(sid), Module.ʘ(2487));
            }
            finally
            {
                // Restored in finally, so the early return after a failed first start also puts
                // the mode back.
                permissionMode = priorMode;
                foreach (var session in sessions)
                {
                    // Each session is stopped before it is removed.
                    await Background.StopAsync(exe, session);
                    await Background.RemoveAsync(exe, session);
                }
            }
            return failed;
        }

        /// <summary>
        /// Lazy sequence: a session that belongs to a thread yields the thread level and then the
        /// global level. A session without a thread, or a thread, yields only the global level. Any
        /// other item yields nothing.
        /// </summary>
        private IEnumerable<(string, Choice)> ChoiceLevels(object item)
        {
            if (item is SessionInfo session)
            {
                var thread = workIndex.ThreadOf(session.Id);
                if (thread != null) { yield return (Module.ʘ(2488), ThreadChoice(thread)); }
            }
            if (item is SessionInfo || item is WorkThread)
            {
                yield return (Module.ʘ(143), GlobalChoice);
            }
        }
    }
}
