/*
 * Decides how session rows in the tree look and which sessions pass the filters, and folds
 * finished scheduled runs into the work index. NoteScheduleRuns loads schedules and their runs,
 * attaches unassigned run sessions to the schedule's thread, and stores the run map that RowText
 * reads. It then reports the newest run that ended after the stored "ScheduleNoted" time. The
 * filter box text is the shared state for the filter buttons: ToggleFilter rewrites it,
 * ParseFilter splits it into search words and "only:" tokens, and SyncFilterButtons mirrors those
 * tokens onto the ribbon. AnimateRunning repaints running rows and stops its timer once nothing
 * runs.
 */
using System.Globalization;
using Lorledor.UI;

namespace Lorledor.Work;
public sealed partial class WorkForm : StratumRibbonForm, IWorkHost
{
    private void NoteScheduleRuns()
    {
        List<Schedule> schedules = ScheduleStore.Load();
        scheduleOn = schedules.Where(s => s.Enabled).Select(s => s.ThreadPath).ToHashSet();
        var runs = new Dictionary<string, ScheduleRun>();
        bool assigned = false;
        // With no stored value, the current time becomes the baseline and is saved, so runs that
        // ended before the first call are never announced.
        string stored = ReadSetting("ScheduleNoted");
        DateTime noted = DateTime.TryParse(stored, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime parsed)
            ? parsed
            : DateTime.Now;
        if (stored.Length == 0)
        {
            WriteSetting("ScheduleNoted", noted.ToString("O"));
        }
        (Schedule ScheduleOf, ScheduleRun RunOf)? latest = null;
        foreach (Schedule s in schedules)
        {
            // Null when no thread in the index has the schedule's path; its runs are then still
            // mapped but not assigned.
            WorkThread thread = workIndex.Threads.FirstOrDefault(x => ScheduledRun.PathOf(workIndex, x) == s.ThreadPath);
            foreach (ScheduleRun r in ScheduleStore.Runs(s.Id))
            {
                // Runs without a session id stay out of the map and are never assigned, but can
                // still be the one reported.
                if (r.SessionId.Length > 0)
                {
                    runs[r.SessionId] = r;
                    // Only sessions that are not in any thread yet are moved, so a session already
                    // placed elsewhere keeps its thread.
                    if (thread != null && workIndex.ThreadOf(r.SessionId) == null)
                    {
                        workIndex.Assign(r.SessionId, thread);
                        assigned = true;
                    }
                }
                if (r.Ended > noted)
                {
                    // The strict comparison keeps the first run found when two end at the same
                    // instant.
                    if (latest == null || r.Ended > latest.Value.RunOf.Ended)
                    {
                        latest = (s, r);
                    }
                }
            }
        }
        scheduleRuns = runs;
        // IndexChanged runs once per call, however many sessions were assigned.
        if (assigned)
        {
            IndexChanged();
        }
        if (latest is { } news)
        {
            // The baseline jumps to this run's end, so it and every older run stay quiet on the
            // next call and only the newest is ever announced.
            WriteSetting("ScheduleNoted", news.RunOf.Ended.ToString("O"));
            // For example, a failed run with Outcome "timeout", an empty Note and Answer "a\nb"
            // gives "timeout  " followed by the shortened "a b".
            string note = (news.RunOf.Ok ? "" : news.RunOf.Outcome + "  ")
                + (news.RunOf.Note.Length > 0 ? news.RunOf.Note + "  " : "")
                + Transcripts.Shorten(news.RunOf.Answer.Replace('\n', ' '), 200);
            SetStatus($"Scheduled Work: {news.ScheduleOf.Name} at {news.RunOf.Started:O}"
                + $" ({(news.RunOf.Ok ? "ok" : news.RunOf.Outcome)})");
            LastScheduleNote = news.ScheduleOf.Name + ":  " + note;
            // A popup appears only when the form is not the active one or PretendBehind is set;
            // the status bar text is always set.
            if (NotifyOn && (ActiveForm != this || PretendBehind))
            {
                Notify("Scheduled Work: " + news.ScheduleOf.Name + "  " + (news.RunOf.Ok ? "succeeded" : news.RunOf.Outcome),
                    note.Trim().Length > 0 ? note.Trim() : "Completed.", null,
                    news.RunOf.SessionId);
            }
        }
    }

