/*
 * Edits the schedules that belong to one thread path. It loads every stored schedule from
 * ScheduleStore once, shows only those whose ThreadPath matches, and keeps one current schedule
 * that the detail pane mirrors. Selecting a row calls Edit, which copies that schedule into the
 * controls and refills its run history. SaveNow reads the controls back into a new Schedule and
 * registers it through WindowsTask; only on success does it swap the new schedule into the shared
 * list and write the whole list back. A five-second timer keeps the run history fresh, and
 * onChanged gets null after a save or delete, or a session id when a run is opened.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Lorledor.UI;
using static Stratum.Localised;
using static Stratum.Ignore;

namespace Lorledor.Work;

/// <summary>The per-thread schedules window: a list of the thread's schedules, a detail pane for the
/// selected one, and the schedule's run history.</summary>
internal sealed class ScheduleForm : StratumForm
{
    private readonly WorkThread workThread;
    private readonly string path;
    private readonly string threadFolder;
    private readonly Action<string> onChanged;
    /// <summary>
    /// Holds every stored schedule, other threads' included, because ScheduleStore.Save is given
    /// this whole list; Mine is only a filtered view of it.
    /// </summary>
    private List<Schedule> schedules;
    /// <summary>
    /// Null means the pane holds a new, unsaved schedule: Save shows "Add", and Delete and Run now
    /// are disabled.
    /// </summary>
    private Schedule current;
    private readonly StratumList scheduleList = new() { Dock = DockStyle.Fill };
    private readonly StratumButton newButton = new() { Text = _("New"), AutoSize = true };
    private readonly StratumButton deleteButton = new() { Text = _("Delete"), AutoSize = true, Enabled = false };
    private readonly StratumTextBox nameBox = new() { Dock = DockStyle.Top, PlaceholderText = _("Name") };
    private readonly StratumTextBox promptBox = new() { Dock = DockStyle.Fill, Multiline = true, PlaceholderText = _("Prompt") };
    /// <summary>
    /// Buttons run Monday to Sunday because Order maps Monday (1) to (1+6)%7 = 0 and Sunday (0) to
    /// 6; each Tag holds the DayOfWeek that Edit, SaveNow and Fill read back.
    /// </summary>
    private readonly StratumButton[] dayButtons = Schedule.Order(Enum.GetValues<DayOfWeek>())
        .Select(d => new StratumButton { Text = d.ToString()[..3], Tag = d, CheckOnClick = true, AutoSize = true }).ToArray();
    private readonly StratumTextBox timeBox = new() { Width = 70, Text = "09:00" };
    private readonly StratumButton threadButton = new() { Text = _("thread"), AutoSize = true, Checked = true };
    private readonly StratumButton headlessButton = new() { Text = _("headless"), AutoSize = true };
    private readonly StratumLabel modeLabel = new() { Dock = DockStyle.Top, AutoSize = false };
    private readonly StratumButton activeButton = new() { Text = _("Active"), AutoSize = true, CheckOnClick = true, Checked = true };
    private readonly StratumButton saveButton = new() { Text = _("Save"), AutoSize = true };
    private readonly StratumButton runNowButton = new() { Text = _("Run now"), AutoSize = true, Enabled = false };
    private readonly StratumLabel stateLabel = new() { Dock = DockStyle.Top, AutoSize = false };
    private readonly StratumList runList = new() { Dock = DockStyle.Fill };
    private readonly StratumButton openButton = new() { Text = _("Open session"), AutoSize = true, Enabled = false };
    /// <summary>
    /// Parallel to runList's rows, so a selected row index also indexes this list.
    /// </summary>
    private List<ScheduleRun> shownRuns = new();

    public ScheduleForm(WorkThread thread, string threadPath, string folder, Action<string> changed)
    {
        workThread = thread;
        path = threadPath;
        threadFolder = folder;
        onChanged = changed;
        schedules = ScheduleStore.Load();
        Text = _("Schedules — ") + thread.Name;
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;
        MinimizeBox = false;
        ClientSize = new System.Drawing.Size(LogicalToDeviceUnits(820), LogicalToDeviceUnits(600));
        Panel left = new() { Dock = DockStyle.Left, Width = LogicalToDeviceUnits(240), Padding = new Padding(8) };
        FlowLayoutPanel leftButtons = new() { Dock = DockStyle.Bottom, AutoSize = true };
        leftButtons.Controls.AddRange(new Control[] { newButton, deleteButton });
        left.Controls.Add(scheduleList);
        left.Controls.Add(leftButtons);
        left.Controls.Add(new StratumLabel { Dock = DockStyle.Top, AutoSize = false, Height = LogicalToDeviceUnits(36),
            Text = _("Schedules · ") + thread.Name + ": " + Transcripts.FriendlyFolder(folder) });
        Panel detail = new() { Dock = DockStyle.Fill, Padding = new Padding(8) };
        FlowLayoutPanel daysPanel = new() { Dock = DockStyle.Top, AutoSize = true, WrapContents = true };
        daysPanel.Controls.AddRange(dayButtons);
        daysPanel.Controls.Add(new StratumLabel { AutoSize = true, Text = _("at"), Padding = new Padding(6, 6, 0, 0) });
        daysPanel.Controls.Add(timeBox);
        FlowLayoutPanel modePanel = new() { Dock = DockStyle.Top, AutoSize = true };
        modePanel.Controls.AddRange(new Control[] { threadButton, headlessButton, activeButton });
        FlowLayoutPanel buttons = new() { Dock = DockStyle.Top, AutoSize = true };
        buttons.Controls.AddRange(new Control[] { saveButton, runNowButton });
        FlowLayoutPanel runButtons = new() { Dock = DockStyle.Bottom, AutoSize = true };
        runButtons.Controls.Add(openButton);
        Panel runs = new() { Dock = DockStyle.Bottom, Height = LogicalToDeviceUnits(180) };
        runs.Controls.Add(runList);
        runs.Controls.Add(runButtons);
        runs.Controls.Add(new StratumLabel { Dock = DockStyle.Top, AutoSize = false, Height = LogicalToDeviceUnits(20),
            Text = _("Last runs — double-click to open a run's session") });
        modeLabel.Height = LogicalToDeviceUnits(36);
        stateLabel.Height = LogicalToDeviceUnits(40);
        // A Fill-docked control gets whatever space is left after the controls added after it are
        // docked. The prompt box is added first so it takes the remaining space, and nameBox,
        // added last, ends up at the very top.
        detail.Controls.Add(promptBox);
        detail.Controls.Add(runs);
        detail.Controls.Add(stateLabel);
        detail.Controls.Add(buttons);
        detail.Controls.Add(modeLabel);
        detail.Controls.Add(modePanel);
        detail.Controls.Add(daysPanel);
        detail.Controls.Add(nameBox);
        // Adding detail before left lets left claim the left edge, and detail fills the rest.
        Controls.Add(detail);
        Controls.Add(left);
        ToolTip tip = new();
        tip.SetToolTip(threadButton, _("The run appears as a thread in the list and reports when it finishes"));
        tip.SetToolTip(headlessButton, _("A headless run: nothing appears in the list, but the session folder, Run log, diff and timings are kept"));
        tip.SetToolTip(activeButton, _("Untick a schedule to pause it without losing it"));
        tip.SetToolTip(runNowButton, _("Trigger the chosen schedule's task right now, off that schedule's clock"));
        scheduleList.SelectedIndexChanged += OnScheduleSelected;
        newButton.Click += OnNewClick;
        deleteButton.Click += OnDeleteClick;
        threadButton.Click += OnThreadModeClick;
        headlessButton.Click += OnHeadlessModeClick;
        activeButton.CheckedChanged += OnActiveChanged;
        saveButton.Click += OnSaveClick;
        runNowButton.Click += OnRunNowClick;
        runList.SelectedIndexChanged += OnRunSelected;
        openButton.Click += OnOpenRunClick;
        // This is a WinForms timer, so ticks run on the UI thread; it is disposed when the form
        // closes.
        System.Windows.Forms.Timer refresh = new() { Interval = 5000 };
        refresh.Tick += OnRefreshTick;
        refresh.Start();
        FormClosed += (_, _) => refresh.Dispose();
        BackColor = StratumTheme.WindowBack;
        FillList();
        // Setting the index fires OnScheduleSelected, which calls Edit. When this thread has no
        // schedules, Edit(null) is called directly to blank the pane.
        if (Mine.Count > 0) scheduleList.SelectedIndex = 0; else Edit(null);
    }

    /// <summary>This thread's schedules.</summary>
    private List<Schedule> Mine => schedules.Where(IsMine).ToList();

    private void FillList()
    {
        scheduleList.Items.Clear();
        // Rows are added in Mine's order, so a list index is also a Mine index. A filled dot marks
        // an enabled schedule and a hollow one a paused schedule.
        foreach (Schedule schedule in Mine) scheduleList.Items.Add(
            $"{(schedule.Enabled ? "● " : "○ ")}{schedule.Name} · {schedule.When} · {schedule.ModeText}");
    }

    /// <summary>Fills the detail pane from a schedule, or blanks it for a new one.</summary>
    private void Edit(Schedule s)
    {
        current = s;
        nameBox.Text = s?.Name ?? "";
        promptBox.Text = s?.Prompt ?? "";
        // A new Schedule's default days, Monday to Friday, prefill the day buttons for a blank
        // form.
        List<DayOfWeek> days = s?.Days ?? new Schedule().Days;
        foreach (StratumButton day in dayButtons) day.Checked = days.Contains((DayOfWeek)day.Tag);
        timeBox.Text = s?.Time ?? "09:00";
        ShowMode(s?.Mode ?? "thread");
        activeButton.Checked = s?.Enabled ?? true;
        deleteButton.Enabled = runNowButton.Enabled = s != null;
        saveButton.Text = s == null ? _("Add") : _("Save");
        FillRuns();
    }

    /// <summary>Ticks the chosen mode's button and explains the mode: a thread run appears
    /// in the list until it finishes, a headless run hides its thread.</summary>
    private void ShowMode(string mode)
    {
        // Any value other than "headless" is shown as thread mode.
        threadButton.Checked = mode != "headless";
        headlessButton.Checked = mode == "headless";
        modeLabel.Text = mode == "headless" ? _("Headless — nothing is added to the list; the run is only kept for review.") : _("Mode: a thread");
    }

    /// <summary>Refills the run-history list from this schedule's run log.</summary>
    private void FillRuns()
    {
        // A timer tick or a RunsText read can arrive after the window is disposed.
        if (IsDisposed) return;
        // The run is restored, not the index: a refill that adds a newer run moves it down a row.
        var chosen = shownRuns.ElementAtOrDefault(runList.SelectedIndex)?.Started;
        runList.Items.Clear();
        // Newest first, capped at 200 rows.
        shownRuns = current == null ? []
            : ScheduleStore.Runs(current.Id).OrderByDescending(r => r.Started).Take(200).ToList();
        // Each row shows the start time, a mark (✅ for ok, ⧗ for an "in progress" outcome, ❌
        // otherwise), the outcome, any note, and the answer flattened to one line and shortened to
        // 120 characters.
        foreach (ScheduleRun run in shownRuns)
            runList.Items.Add(run.Started.ToString("yyyy-MM-dd HH:mm:ss") + "  "
                + (run.Ok ? "✅" : run.Outcome == "in progress" ? "⧗" : "❌") + "  " + run.Outcome
                + (run.Note.Length > 0 ? " — " + run.Note : "")
                + (run.Answer.Length > 0 ? " · " + Transcripts.Shorten(run.Answer.Replace('\n', ' '), 120) : ""));
        // If chosen is null, or that run is no longer among the 200 shown, nothing is selected.
        // For example, a run selected at row 0 is reselected at row 1 after a newer run appears.
        if (shownRuns.FindIndex(r => r.Started == chosen) is var index and >= 0) runList.SelectedIndex = index;
        if (current == null) { stateLabel.Text = _("New schedule — name, days, time and the prompt are needed."); return; }
        // The unregistered case is checked before the paused case, so a paused schedule whose task
        // has no next run still says it must be saved.
        string next = WindowsTask.NextRun(current);
        stateLabel.Text = next == null ? _("The task has not been created yet — Save the schedule to register it.")
            : !current.Enabled ? _("Paused — unticking Active keeps it registered but stops it running.")
            : _("Next run: ") + next + " · Windows Task Scheduler";
    }

    /// <summary>Saves the edit form's schedule now and returns the error, or an empty string.</summary>
    internal string SaveNow()
    {
        string name = nameBox.Text.Trim();
        string prompt = promptBox.Text.Trim();
        // Checks run in order (name, then prompt, then days), and only the first failure is shown
        // and returned. The caller gets an empty string on success, so a caller should test the
        // string's Length.
        string error = name.Length == 0 ? _("A schedule needs a name.")
            : prompt.Length == 0 ? _("A schedule needs a prompt.")
            : !dayButtons.Any(b => b.Checked) ? _("Pick at least one day.") : null;
        if (error != null) { StratumMessageBox.Show(this, error, _("Schedule"), MessageBoxButtons.OK, MessageBoxIcon.Information); return error; }
        // When editing, a copy under the same id takes the fields, so a failed registration leaves
        // the instance held in schedules as it was; a saved copy replaces it.
        Schedule schedule = current == null ? new Schedule() : new Schedule { Id = current.Id };
        schedule.Name = name;
        schedule.Prompt = prompt;
        schedule.ThreadPath = path;
        schedule.Folder = threadFolder;
        // Days are collected in button order, so they are stored Monday to Sunday whatever order
        // they were ticked in.
        schedule.Days = [.. dayButtons.Where(b => b.Checked).Select(b => (DayOfWeek)b.Tag!)];
        schedule.Time = timeBox.Text.Trim();
        schedule.Mode = headlessButton.Checked ? "headless" : "thread";
        schedule.Enabled = activeButton.Checked;
        // The running executable's path goes to the registration; Application.ExecutablePath is
        // used if Environment.ProcessPath is null.
        var (ok, message) = WindowsTask.Register(schedule, Environment.ProcessPath ?? Application.ExecutablePath);
        if (!ok)
        {
            StratumMessageBox.Show(this, _("The schedule was not saved — ") + message, _("Schedule"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return message;
        }
        // IndexOf finds current by reference. That works because Edit is only given instances
        // taken from schedules through Mine.
        if (current == null) schedules.Add(schedule); else schedules[schedules.IndexOf(current)] = schedule;
        ScheduleStore.Save(schedules);
        current = schedule;
        FillList();
        // The list was rebuilt, so the saved schedule's row is reselected by its position in Mine.
        scheduleList.SelectedIndex = Mine.IndexOf(schedule);
        saveButton.Text = _("Save");
        deleteButton.Enabled = runNowButton.Enabled = true;
        FillRuns();
        // Null tells the owner that the schedules changed without asking it to open a session.
        onChanged(null);
        return "";
    }

    internal Schedule Editing => current;
    internal string StateText => stateLabel.Text;
    internal string ListText => string.Join(" · ", scheduleList.Items.Cast<object>());
    /// <summary>
    /// Refills from the run log before reading, so the text reflects the log at the moment of
    /// reading rather than the last timer tick.
    /// </summary>
    internal string RunsText { get { FillRuns(); return string.Join(" · ", runList.Items.Cast<object>()); } }

    /// <summary>Triggers the selected schedule's task now, off that schedule's clock — nothing else changes.</summary>
    internal void RunNow()
    {
        // A new, unsaved schedule has no task to trigger.
        if (current == null) return;
        var (ok, message) = WindowsTask.RunNow(current);
        stateLabel.Text = ok ? _("Started the task now — it runs off the schedule's safe directory. The outcome lands in Last runs; the runtime log is stratum-scheduler.log next to this app and the node.")
            : _("Not run — ") + message;
    }

    private void Delete()
    {
        Schedule gone = current;
        if (gone == null) return;
        // The count only feeds the confirmation text, e.g. 1 gives "1 recorded run", 3 gives "3
        // recorded runs".
        int runs = ScheduleStore.Runs(gone.Id).Count;
        if (StratumMessageBox.Show(this, _("Delete the schedule “") + gone.Name + _("”?") + (runs > 0
                ? $"\n\n{runs} recorded run{(runs == 1 ? "" : "s")} are deleted with it." : ""),
                _("Schedule"), MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        // Past the confirmation, DeleteNow does the actual removal.
        DeleteNow(gone);
    }

    /// <summary>Removes a schedule, its registration and its run log.</summary>
    internal void DeleteNow(Schedule s)
    {
        WindowsTask.Unregister(s);
        // Removal matches by Id rather than by reference, so DeleteNow works with any instance
        // carrying the id.
        schedules.RemoveAll(x => x.Id == s.Id);
        ScheduleStore.Save(schedules);
        // Any exception from deleting the run log is ignored, so the schedule stays removed even
        // when the file cannot be deleted.
        try { File.Delete(ScheduleStore.RunsPath(s.Id)); } catch { }
        FillList();
        // After a delete the pane becomes a blank new-schedule form.
        Edit(null);
        onChanged(null);
    }

    /// <summary>Fills the edit form without saving.</summary>
    internal void Fill(string name, string prompt, string mode, string time, params DayOfWeek[] days)
    {
        // Clearing the selection and calling Edit(null) makes current null, so a following SaveNow
        // adds a new schedule. Active keeps Edit's default of ticked.
        scheduleList.SelectedIndex = -1;
        Edit(null);
        nameBox.Text = name;
        promptBox.Text = prompt;
        timeBox.Text = time;
        ShowMode(mode);
        foreach (StratumButton day in dayButtons) day.Checked = days.Contains((DayOfWeek)day.Tag!);
    }

    /// <summary>
    /// Deselection (index -1) yields null, so the pane turns into a new-schedule form.
    /// </summary>
    private void OnScheduleSelected(object sender, EventArgs e) => Edit(Mine.ElementAtOrDefault(scheduleList.SelectedIndex));
    private void OnNewClick(object sender, EventArgs e)
    {
        scheduleList.SelectedIndex = -1;
        Edit(null);
        nameBox.Focus();
    }
    private void OnDeleteClick(object sender, EventArgs e) => Delete();
    private void OnThreadModeClick(object sender, EventArgs e) => ShowMode("thread");
    private void OnHeadlessModeClick(object sender, EventArgs e) => ShowMode("headless");
    /// <summary>
    /// Only the caption changes here; Enabled is taken from the button when the schedule is saved.
    /// </summary>
    private void OnActiveChanged(object sender, EventArgs e) => activeButton.Text = activeButton.Checked ? _("Active") : _("Paused");
    private void OnSaveClick(object sender, EventArgs e) => SaveNow();
    private void OnRunNowClick(object sender, EventArgs e) => RunNow();
    /// <summary>
    /// A null run or a null SessionId makes the comparison false, so the button is enabled only for
    /// a run with a non-empty session id.
    /// </summary>
    private void OnRunSelected(object sender, EventArgs e) => openButton.Enabled = shownRuns.ElementAtOrDefault(runList.SelectedIndex)?.SessionId?.Length > 0;

    /// <summary>Opens the selected run's session in the main window, closing this window.</summary>
    private void OnOpenRunClick(object sender, EventArgs e)
    {
        // Matches only a selected run with a non-empty SessionId and binds that id.
        if (shownRuns.ElementAtOrDefault(runList.SelectedIndex) is { SessionId: { Length: > 0 } id })
        {
            // The owner receives the session id to open, and then this window closes.
            onChanged(id);
            Close();
        }
    }

    private void OnRefreshTick(object sender, EventArgs e) => FillRuns();
    /// <summary>
    /// Ownership is an exact string comparison of the thread path given to the constructor.
    /// </summary>
    private bool IsMine(Schedule schedule) => schedule.ThreadPath == path;
}
