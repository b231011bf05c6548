/*
 * Runs an end-to-end self-test of the connectors panel inside the work form. It writes two files
 * into the given folder and registers a test thread, then selects that thread. It then drives the
 * panel through listing, adding, using in a conversation, toggling and removing a server, and
 * finally parses a sample listing. Between steps it waits on ServerTestState predicates that poll
 * the window, and records results with Check, which counts and logs only failures. The steps share
 * the form's panels and conversation, so later checks depend on the server added and the prompt
 * sent earlier.
 */
using System.Collections.Generic;
using System.Drawing;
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
        /// Returns how many checks failed, so zero means every check passed; log receives the FAIL
        /// lines plus a few informational lines.
        /// </summary>
        internal async Task<int> ConnectTestAsync(StringBuilder log, string folder)
        {
            var state = new ServerTestState();
            state.Log = log;
            state.Form = this;
            state.Folder = folder;
            state.Failed = 0;
            // Waits for the form to be visible before the tree and panels are touched.
            await WaitUntil(state.Ready, 20000);

            // The absolute folder is reused for the thread's Folder and for the file path embedded
            // in the added server's target.
            state.Folder = Path.GetFullPath(state.Folder);
            File.WriteAllText(Path.Combine(state.Folder, Module.ʘ(2675)), Module.ʘ(2676));
            File.WriteAllText(Path.Combine(state.Folder, Module.ʘ(909)), Module.ʘ(2677));
            state.Thread = new WorkThread { Name = Module.ʘ(2678), Folder = state.Folder, Model = Module.ʘ(579), Effort = Module.ʘ(581) };
            // The thread sits under a new area and product so RefreshTree creates a node whose Tag
            // is this same object; First throws if no such node exists.
            workIndex.Areas.Add(new WorkArea { Name = Module.ʘ(2678), Products = { new WorkProduct { Name = Module.ʘ(2422), Threads = { state.Thread } } } });
            RefreshTree(null, false);
            tree.SelectedNode = AllNodes(tree.Nodes).First(state.IsTestThreadNode);
            // ThreadLoaded turns true only once mainPage.Target is the very WorkThread created
            // above.
            await WaitUntil(state.ThreadLoaded, 30000);

            ShowConnectors();
            // ServersListed needs the panel idle and at least one server listed, so an empty list
            // keeps this wait going.
            await WaitUntil(state.ServersListed, 30000);

            state.Check(connectorsDock.Visibility == StratumDockVisibility.Visible, Module.ʘ(2679));
            Connector claudeAi = connectorsPanel.Servers.FirstOrDefault(c => c.Name == Module.ʘ(2362));
            // If claudeAi is missing, ?. yields null and the message ends without a status.
            state.Check(claudeAi != null && claudeAi.Pending, Module.ʘ(2680) + claudeAi?.Status);
            state.Check(connectorsPanel.ApproveEnabled && connectorsPanel.TitleText.Contains(Module.ʘ(2681)), Module.ʘ(2682) + connectorsPanel.TitleText.Replace('\n', '|'));
            // Informational only: each server flagged ClaudeAi is logged as its name and status,
            // joined by a separator.
            state.Log.AppendLine(Module.ʘ(2683) + string.Join(Module.ʘ(1787), connectorsPanel.Servers.Where(c => c.ClaudeAi).Select(c => c.Name + Module.ʘ(117) + c.Status)));

            // The added server's target embeds the full path of the first file written above.
            await Guarded(connectorsPanel.AddNowAsync(Module.ʘ(2363), Module.ʘ(2684) + Path.Combine(state.Folder, Module.ʘ(2675)) + Module.ʘ(138), Module.ʘ(932)));
            Connector added = connectorsPanel.Servers.FirstOrDefault(c => c.Name == Module.ʘ(2363));
            state.Check(added != null && added.Connected && connectorsPanel.TitleText.Contains(Module.ʘ(2685)), Module.ʘ(2686) + added?.Status + Module.ʘ(1541) + connectorsPanel.TitleText.Replace('\n', '|'));
            // added?.ToolPrefix is null when the server is missing, so this check fails in that
            // case too.
            state.Check(added?.ToolPrefix == Module.ʘ(2687), Module.ʘ(2688));

            SetMode(Module.ʘ(787));
            mainPage.PromptBox.Text = Module.ʘ(2689);
            // The send is started and not awaited; the following waits poll the page instead.
            mainPage.SendNowAsync();
            // Ends when either a permission prompt shows or an answer is complete; the permit is
            // answered only if showing at that moment.
            await WaitUntil(state.PermitOrAnswer, 120000);
            bool permitShown = mainPage.PermitShowing;
            if (permitShown)
                mainPage.PressAllowOnce();
            await WaitUntil(state.AnswerReceived, 120000);
            string answer = mainPage.Conversation.Entries.LastOrDefault(e => e.Kind == StratumConversationKind.Assistant)?.Text ?? Module.ʘ(74);
            // Fails if the answer arrived without a permit being shown; with no assistant entry,
            // answer falls back to Module.ʘ(74).
            state.Check(permitShown && answer.Contains(Module.ʘ(2690)), Module.ʘ(2691) + answer);

            SetMode(Module.ʘ(793));
            // The panel follows mainPage before refreshing, and the check expects UsedBy to report
            // exactly 1 for the added server.
            connectorsPanel.Follow(mainPage);
            await Guarded(connectorsPanel.RefreshAsync());
            state.Check(connectorsPanel.UsedBy(Module.ʘ(2363)) == 1 && connectorsPanel.ListText.Contains(Module.ʘ(2692)), Module.ʘ(2693) + connectorsPanel.UsedBy(Module.ʘ(2363)));

            connectorsPanel.Select(Module.ʘ(2363));
            // Detail text fills in two stages, so it is read only after the usage line has
            // appeared.
            await WaitUntil(state.UseInConversationShown, 15000);
            state.Check(connectorsPanel.DetailText.Contains(Module.ʘ(2694)) && connectorsPanel.DetailText.Contains(Module.ʘ(2411)), Module.ʘ(2695) + connectorsPanel.DetailText.Replace('\n', '|'));

            connectorsPanel.Select(Module.ʘ(2362));
            await WaitUntil(state.UseInConversationShown, 15000);
            state.Check(connectorsPanel.ToggleEnabled && connectorsPanel.ToggleCaption == Module.ʘ(898), Module.ʘ(2696));

            // Turning the project server off is checked twice: the server must become Rejected and
            // its name must appear in the second file written at the start.
            await Guarded(connectorsPanel.SetProjectServerOffAsync(Module.ʘ(2362), true));
            claudeAi = connectorsPanel.Servers.FirstOrDefault(c => c.Name == Module.ʘ(2362));
            state.Check(claudeAi != null && claudeAi.Rejected, Module.ʘ(2697));
            state.Check(File.ReadAllText(Path.Combine(state.Folder, Module.ʘ(909))).Contains(Module.ʘ(2362)), Module.ʘ(2698));

            // Turning it back on must restore Pending, the state checked right after listing.
            await Guarded(connectorsPanel.SetProjectServerOffAsync(Module.ʘ(2362), false));
            claudeAi = connectorsPanel.Servers.FirstOrDefault(c => c.Name == Module.ʘ(2362));
            state.Check(claudeAi != null && claudeAi.Pending, Module.ʘ(2699));

            await Guarded(connectorsPanel.RemoveNowAsync(Module.ʘ(2363), Module.ʘ(932)));
            state.Check(connectorsPanel.Servers.All(c => c.Name != Module.ʘ(2363)) && connectorsPanel.TitleText.Contains(Module.ʘ(2700)), Module.ʘ(2701));

            // Pending messages are pumped first so the captured bitmap shows the panel after the
            // removal.
            Application.DoEvents();
            using (var shot = new Bitmap(connectorsPanel.Width, connectorsPanel.Height))
            {
                connectorsPanel.DrawToBitmap(shot, new Rectangle(0, 0, connectorsPanel.Width, connectorsPanel.Height));
                shot.Save(Path.Combine(state.Folder, Module.ʘ(2702)));
            }

            // Parsing a fixed listing uses no window state, so this check stands apart from the
            // earlier steps.
            List<Connector> parsed = Connector.Parse(Module.ʘ(2703));
            state.Check(parsed.Count == 2
                && parsed[0].Name == Module.ʘ(2704)
                && parsed[0].NeedsSignIn
                && parsed[0].ToolPrefix == Module.ʘ(2705)
                && parsed[1].Target == Module.ʘ(2706)
                && parsed[1].Status == Module.ʘ(2707), Module.ʘ(2708));

            state.Log.AppendLine(Module.ʘ(2425) + mainPage.SessionId);
            mainPage.PromptBox.Text = Module.ʘ(74);
            return state.Failed;
        }

        /// <summary>The project-server self-test's state: its log, count of failures, and the
        /// waits it makes on the window.</summary>
        sealed class ServerTestState
        {
            internal StringBuilder Log;
            internal WorkForm Form;
            internal string Folder;
            /// <summary>
            /// Only Check increments this; it becomes the test's return value.
            /// </summary>
            internal int Failed;
            internal WorkThread Thread;

            /// <summary>Logs a failed check and counts it; a pass only counts as not failing.</summary>
            internal void Check(bool ok, string message)
            {
                // A passing check leaves the count and log untouched.
                if (ok) return;
                Failed++;
                Log.AppendLine("FAIL " + message);
            }

            internal bool Ready() => Form.Visible;
            /// <summary>
            /// Compares by reference, so only the node built for this exact thread object matches.
            /// </summary>
            internal bool IsTestThreadNode(TreeNode node) => node.Tag == Thread;
            internal bool ThreadLoaded() => Form.mainPage.Target == Thread;
            internal bool ServersListed() => !Form.connectorsPanel.Busy && Form.connectorsPanel.Servers.Count > 0;
            internal bool PermitOrAnswer() => Form.mainPage.PermitShowing || AnswerReceived();
            /// <summary>
            /// Requires the page to have stopped running as well, so an assistant entry still being
            /// produced does not count.
            /// </summary>
            internal bool AnswerReceived() => !Form.mainPage.Running
                && Form.mainPage.Conversation.Entries.Any(e => e.Kind == StratumConversationKind.Assistant);

            /// <summary>Selecting a server shows its name, target and status at once; the rest
            /// (its use in this conversation) comes once the CLI has answered.</summary>
            internal bool UseInConversationShown() => Form.connectorsPanel.DetailText.Contains("Used in this conversation");
        }
    }
}