    internal string LastScheduleNote { get; private set; } = "";
    private void OpenSchedule()
    {
        // The license check comes before any thread lookup or dialog.
        if (!((IWorkHost)this).Licensed("run a schedule"))
        {
            return;
        }
        // The thread is taken from the selected thread node, else from the selected session's
        // thread, else from the active page's session thread or the page's own thread.
        WorkThread thread = tree.SelectedNode?.Tag as WorkThread ?? (tree.SelectedNode?.Tag is SessionInfo s
            ? workIndex.ThreadOf(s.Id) : null) ?? (ActivePage.Target is SessionInfo p ? workIndex.ThreadOf(p.Id) : ActivePage.Target as WorkThread);
        if (thread == null)
        {
            _ = StratumMessageBox.Show(this, "Select a thread first - the schedule is its.",
                "Schedule", MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1);
            return;
        }
        // Both a null folder and a folder that no longer exists stop here before the dialog opens.
        if (FolderFor(thread) is not { } dir || !Directory.Exists(dir))
        {
            _ = StratumMessageBox.Show(this, $"{thread.Name} is over work that isn't here any more.",
                "Schedule", MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1);
            return;
        }
        using ScheduleForm f = CreateScheduleForm(thread, dir);
        _ = f.ShowDialog(this);
    }

    private ScheduleForm CreateScheduleForm(WorkThread thread, string folder)
    {
        // ScheduleChanged is handed to the dialog as its callback.
        return new ScheduleForm(thread, ScheduledRun.PathOf(workIndex, thread), folder, ScheduleChanged);
    }

    internal static string Marker(ThreadState s) => s switch
    {
        ThreadState.WaitingOnYou => "⚠",
        ThreadState.Finished => "✓",
        _ => "",
    };

    private (string Search, List<string> Wanted) ParseFilter()
    {
        // Repeated spaces produce no empty words.
        string[] words = filterBox.Text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // A filter token is what ToggleFilter writes: "only:" and a name MatchesFilters knows.
        static bool only(string w) => w.StartsWith("only:", StringComparison.OrdinalIgnoreCase);
        // For example, "only:Running foo only:running bar" yields search "foo bar" and Wanted
        // ["running"], because names are lowercased and deduplicated.
        return (string.Join(' ', words.Where(w => !only(w))),
            words.Where(only).Select(w => w[5..].ToLowerInvariant()).Distinct().ToList());
    }

    private void ToggleFilter(string tok)
    {
        (string search, List<string> on) = ParseFilter();
        // With text "foo" and tok "running", the result is "only:running  foo"; tok must be
        // lowercase to match Wanted.
        filterBox.Text = (on.Contains(tok)
            ? search : "only:" + tok + "  " + search).Trim();
    }

    private void SyncFilterButtons()
    {
        List<string> on = ParseFilter().Wanted;
        // A button is checked exactly when its token appears in the filter box.
        foreach ((string tok, StratumRibbonButton? item) in filterButtons)
        {
            item.Checked = on.Contains(tok);
        }
    }

    /// <summary>
    /// A session counts as running when it is in workingIds or when any page showing it is running.
    /// </summary>
    private bool IsRunning(SessionInfo s) =>
        workingIds.Contains(s.Id) || sessionPages.Values.Any(p => p.Running && p.SessionId == s.Id);

    private void AnimateRunning()
    {
        if (!tree.Visible || tree.IsDisposed)
        {
            return;
        }
        bool anyRunning = false;
        // The tick cycles through 0, 1 and 2, one for each cached frame.
        busyTick = (busyTick + 1) % 3;
        foreach (TreeNode node in AllNodes(tree.Nodes))
        {
            if (node.Tag is SessionInfo s && IsRunning(s))
            {
                anyRunning = true;
                if (node.IsVisible)
                {
                    // Only that row's full-width strip is repainted, never the whole tree.
                    tree.Invalidate(new Rectangle(0, node.Bounds.Y, tree.ClientSize.Width, node.Bounds.Height));
                }
            }
        }
        // The timer stops once neither a tree row nor any entry in sessionPages is running.
        if (!anyRunning && !sessionPages.Values.Any(p => p.Running))
        {
            watchTimer.Stop();
        }
    }

    // One frame of the thinking pips: the three accent dots, the lit one counting up,
    // cached per theme and per frame.
    private Image BusyFrame(int tick)
    {
        // The frames are rebuilt when the accent colour changes, and the old bitmaps are disposed
        // first.
        if (busyFrames is null || busyFramesTint != StratumTheme.Accent)
        {
            if (busyFrames is not null)
            {
                foreach (Image f in busyFrames)
                {
                    f.Dispose();
                }
            }
            busyFramesTint = StratumTheme.Accent;
            busyFrames = new Image[3];
            for (int k = 0; k < 3; k++)
            {
                Bitmap b = new(16, 16);
                using Graphics g = Graphics.FromImage(b);
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                for (int i = 0; i < 3; i++)
                {
                    using SolidBrush br = new(i == k ? busyFramesTint : Color.FromArgb(90, busyFramesTint));
                    float d = i == k ? 2.4f : 1.9f;
                    // Dot centres sit at x 3, 8 and 13 on y 8; the lit dot has radius 2.4 and the
                    // others 1.9, so frame 1 enlarges the middle dot.
                    g.FillEllipse(br, 3f + (i * 5) - d, 8f - d, 2f * d, 2f * d);
                }
                busyFrames[k] = b;
            }
        }
        return busyFrames[tick % busyFrames.Length];
    }

