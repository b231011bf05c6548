using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Lorledor.UI;

namespace Lorledor.Work;

public sealed partial class WorkForm : StratumRibbonForm, IWorkHost
{
    // Self-test of scheduled prompts: a test thread in the given folder, a schedule saved, run and
    // listed through the schedule window, two more run by a second process and in process, and
    // every schedule it made unregistered at the end. Returns the number of failed checks.
    internal async Task<int> ScheduleTestAsync(StringBuilder log, string folder)
    {
        int failed = 0;
        void Check(bool ok, string what)
        {
            if (ok) return;
            failed++;
            log.AppendLine(what);
        }

        await WaitFor(() => tree.Nodes.Count > 0, 20000);
        // A full path, so this folder compares equal to the one the schedules carry.
        folder = Path.GetFullPath(folder);
        var thread = new WorkThread { Name = Module.ʘ(3155), Folder = folder, Model = Module.ʘ(579), Effort = Module.ʘ(581) };
        workIndex.Areas.Add(new WorkArea { Name = Module.ʘ(3155), Products = { new WorkProduct { Name = Module.ʘ(2422), Threads = { thread } } } });
        SaveWorkIndex();
        FillTree(null, false);
        // Every schedule added here is unregistered in the finally block, even when a check
        // throws.
        var created = new List<Schedule>();
        try
        {
            var form = CreateScheduleForm(thread, folder);
            form.Show(this);
            form.Fill(Module.ʘ(3156), Module.ʘ(3157), Module.ʘ(787), Module.ʘ(3158), new[] { DayOfWeek.Monday, DayOfWeek.Friday });
            var saved = form.SaveNow();
            var ask = form.Editing;
            if (ask != null)
                created.Add(ask);
            Check(saved == Module.ʘ(74) && ask != null && ScheduleStore.Load().Any(s => s.Id == ask.Id), Module.ʘ(3159) + saved);
            var next = ask == null ? null : WindowsTask.NextRun(ask);
            Check(next != null && form.StateText.StartsWith(Module.ʘ(3160)), Module.ʘ(3161) + next);
            Check(form.ListText.Contains(Module.ʘ(3156)) && form.ListText.Contains(Module.ʘ(3162)) && form.ListText.Contains(Module.ʘ(788)), Module.ʘ(3163) + form.ListText);
            form.RunNow();
            Check(form.StateText.StartsWith(Module.ʘ(3164)), Module.ʘ(3165) + form.StateText);
            // Waits up to 240000 ms, four minutes, for the run to be recorded.
            await WaitFor(() => ask != null && ScheduleStore.Runs(ask.Id).Any(), 240000);

            var run = ask == null ? null : ScheduleStore.Runs(ask.Id).FirstOrDefault();
            Check(run != null && run.Ok && !string.IsNullOrEmpty(run.SessionId),
                Module.ʘ(3166) + run?.Outcome + Module.ʘ(117) + run?.Note + Module.ʘ(1541) + run?.Answer);
            Check(run != null && run.Note.Contains(Module.ʘ(3167)) && !File.Exists(Path.Combine(folder, Module.ʘ(3168))), Module.ʘ(3169) + run?.Note);
            Check(form.RunsText.Contains(Module.ʘ(3170)), Module.ʘ(3171) + form.RunsText.Split('\n')[0]);
            // The tree is rescanned before the run's session is looked for in the thread's
            // sessions.
            await RefreshAsync();
            Check(run != null && thread.Sessions.Contains(run.SessionId), Module.ʘ(3172));
            var node = run == null ? null : AllNodes(tree.Nodes).FirstOrDefault(n => n.Tag is SessionInfo s && s.Id == run.SessionId);
            Check(node != null && node.Text.StartsWith(Module.ʘ(2019)) && AllNodes(tree.Nodes).Any(n => n.Tag == thread), Module.ʘ(3173) + node?.Text);
            Check(LastScheduleNote != null && LastScheduleNote.StartsWith(Module.ʘ(3156)), Module.ʘ(3174) + LastScheduleNote);
            log.AppendLine(Module.ʘ(2425) + run?.SessionId);
            form.Close();

            // One schedule run by a second process of this executable, one run in process.
            var ahead = new Schedule { Name = Module.ʘ(3175), ThreadPath = Module.ʘ(2409), Folder = folder, Mode = Module.ʘ(796), Prompt = Module.ʘ(3176) };
            var plan = new Schedule { Name = Module.ʘ(3177), ThreadPath = ahead.ThreadPath, Folder = folder, Mode = Module.ʘ(793), Prompt = Module.ʘ(2457) };
            created.Add(ahead);
            created.Add(plan);
            var all = ScheduleStore.Load();
            all.Add(ahead);
            all.Add(plan);
            ScheduleStore.Save(all);
            // Start can return null; the wait then ends at once and the check below fails on a
            // missing run.
            using (var process = Process.Start(Environment.ProcessPath!, new[] { Module.ʘ(1161), ahead.Id }))
                await WaitFor(() => process == null || process.HasExited, 240000);

            var aheadRun = ScheduleStore.Runs(ahead.Id).FirstOrDefault();
            Check(aheadRun != null && aheadRun.Ok && !string.IsNullOrEmpty(aheadRun.SessionId) && Directory.GetFiles(folder).All(f => !f.EndsWith(Module.ʘ(1682))),
                Module.ʘ(3178) + aheadRun?.Outcome + Module.ʘ(117) + aheadRun?.Note + Module.ʘ(1541) + aheadRun?.Answer);
            log.AppendLine(Module.ʘ(2425) + aheadRun?.SessionId);

            var code = await ScheduledRun.RunAsync(plan.Id);
            var planRun = ScheduleStore.Runs(plan.Id).FirstOrDefault();
            // The in-process run is expected to return exit code 3.
            Check(code == 3 && planRun != null && planRun.Outcome == Module.ʘ(704) && planRun.Note.Contains(Module.ʘ(3179)), Module.ʘ(3180) + planRun?.Note);

            var again = CreateScheduleForm(thread, folder);
            again.Show(this);
            // Lets the form lay out and paint before it is drawn to the bitmap.
            Application.DoEvents();
            using (var shot = new Bitmap(again.Width, again.Height))
            {
                again.DrawToBitmap(shot, new Rectangle(0, 0, again.Width, again.Height));
                shot.Save(Path.Combine(folder, Module.ʘ(3181)));
                if (ask != null)
                {
                    again.DeleteNow(ask);
                    // Removed because DeleteNow already dealt with it; the check below confirms
                    // that the task and its runs file are gone.
                    created.Remove(ask);
                }
                Check(ask != null && WindowsTask.NextRun(ask) == null && !File.Exists(ScheduleStore.RunsPath(ask.Id)), Module.ʘ(3182));
                again.Close();
            }
        }
        finally
        {
            foreach (var schedule in created)
            {
                WindowsTask.Unregister(schedule);
                // A failed delete is ignored so the remaining schedules are still unregistered.
                try { File.Delete(ScheduleStore.RunsPath(schedule.Id)); } catch (Exception) { }
            }
        }
        return failed;
    }

