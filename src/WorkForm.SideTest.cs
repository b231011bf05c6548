/*
 * Runs scripted UI checks and captures screenshots by driving the work form directly.
 * SideTestAsync registers a throwaway thread in workIndex, opens it in the tree and sends a
 * prompt. It then calls AddForkAsync three times, with and without prompt text and with both flag
 * values, and checks the resulting session ids, the SideOf mapping, the tree nesting and the
 * transcript. Each check is logged, and the method returns the number that failed. SiteShotAsync
 * sizes the window, selects a given session and saves one screenshot in the light theme and one in
 * the dark theme.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Lorledor.UI;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Windows.Forms.VisualStyles;
using Task = System.Threading.Tasks.Task;

namespace Lorledor.Work
{
    public sealed partial class WorkForm : StratumRibbonForm, IWorkHost
    {
        internal async Task<int> SideTestAsync(StringBuilder log, string folder)
        {
            // Counts failed checks and is the method's result, so 0 means every check passed;
            // early returns report only the checks run so far.
            int failed = 0;

            // Logs every outcome, passes included, with equal-width prefixes so the log lines up.
            void Check(bool ok, string what)
            {
                if (!ok) failed++;
                log.AppendLine((ok ? "ok   " : "FAIL ") + what);
            }

            // Rebuilt on every call, so polls see entries added since the last call.
            string Transcript() => string.Join("\n", mainPage.Conversation.Entries.Select(e => e.Text));

            await PollAsync(() => IsHandleCreated, 20000);

            // Normalised before being stored on the thread, so the later equality poll on
            // mainPage.Folder compares against the stored form.
            folder = Path.GetFullPath(folder);
            var thread = new WorkThread { Name = Module.ʘ(3193), Folder = folder, Model = Module.ʘ(579), Effort = Module.ʘ(581) };
            // Rebuilding the tree after adding the area is what creates a node tagged with this
            // thread object; First throws if none exists.
            workIndex.Areas.Add(new WorkArea { Name = Module.ʘ(3193), Products = { new WorkProduct { Name = Module.ʘ(2422), Threads = { thread } } } });
            RefreshTree(null, false);
            tree.SelectedNode = AllNodes(tree.Nodes).First(n => n.Tag == thread);
            await PollAsync(() => mainPage.Folder == folder, 15000);

            mainPage.PromptBox.Text = Module.ʘ(3194);
            mainPage.SendNowAsync();
            // SendNowAsync is not awaited, so the parent session id is polled for, with up to 120
            // seconds allowed for it to appear.
            await PollAsync(() => mainPage.SessionId != null, 120000);
            string parent = mainPage.SessionId;
            Check(parent != null, Module.ʘ(3195) + parent);
            // Without a parent session none of the fork checks can run.
            if (parent == null) return failed;

            mainPage.PromptBox.Text = Module.ʘ(74);
            // This attempt is expected to give no page, while the next, with prompt text, must
            // return one and clear the prompt box.
            SessionPage empty = await AddForkAsync(mainPage, false);
            Check(empty == null, Module.ʘ(3196));

            mainPage.PromptBox.Text = Module.ʘ(3197);
            SessionPage side = await AddForkAsync(mainPage, false);
            Check(side != null && mainPage.PromptBox.Text.Length == 0, Module.ʘ(3198));
            if (side == null) return failed;

            // Finds the dock panel hosting the new page, which must not be a tab.
            StratumDockPanel panel = sessionPages.First(p => p.Value == side).Key;
            Check(!panel.IsTab, Module.ʘ(3199));
            await PollAsync(() => side.SessionId != null, 120000);
            Check(side.SessionId != null && side.SessionId != parent, Module.ʘ(3200) + side.SessionId);
            // SideOf maps a child session id to its parent's id.
            Check(side.SessionId != null && workIndex.SideOf.TryGetValue(side.SessionId, out string sideParent) && sideParent == parent, Module.ʘ(3201));
            Check(side.SessionId != null && workIndex.ThreadOf(side.SessionId) == thread, Module.ʘ(3202));
            await PollAsync(() => Transcript().Contains(Module.ʘ(3203)), 5000);
            Check(Transcript().Contains(Module.ʘ(3203)) && Transcript().Contains(Module.ʘ(2412), StringComparison.OrdinalIgnoreCase), Module.ʘ(3204) + Transcript().Replace('\n', ' '));

            // The tree updates asynchronously, so this waits for the side session's node before
            // checking that its parent node holds the parent session.
            await PollAsync(() => AllNodes(tree.Nodes).Any(n => (n.Tag as SessionInfo)?.Id == side.SessionId), 10000);
            TreeNode sideNode = AllNodes(tree.Nodes).FirstOrDefault(n => (n.Tag as SessionInfo)?.Id == side.SessionId);
            SessionInfo parentInfo = sideNode?.Parent?.Tag as SessionInfo;
            Check(parentInfo != null && parentInfo.Id == parent && sideNode.Text.StartsWith(Module.ʘ(3205)), Module.ʘ(3206) + sideNode?.Text);

            mainPage.PromptBox.Text = Module.ʘ(3207);
            SessionPage forked = await AddForkAsync(mainPage, true);
            Check(forked != null, Module.ʘ(3208));
            if (forked == null) return failed;

            await PollAsync(() => forked.SessionId != null, 120000);
            // Falls back to Module.ʘ(74) so the Contains check below never runs on null.
            string reply = forked.Conversation.Entries.LastOrDefault(e => e.Kind == StratumConversationKind.Assistant)?.Text ?? Module.ʘ(74);
            Check(forked.SessionId != null && forked.SessionId != parent && forked.SessionId != side.SessionId, Module.ʘ(3209) + forked.SessionId);
            Check(reply.Contains(Module.ʘ(2413), StringComparison.OrdinalIgnoreCase), Module.ʘ(3210) + reply);
            Check(forked.SessionId != null && workIndex.SideOf.TryGetValue(forked.SessionId, out string forkParent) && forkParent == parent, Module.ʘ(3211));
            // The marker checked above must appear exactly twice in the parent transcript, once
            // for the side session and once for the fork, so splitting on it gives 3 pieces.
            await PollAsync(() => Transcript().Split(Module.ʘ(3203), StringSplitOptions.None).Length == 3, 5000);
            Check(Transcript().Split(Module.ʘ(3203), StringSplitOptions.None).Length == 3, Module.ʘ(3212));

            log.AppendLine(Module.ʘ(2425) + string.Join(Module.ʘ(117), new string[] { parent, side.SessionId, forked.SessionId }));
            // Copied with ToList before closing, because the poll below expects closing to remove
            // these pages from sessionPages.
            foreach (var entry in sessionPages.Where(p => p.Value == side || p.Value == forked).ToList())
                entry.Key.Close();
            await PollAsync(() => !sessionPages.ContainsValue(side) && !sessionPages.ContainsValue(forked), 3000);

            // Leaves the prompt box in the state set before the empty-fork check.
            mainPage.PromptBox.Text = Module.ʘ(74);
            return failed;
        }

        private async Task SignInAndRefreshAsync()
        {
            // Without an executable path there is nothing to sign in with, so it returns without a
            // status message.
            if (claude.ExePath == null) return;
            SetStatus(Module.ʘ(3213));
            try
            {
                await claude.SignInAsync();
            }
            catch (Exception ex)
            {
                // On failure the account is not refreshed.
                SetStatus(Module.ʘ(3214) + ex.Message);
                return;
            }
            await RefreshAccountAsync();
        }

        internal async Task<int> SiteShotAsync(string folder, string session)
        {
            void Shot(string name) => SaveScreenshot(folder, name);

            // Bounds is set only after leaving maximised state; LogicalToDeviceUnits scales the
            // size, so at 150% scaling 1500×900 becomes 2250×1350, placed 20 pixels in from the
            // working area's corner.
            WindowState = FormWindowState.Normal;
            Rectangle area = Screen.PrimaryScreen.WorkingArea;
            Bounds = new Rectangle(area.Location + new Size(20, 20), new Size(LogicalToDeviceUnits(1500), LogicalToDeviceUnits(900)));
            StratumTheme.Apply(StratumTheme.Light);
            await WaitUntilAsync(() => IsHandleCreated, 20000);

            await RefreshAsync();
            tree.ExpandAll();
            TreeNode node = AllNodes(tree.Nodes).FirstOrDefault(n => (n.Tag as SessionInfo)?.Id == session);
            // A nonzero result means failure, here because the session is not in the tree.
            if (node == null) return 1;

            tree.SelectedNode = node;
            await WaitUntilAsync(() => mainPage.SessionId == session, 20000);
            // Scrolls the tree to its first node so both shots start from the same view.
            tree.TopNode = tree.Nodes[0];
            OpenBackground();
            await WaitUntilAsync(() => backgroundPanel.RowCount > 0, 20000);
            backgroundPanel.SelectRow(0);
            // The pause lets the UI settle before capture; the theme switch gets the same delay.
            await PauseAsync(2500);

            SetStatus(Module.ʘ(74));
            Shot(Module.ʘ(3215));
            StratumTheme.Apply(StratumTheme.Dark);
            await PauseAsync(2500);
            Shot(Module.ʘ(3216));
            // Returns 0 only if the main page still shows the requested session after both shots.
            return mainPage.SessionId == session ? 0 : 1;
        }
    }
}
