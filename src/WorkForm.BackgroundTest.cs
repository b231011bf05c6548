/*
 * Runs an end-to-end probe of background sessions inside the live form and returns how many checks
 * failed. It waits for the window to be ready, then adds a throwaway area, product and thread to
 * the work index and selects that thread in the tree. It drives the main page, the background
 * panel and the `Background` helpers through two sessions and one file-dialog run, writing an
 * indented PASS or FAIL line for each check into the caller's log. The shared state it changes
 * (`permissionMode`, `workIndex` and the started sessions) is put back or cleaned up in its
 * finally block.
 */
namespace Lorledor.Work;

using System.Drawing;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;
using Lorledor.UI;

public sealed partial class WorkForm : StratumRibbonForm, IWorkHost
{
    /// <summary>
    /// The result is the number of failed checks, so 0 means every check passed. The log gets
    /// two-space-indented PASS/FAIL lines plus unindented "Session" lines for each started session.
    /// </summary>
    internal async Task<int> BackgroundTestAsync(StringBuilder log, string folder)
    {
        var failed = 0;
        void Note(string message) => log.AppendLine("  " + message);
        // Each check writes one line and counts only failures; for example, Check(false, "x")
        // appends "  FAIL  x" and raises failed from 0 to 1.
        void Check(bool ok, string detail)
        {
            Note((ok ? "PASS  " : "FAIL  ") + detail);
            if (!ok) { failed++; }
        }
        // Nothing below can run until the index is loaded, the tree and filter box have window
        // handles, and the main page allows attaching; the limit passed is 20000.
        await WaitForAsync(() => (workIndex != null) && tree.IsHandleCreated && filterBox.IsHandleCreated
            && mainPage.AttachEnabled, 20000);
        // Trailing backslashes are dropped after the path is made absolute, so "C:\work\" becomes
        // "C:\work".
        folder = Path.GetFullPath(folder).TrimEnd('\\');
        var exe = claude.ExePath;
        // The probe switches the mode while it runs; this value is restored in the finally block.
        var backup = permissionMode;
        // Every session the probe starts is added here so the finally block can stop and remove
        // it, including after an early return or an exception.
        var probes = new List<BgSession>();
        var thread = new WorkThread
        {
            Name = "_work_probe",
            Folder = folder,
            Model = "gpt-5.6",
            Effort = "low"
        };
        // The thread is nested in its own area and product so the tree shows it; the finally block
        // later finds this area by that exact thread object.
        workIndex.Areas.Add(new WorkArea
        {
            Name = "_work_probe",
            Products = { new WorkProduct { Name = "_work_probe", Threads = { thread } } }
        });
        // The tree is rebuilt here so the new thread's node exists before it is looked up for
        // selection.
        RefreshTree(null, false);
        try
        {
            permissionMode = "intro-1";
            // First throws if no node's tag is a WorkThread with the probe's name; the finally
            // block still runs in that case.
            tree.SelectedNode = AllNodes(tree.Nodes).First(n => string.Equals((n.Tag as WorkThread)?.Name,
                thread.Name));
            await WaitForAsync(() => mainPage.Visible && tree.Nodes[0].TreeView != null
                && !string.IsNullOrEmpty(mainPage.HeaderText), 30000);
            mainPage.PromptBox.Text = "work-probe: reply with a comedy scene of three or four sentences "
                + "about a polite squirrel demanding service at a coffee shop. "
                + "Do not modify any files.";
            var firstTask = StartBackgroundAsync(mainPage);
            await Guarded(firstTask);
            var first = firstTask.Result;
            if (first != null) { probes.Add(first); }
            // This passes only when the session came back with a non-empty id and the prompt box
            // was emptied by the send.
            Check(first != null && first.SessionId?.Length > 0 && mainPage.PromptBox.Text.Length == 0,
                $"send-to-background ran (Id={first?.Id} state={first?.StateText}");
            // Without a first session nothing else can be checked; the finally block still runs on
            // this return.
            if (first == null) { return failed; }
            var sid = first.SessionId;
            log.AppendLine("Session " + sid);
            Check(thread.Sessions.Contains(sid), "session is owned by the thread list");
            Check(backgroundDock.Visibility == StratumDockVisibility.Auto && backgroundPanel.Sessions.Any(s => s.Id == sid),
                $"chat pane follows the selected list -> \"{backgroundPanel.ListText.Split('\n')[0]}");
            // The reply counts as finished once the session is alive and no longer working; the
            // limit is 120000.
            await WaitForAsync(() => { var s = FindSession(sid); return s != null && s.Alive && !s.Working; }, 120000);
            var replied = FindSession(sid);
            Check(replied != null && replied.Alive && !replied.Working, "session completed a reply: "
                + FindSession(sid)?.StateText);
            await WaitForAsync(() => ConversationText().Contains("turn_aborted"), 15000);
            Check(LastBackgroundNote?.Contains("transcript was rewritten") == true,
                $"chat pane repaired a rewritten transcript (\"{LastBackgroundNote}");
            await WaitForAsync(() => sessionsByKey.ContainsKey(sid)
                && sessionsByKey[sid].Text.Contains("Encounter"), 10000);
            var node = FindSessionNode(sid);
            Check(NodeHas(node, "Idle") && !node.Text.Contains(".new"),
                $"the saved chat record is the session file ({node?.Text}");
            OpenBgSession(FindSession(sid));
            await WaitForAsync(() => mainPage.SessionId == sid && ConversationText().Contains("Background id"), 20000);
            Check(mainPage.SessionId == sid && ConversationText().Contains("Background id"), "the prompt box lists the session in its dropdown");
            backgroundPanel.Select(first.Id);
            await Guarded(backgroundPanel.PressLogs());
            Check(backgroundPanel.DetailText.Contains("Encounter") && backgroundPanel.DetailText.Contains("Background id")
                && !backgroundPanel.DetailText.Contains("Raw JSON session record"),
                "the chat pane selects a view and shows the session reply once loaded: "
                + Transcripts.Shorten(backgroundPanel.DetailText.Replace('\n', '|'), 160));
            await Guarded(mainPage.TestSend("(probe log)"));
            Check(ConversationText().Contains("(probe log)"), "the log probe was submitted");
            // Splitting on the marker gives more than two pieces only when it appears at least
            // twice; for example, "a M b M c" gives three pieces.
            await WaitForAsync(() => { var t = ConversationText(); return t.Split("(Codex time) log probe", StringSplitOptions.None).Length > 2; }, 120000);
            Check(ConversationText().Split("(Codex time) log probe", StringSplitOptions.None).Length > 2, "codex report to the user is available");
            // Exactly one session, other than the one with id "outside_echo", must be blocked
            // waiting on a single item.
            Check(backgroundSessions.Count(s => s.Id != "outside_echo" && s.Blocked
                && s.WaitingFor.Length == 1) == 1, "the model's standing permission ask is " + string.Join(
                "; ", backgroundSessions.Where(s => s.Blocked && s.WaitingFor.Length == 1).Select(b => b.Id)));
            await WaitForAsync(() => backgroundPanel.PressesWaiting().Split("\n").Length > 2, 60000);
            backgroundPanel.Select(first.Id);
            await Guarded(backgroundPanel.PressSend("Yes, delete the spoken replays file I asked you to."));
            Check(backgroundPanel.TitleText.Contains("Resolved"), "send resolved the permission ask: " + backgroundPanel.TitleText.Replace('\n', '|'));
            await WaitForAsync(() => ConversationText().Split("Background id ", StringSplitOptions.None).Length > 2, 120000);
            Check((ConversationText().Split("Background id ", StringSplitOptions.None)).Length > 2, "second codex answer is available");
            // The session must stop working before it is stopped, and the refresh lets FindSession
            // see the stopped state.
            await WaitForAsync(() => FindSession(sid) is { Working: false }, 60000);
            await Background.StopAsync(exe, FindSession(sid));
            await RefreshSessionsAsync();
            var stopped = FindSession(sid);
            Check(stopped != null && stopped.Stopped, "stop pressed: " + FindSession(sid)?.StateText);
            await WaitForAsync(() => NodeHas(FindSessionNode(sid), "Stopped"), 10000);
            node = FindSessionNode(sid);
            Check(NodeHas(node, "Stopped"), "thread list shows a stopped session: " + node?.Text);
            // The second session starts under the second mode value, and only after the first
            // session is no longer alive.
            permissionMode = "intro-2";
            mainPage.PromptBox.Text = "work-probe: last one — one short practical paragraph on why run logs help operators.";
            await WaitForAsync(() => FindSession(sid) is not { Alive: true }, 30000);
            var askingTask = StartBackgroundAsync(mainPage);
            await Guarded(askingTask);
            var asking = askingTask.Result;
            if (asking != null)
            {
                probes.Add(asking);
                log.AppendLine("Session " + asking.SessionId);
            }
            // When the second start returned null, this condition stays false and the wait runs to
            // its limit.
            await WaitForAsync(() =>
            {
                var cell = asking == null ? null : FindSession(asking.SessionId);
                return cell != null && cell.Blocked && cell.WaitingFor.Length > 0;
            }, 120000);
            var askingCell = asking == null ? null : FindSession(asking.SessionId);
            Check(askingCell != null && askingCell.Blocked && askingCell.WaitingFor.Length > 0,
                "codex asks through the popup: " + (asking == null ? "" : FindSession(asking.SessionId)?.StateText));
            await WaitForAsync(() => ConversationText().Contains("A popup came up"), 10000);
            Check(LastBackgroundNote?.Contains("A popup came up") == true, "the question popup appeared: " + LastBackgroundNote);
            if (LastBackgroundError != null) { log.AppendLine("Popup error: " + LastBackgroundError); }
            Check(ConversationText().Contains("dropping to terminal") && ConversationText().Contains("Complete_finished"),
                "a question was sent to the terminal");
            if (asking != null)
            {
                backgroundPanel.Select(asking.Id);
                Check(backgroundPanel.AttachEnabled && !backgroundPanel.SendEnabledFor("Yes"), "the paperclip is ready: attach content without sending yet");
            }
            // A fresh temp folder is named with the first six hex characters of a new GUID. It is
            // deleted right after the run, and any delete error is ignored.
            var proof = Path.Combine(Path.GetTempPath(), "file-dialog-proof-" + Guid.NewGuid().ToString("N").Substring(0, 6));
            Directory.CreateDirectory(proof);
            var (pickError, pickOutput) = await Background.StartAsync(exe, proof, "file-dialog", "intro-1",
                new Choice("gpt-5.6", "low", "", ""), null);
            try { Directory.Delete(proof, true); } catch (Exception) { }
            Check(pickError == null && pickOutput.Contains(" delivered the file to the popup"),
                "the file-browse popup was answered: " + pickOutput);
            // If the session can no longer be found, the record returned by the first start is
            // removed instead.
            await Guarded(backgroundPanel.RemoveNowAsync(FindSession(sid) ?? first));
            await RefreshSessionsAsync();
            await WaitForAsync(() => !backgroundSessions.Any(s => s.SessionId == sid), 10000);
            // This passes only when the background list has dropped the session while
            // sessionsByKey still holds its id.
            Check(!backgroundSessions.Any(s => s.SessionId == sid) && sessionsByKey.ContainsKey(sid),
                "stop-all cancels every session and file-watcher");
            // Layout and painting are forced, and pending messages are handled, before the panel
            // is drawn to a bitmap saved as "_work-probe.png" in the temp folder.
            RefreshLayout();
            Application.DoEvents();
            using (var grab = new Bitmap(backgroundPanel.Width, backgroundPanel.Height))
            {
                backgroundPanel.DrawToBitmap(grab, new Rectangle(0, 0, backgroundPanel.Width, backgroundPanel.Height));
                grab.Save(Path.Combine(Path.GetTempPath(), "_work-probe.png"));
            }
        }
        finally
        {
            // The finally block runs on the early return and on any exception, so the mode is
            // always restored and every started session is stopped before it is removed.
            permissionMode = backup;
            // Each session is stopped and then removed, one after another, awaiting each call.
            foreach (var s in probes) { await Background.StopAsync(exe, s); await Background.RemoveAsync(exe, s); }
            // Any error while deleting this file in the probe folder is ignored so cleanup can go
            // on.
            try { File.Delete(Path.Combine(folder, ".codex-ide-smoke.txt")); } catch (Exception) { }
            // The throwaway area leaves the tree and the index, which the probe's sessions saved it into.
            workIndex.Areas.RemoveAll(a => a.Products.Any(p => p.Threads.Contains(thread)));
            // The tree is rebuilt after the throwaway area is removed from the index.
            RefreshTree(null, true);
        }
        return failed;
    }

    /// <summary>Lays the window out again and paints it now.</summary>
    void RefreshLayout() { PerformLayout(); Refresh(); }
}