    /// <summary>
    /// A title starting with "✓" or "Unanswered" counts as done even when its thread is not
    /// finished.
    /// </summary>
    private bool IsDone(SessionInfo info) =>
        info.Title.StartsWith("✓") || info.Title.StartsWith("Unanswered") ||
        workIndex.ThreadOf(info.Id)?.State == ThreadState.Finished;

    private bool IsUnanswered(SessionInfo info) =>
        needsInputKeys.Contains(info.Id) || pinnedKeys.Contains("#" + info.Id) || Seen.Unread(info);

    private bool IsOrphaned(SessionInfo info)
    {
        // A session hidden by its own "#" key is orphaned whatever its thread.
        if (hiddenKeys.Contains("#" + info.Id))
        {
            return true;
        }
        WorkThread thread = workIndex.ThreadOf(info.Id);
        if (thread == null)
        {
            // A session outside every thread depends only on the "@root" key or on its folder's
            // key.
            return hiddenKeys.Contains("@root") || hiddenKeys.Contains("folder:" + info.FolderName);
        }
        foreach (WorkArea area in workIndex.Areas)
        {
            foreach (WorkProduct product in area.Products)
            {
                // The first product holding the thread decides, checking the area, product and
                // thread keys in turn.
                if (product.Threads.Contains(thread))
                {
                    return hiddenKeys.Contains("work:" + area.Name)
                        || hiddenKeys.Contains("product:" + area.Name + "/" + product.Name)
                        || hiddenKeys.Contains("thread:" + area.Name + "/" + thread.Name);
                }
            }
        }
        // A thread found in no product is never treated as orphaned.
        return false;
    }

    /// <summary>
    /// All over an empty activeFilters is true, and unknown names also pass, so only listed known
    /// filters can reject a session.
    /// </summary>
    private bool MatchesFilters(SessionInfo info) => activeFilters.All(f => f switch
    {
        "running" => IsRunning(info),
        "worked" => !IsDone(info) && !IsUnanswered(info),
        "unread" => IsDone(info),
        "unanswered" => IsUnanswered(info),
        "orphaned" => IsOrphaned(info),
        _ => true,
    });

    private string RowText(SessionInfo info)
    {
        string branch = Worktrees.IsSessionWorktree(info.Cwd) ? "⑂" : "";
        // "+" shows when the session has no stored draft, or an empty one.
        string draft = (Drafts.Of("session:" + info.Id) ?? "").Length == 0 ? "+" : "";
        string background = backgroundById.TryGetValue(info.Id, out BgSession? bg) ? bg.Mark + "  " : "";
        // The mark's number depends on whether the recorded run was Ok.
        string sched = scheduleRuns.TryGetValue(info.Id, out ScheduleRun? hit)
            ? "%" + (hit.Ok ? 10 : 11) + " " : "";
        string side = workIndex.SideOf.ContainsKey(info.Id) ? "▸" + " " : "";
        // "!" is shown only for sessions in openElsewhere that are neither in ownedSessions nor running in the
        // background; otherwise a recent write shows "●".
        string state = openElsewhere.Contains(info.Id) && !ownedSessions.Contains(info.Id) && !backgroundById.ContainsKey(info.Id)
            ? "!"
            : (info.RecentlyWritten ? "●" : "");
        // Yields two lines: the prefixes and the title, then the last write time, for example
        // "2024-05-01 09:30".
        return $"{branch}{draft}{background}{sched}{side}{state}{info.Title}\n{info.LastWrite:yyyy-MM-dd HH:mm}";
    }

    /// <summary>
    /// An empty search matches everything, and so does a session the word search found; matching ignores case.
    /// </summary>
    private bool MatchesSearch(SessionInfo info, string text) => text.Length == 0 || nodeCounts.ContainsKey(info.Id) ||
        info.Title.Contains(text, StringComparison.OrdinalIgnoreCase) ||
        info.FirstPrompt.Contains(text, StringComparison.OrdinalIgnoreCase) ||
        info.FolderName.Contains(text, StringComparison.OrdinalIgnoreCase) ||
        info.Branch.Contains(text, StringComparison.OrdinalIgnoreCase);
}