    // Search the sessions for the find box's text: a short pause while typing, the scanner brought
    // up to date, then the match counts per session shown in the tree and the status line.
    async Task SearchSessionsAsync()
    {
        // Each call takes a new tick. Every await below is followed by a tick check, so only the
        // latest search writes results.
        int tick = ++findTick;
        var query = FindQuery().Item1;
        // Queries under two characters clear the results. The tree is refilled only if something
        // was shown, so typing the first letter causes no repaint.
        if (!searching || query.Length < 2)
        {
            if (nodeCounts.Count > 0 || currentKey.Length > 0)
            {
                nodeCounts = new Dictionary<string, int>();
                currentKey = Module.ʘ(74);
                FillTree(null, true);
            }
            return;
        }
        await Task.Delay(350);
        // A newer search started while waiting — it shows its own results.
        if (tick != findTick) return;
        var list = sessions.ToList();
        titleIndex.Forget(list.Select(s => s.Id));
        if (titleIndex.Behind(list) > 0)
            await titleIndex.UpdateAsync(list, new Progress<(int, int)>(ShowScanProgress));
        // Updating the scanner can take long, so the tick is checked again before the search.
        if (tick != findTick) return;
        var counts = await titleIndex.FindAsync(list, query);
        if (tick != findTick) return;
        nodeCounts = counts;
        currentKey = query;
        FillTree(null, true);
        SetStatus(counts.Count != 0
            ? Module.ʘ(138) + query + Module.ʘ(3183) + counts.Values.Sum() + Module.ʘ(3184) + counts.Count + Module.ʘ(3185)
              + (counts.Count == 1 ? Module.ʘ(74) : Module.ʘ(120)) + Module.ʘ(146)
            : Module.ʘ(138) + query + Module.ʘ(3186));
    }

    // Hand a prompt to the session page it belongs to — the given page, or the page of the watched
    // entry's session, opened first where it is not open yet. Refused where the session runs in
    // another instance or the page holds a draft; returns the outcome.
    async Task<string> CiInsertAsync(string folder, SessionPage? page, CiWatchEntry? entry, string prompt, bool fromWatch)
    {
        if (entry == null)
            entry = ciWatches.TryGetValue(Remote.Norm(folder), out var found) ? found : null;
        var id = page?.SessionId ?? entry?.SessionId;
        if (page == null && id != null && id.Length > 0)
        {
            page = sessionPages.Values.FirstOrDefault(p => p.SessionId == id);
            if (page == null && SessionById(id) is SessionInfo session)
            {
                OpenSessions(new[] { session });
                // A short pause before the second lookup; if the page still isn't in pages, the
                // refusal below is returned.
                await Task.Delay(50);
                page = sessionPages.Values.FirstOrDefault(p => p.SessionId == id);
            }
        }
        if (page == null)
            return Module.ʘ(3187);
        // Sessions this instance owns are never refused here, even when marked busy.
        if (id != null && id.Length > 0 && !ownedSessions.Contains(id) && openElsewhere.Contains(id))
            return Module.ʘ(3188);
        if (page.HasDraft)
            return Module.ʘ(3189);
        // Recorded before delivery, so it is recorded even when delivery fails.
        CiSent.Add(prompt);
        // Read before delivery, so the outcome says whether the page was already answering when
        // the prompt arrived, not whether the send started a run.
        var running = page.Running;
        if (CiDeliver == null)
            page.SendFromHost(prompt);
        else
            CiDeliver(page, prompt);
        return running ? Module.ʘ(3191) : Module.ʘ(3190);
    }

    // Send a watched entry's pending prompt; a landed send counts toward today's.
    async Task SendPendingAsync(CiWatchEntry entry)
    {
        var prompt = entry.Pending;
        // Pending is cleared before the await, so a call made while this insert runs sees nothing
        // to send. A refused prompt is not put back.
        entry.Pending = null;
        if ((await CiInsertAsync(entry.Folder, null, entry, prompt, true)).StartsWith(Module.ʘ(2420)))
            entry.SentToday++;
    }

    // Show the selected entry: a session with a page of its own switches to that page; otherwise
    // the main page shows it, unless that page is still answering.
    async Task OpenSelectedAsync()
    {
        CancelEdit();
        CloseMenus();
        // A session with its own page is switched to even while the main page is answering.
        if (Selected is SessionInfo info && PageOf(info.Id) is SessionPage open)
        {
            dock.ActivePanel = PanelOf(open);
            return;
        }
        if (mainPage.Running)
        {
            SetStatus(Module.ʘ(3192));
            return;
        }
        // Captured once, before the main page comes to the front (its activation selects the page's
        // last target), so what is shown and what is bound after the await are the entry picked.
        var selected = Selected;
        ShowMainPage();
        await mainPage.ShowAsync(selected is SessionInfo or WorkThread ? selected : null);
        if (selected is SessionInfo shown)
        {
            SessionShown(mainPage, shown);
            // The tree is refilled only when MarkRead reports a change.
            if (Seen.MarkRead(new[] { shown }))
                FillTree(null, true);
        }
        FollowPage(mainPage);
    }
}
