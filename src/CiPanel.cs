using System.Diagnostics;
using Lorledor.UI;

namespace Lorledor.Work;

/// <summary>
/// The CI panel for the project open in Lorledor: the open pull request's checks and unresolved
/// threads, read on demand, with a switch to have them watched in the background.</summary>
internal sealed class CiPanel : UserControl
{
    private const string conflict = "conflict";

    private readonly StratumLabel title = new() { Dock = DockStyle.Top, AutoSize = false, Padding = new Padding(6, 4, 6, 2) };
    private readonly StratumButton watchButton = new() { Text = "Watch", AutoSize = true, CheckOnClick = true, Enabled = false };
    private readonly StratumButton autoFixButton = new() { Text = "Auto-fix", AutoSize = true, CheckOnClick = true, Enabled = false };
    private readonly StratumButton pullRequestButton = new() { Text = "Open pull request", AutoSize = true, Enabled = false };
    private readonly StratumButton refreshButton = new() { Text = "Refresh", AutoSize = true };
    private readonly StratumList listBox = new() { Dock = DockStyle.Top };
    private readonly StratumButton fixButton = new() { Text = "Fix selected", AutoSize = true, Enabled = false };
    private readonly StratumButton rerunButton = new() { Text = "Re-run failed", AutoSize = true, Enabled = false };
    private readonly StratumButton openButton = new() { Text = "Open selected", AutoSize = true, Enabled = false };
    private readonly BriteVanView detail = new() { Dock = DockStyle.Fill, EmptyText = "Select a check or a thread to read what it says." };
    private readonly Dictionary<long, string> logs = [];
    private readonly List<object> items = [];
    private SessionPage? open;
    private string? folder;
    private PrState? pr;
    private string why = "";
    private string? note;
    private int sequence;
    private int detailSequence;
    private bool loading;
    private int reads, logReads;

    /// <summary>Reads the pull request of the folder given; swapped out by the probes</summary>
    public Func<string, Task<(PrState? Pr, string Why)>> Read = folder => CiWatch.ReadAsync(folder);

    /// <summary>Reads the log of a workflow run; swapped out by the probes</summary>
    public Func<string, Task<string>> LogOf = _ => Task.FromResult("");

    /// <summary>The watch list behind the panel; swapped out by the probes so a test can watch for real without its file</summary>
    public Func<string, CiWatchEntry?> EntryFor = _ => null;

    /// <summary>Watches or stops watching the folder in the list, against the page that keeps it alive</summary>
    public Action<string, SessionPage?, bool> SetWatch = delegate { };

    /// <summary>Switches cleaning up after the folder on and off in the list</summary>
    public Action<string, bool> SetAutoFix = delegate { };

    /// <summary>Has Claude fix what the selected item of the open pull request says, and says what came of it</summary>
    public Func<string, SessionPage?, string, Task<string>> Fix = (_, _, _) => Task.FromResult("");

    /// <summary>An empty panel; it reads nothing until something follows a folder</summary>
    public CiPanel()
    {
        var toolBar = new FlowLayoutPanel
        {
            Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(4, 2, 4, 2), WrapContents = true,
        };
        toolBar.Controls.AddRange([watchButton, autoFixButton, pullRequestButton, refreshButton]);
        var actionBar = new FlowLayoutPanel
        {
            Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(4, 2, 4, 2), WrapContents = true,
        };
        actionBar.Controls.AddRange([fixButton, rerunButton, openButton]);
        // LogicalToDeviceUnits, not the raw pixels: the heights are logical and the screen may be scaled.
        title.Height = LogicalToDeviceUnits(56);
        listBox.Height = LogicalToDeviceUnits(150);
        // Added in reverse, so the strips end up above the detail
        Controls.Add(detail);
        Controls.Add(actionBar);
        Controls.Add(listBox);
        Controls.Add(toolBar);
        Controls.Add(title);
        var tips = new ToolTip();
        tips.SetToolTip(watchButton, "Keep asking GitHub about this folder's pull request, in the background");
        tips.SetToolTip(autoFixButton, "Let Lorledor have Claude clean up after a failing check unless you said otherwise");
        tips.SetToolTip(fixButton, "Tell Claude in this folder's session the selected item needs attention, and wait for what it does");
        tips.SetToolTip(rerunButton, "Run the selected check's failing jobs again on the same commit");
        watchButton.CheckedChanged += watchButton_CheckedChanged;
        autoFixButton.CheckedChanged += autoFixButton_CheckedChanged;
        pullRequestButton.Click += pullRequestButton_Click;
        refreshButton.Click += refreshButton_Click;
        listBox.SelectedIndexChanged += listBox_SelectedIndexChanged;
        listBox.DoubleClick += listBox_DoubleClick;
        openButton.Click += openButton_Click;
        fixButton.Click += fixButton_Click;
        rerunButton.Click += rerunButton_Click;
        StratumTheme.Changed += StratumTheme_Changed;
        // Run once by hand so the current theme applies before any change is announced.
        StratumTheme_Changed(null, EventArgs.Empty);
        // With no folder yet, the title reads "Pull request: no project open."
        ShowTitle();
    }

    /// <summary>What is selected: a check or a thread</summary>
    private object? Selected => listBox.SelectedIndex < 0 || listBox.SelectedIndex >= items.Count ? null : items[listBox.SelectedIndex];

    /// <summary>Points the panel at the pull request folder of the page given</summary>
    /// <returns>Whether there is a new folder to read</returns>
    /// The page rather than the folder, so watching a pull request knows which Claude session keeps it safe.
    public bool Follow(SessionPage? page)
    {
        var f = page?.PageFolder;
        open = page;
        // Paths are compared without case. Even for the same folder the page is still swapped
        // above, so watching and fixing go to the newest page, but nothing is read again.
        if (string.Equals(f, folder, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        folder = f;
        // Everything known about the old folder is dropped before the first redraw, so its pull
        // request never shows under the new folder's name.
        pr = null;
        why = "";
        note = null;
        ShowPullRequest();
        _ = RefreshAsync();
        return true;
    }

    /// <summary>Reads the pull request of the open folder again, in the background</summary>
    public async Task RefreshAsync()
    {
        // The folder is copied before the await, so the read and the later comparison use the same
        // value even if Follow changes it.
        var f = folder;
        if (f is null || !Directory.Exists(f))
        {
            // A read still under way is for a folder the panel has left, so it may not write back.
            this.sequence++;
            pr = null;
            why = "";
            ShowPullRequest();
            return;
        }

        // Every read takes a new number, and only the newest may write back. A refresh started for
        // a folder the panel has since left, or overtaken by a later refresh, ends here without
        // touching the panel. The panel may also have been disposed while the read was under way.
        var sequence = ++this.sequence;
        reads++;
        var (p, reason) = await Read(f);
        reads--;
        if (sequence != this.sequence || IsDisposed)
        {
            return;
        }

        pr = p;
        why = reason;
        ShowPullRequest();
    }

    /// <summary>Applies a pull request read another way, notices and all</summary>
    /// <remarks>
    /// Lets a caller that read the pull request itself show it here. A stale folder is left alone.
    /// </remarks>
    public void Show(string folder, PrState? pr, string why)
    {
        if (!string.Equals(folder, this.folder, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        this.pr = pr;
        this.why = why;
        ShowPullRequest();
    }

    /// <summary>Writes what the panel is about, and what watching it would do</summary>
    private void ShowTitle()
    {
        // Only one notice follows the summary: a pending fix first, then the last note, then the
        // watch state. Without a pull request, the reason the read gave is shown, or "no answer."
        // if it gave none.
        var watched = folder is null ? null : EntryFor(folder);
        title.Text = folder is null ? "Pull request: no project open."
            : pr is not null ? "Pull request: " + pr.Summary
                + (watched?.Pending is not null ? " Asked for a fix: waiting on Claude's answer."
                    : note is not null ? " " + note
                    : watched is null ? "" : " Watching:" + (watched.AutoFix ? " Lorledor fixing." : "") + $" last asked {watched.LastLook:HH:mm}.")
            : "Pull request: " + Transcripts.FriendlyFolder(folder) + " " + (why.Length > 0 ? why : "no answer.");
    }

    /// <summary>Lays out the list and the detail for the pull request the panel has</summary>
    private void ShowPullRequest()
    {
        // Remembers what is selected by kind and identity, not by position, so a poll that brings
        // a new check does not look like a new selection to the detail.
        var keepKey = Key(Selected);
        // Setting the watch buttons below raises their CheckedChanged handlers. While this is set,
        // those handlers do not write the displayed state back to the watch list.
        loading = true;
        try
        {
            var watched = folder is null ? null : EntryFor(folder);
            // Enabled while already watched even if this read found no pull request, so watching
            // can still be switched off.
            watchButton.Enabled = folder is not null && (pr is not null || watched is not null);
            watchButton.Checked = watched is not null;
            autoFixButton.Checked = watched?.AutoFix ?? false;
            pullRequestButton.Enabled = pr is not null;
            items.Clear();
            listBox.Items.Clear();
            if (pr is not null)
            {
                // A failing check, when there is one, is what led anyone to this pane and wrote the
                // notice line, so it is on top. Then whatever is still running, then the rest.
                var rank = pr.Checks.OrderBy(c => c.Failing ? 0 : c.Running ? 1 : 2).ThenBy(c => c.Name);
                if (pr.Conflicting)
                {
                    // Above everything: until it has a base the pull request cannot merge at all.
                    items.Add(conflict);
                    listBox.Items.Add("! Conflicts with " + pr.Base);
                }

                foreach (var check in rank)
                {
                    items.Add(check);
                    listBox.Items.Add((check.Failing ? "x" : check.Running ? "~" : "ok") + " " + check.Name + (check.Failing ? " (failing)" : check.Running ? " (running)" : ""));
                }

                foreach (var thread in pr.Threads)
                {
                    items.Add(thread);
                    listBox.Items.Add("  " + thread.Path + (thread.Line > 0 ? ":" + thread.Line : "") + " - " + thread.Author + " - " + thread.At.ToString("d MMM HH:mm") + " - " + Transcripts.Shorten(thread.Body, 70));
                }
            }
        }
        finally
        {
            loading = false;
        }

        // The key is taken before the list is cleared, so a poll that reorders or adds checks
        // leaves the same item selected. If that item is gone, the first item is selected; on an
        // empty list nothing is.
        var keep = keepKey is null ? -1 : items.FindIndex(x => Key(x) == keepKey);
        listBox.SelectedIndex = keep >= 0 ? keep : items.Count > 0 ? 0 : -1;
        // With no items there may be no selection change to run DetailAsync, so the detail and the
        // buttons are cleared here instead.
        if (items.Count == 0)
        {
            detail.Text = "";
            UpdateButtons();
        }

        ShowTitle();
    }

    /// <summary>A stable name for an item, so one poll with new checks in it keeps the selection where it was</summary>
    private static string? Key(object? item) => item switch
    {
        PrCheck c => "check/" + c.Name,
        PrThread t => "thread/" + t.Id,
        string s => s,
        _ => null,
    };

    /// <summary>Buttons that only make sense for the item that is selected</summary>
    private void UpdateButtons()
    {
        var selected = Selected;
        // Auto-fix can only be switched while the folder is watched.
        autoFixButton.Enabled = watchButton.Checked;
        fixButton.Enabled = pr is not null && (selected is PrThread || selected is string s && s == conflict || selected is PrCheck c && c.Failing);
        // Re-running needs a run id, so a failing check with RunId 0 can only be opened or fixed.
        rerunButton.Enabled = selected is PrCheck r && r.Failing && r.RunId > 0;
        openButton.Enabled = selected is PrCheck k && k.Link is { Length: > 0 } || selected is PrThread;
    }

    /// <summary>Reads a run's log the first time a failing check is selected</summary>
    private async Task DetailAsync()
    {
        UpdateButtons();
        // Same guard for the detail. If the selection moves while a log is read, the log is still
        // cached, but it is not shown over the newer selection's text.
        var sequence = ++detailSequence;
        switch (Selected)
        {
            case PrCheck check when check.Failing:
                detail.Text = check.RunId > 0 ? "Reading the log of that run." : check.Name + " failed. " + check.Link + ".";
                if (check.RunId > 0)
                {
                    // Logs are cached by run id for the panel's life, empty ones included.
                    // RerunAsync drops the entry so the next look reads the new run.
                    if (!logs.TryGetValue(check.RunId, out var log))
                    {
                        // The log is asked for by folder and run id joined with "|", for example
                        // "C:/src/app|123".
                        logReads++;
                        log = await LogOf(folder + "|" + check.RunId);
                        logReads--;
                        logs[check.RunId] = log;
                    }

                    if (sequence == detailSequence && !IsDisposed)
                    {
                        detail.Text = log.Length > 0 ? log : "The run has no log any more.";
                    }
                }

                break;
            case PrCheck check:
                detail.Text = check.Name + " " + (check.Running ? "is still running" : "passed") + ". " + check.Link;
                break;
            case PrThread thread:
                detail.Text = thread.Author + " on " + thread.Path + (thread.Line > 0 ? ":" + thread.Line : "") + " - " + thread.At.ToString("d MMM HH:mm") + "\n\n" + thread.Body;
                break;
            case string s when s == conflict:
                // No log and no review thread: the base moved while this work was under way.
                detail.Text = "#" + pr?.Number + " only conflicts with " + pr?.Base + ": this pull request is still based on the commit that used to be its "
                    + "tip, so the check against that tip is the one vouching for it.\n\n"
                    + "Catch up with " + pr?.Base + "; a push starts a fresh check against the result, and until that "
                    + "check passes the pull request cannot merge at all, whatever else is green.";
                break;
            default:
                detail.Text = "";
                break;
        }
    }

    /// <summary>Hands what is selected to Claude and reads what came of it</summary>
    /// <remarks>
    /// Claude does what a person is given and then says what they need to know; it can have this
    /// folder's session in front of it already or be made to look like one.
    /// </remarks>
    internal async Task<string?> PromptForSelectedAsync()
    {
        // Null when there is no pull request or the selection has nothing to fix; FixAsync then
        // sends nothing.
        if (pr is null)
        {
            return null;
        }

        switch (Selected)
        {
            case PrCheck check when check.Failing:
                // When RunId is 0 no log is read, and the prompt is built with an empty log.
                if (!logs.TryGetValue(check.RunId, out var log) && check.RunId > 0)
                {
                    log = await LogOf(folder + "|" + check.RunId);
                    logs[check.RunId] = log;
                }

                return CiWatch.FixFailing(pr, check, log ?? "");
            case PrThread thread:
                return CiWatch.FixComment(pr, thread);
            case string s when s == conflict:
                return CiWatch.FixConflict(pr);
            default:
                return null;
        }
    }

    private async Task FixAsync()
    {
        if (folder is null)
        {
            return;
        }

        var prompt = await PromptForSelectedAsync();
        if (prompt is not null)
        {
            // Whatever Fix answers becomes the title's notice, unless the watch list says a fix is
            // still pending, or the panel has moved to another folder meanwhile.
            var f = folder;
            var answer = await Fix(f!, open, prompt);
            if (f == folder)
            {
                note = answer;
                ShowTitle();
            }
        }
    }

    /// <summary>Opens the selected check's log, or the thread on the pull request</summary>
    private void OpenSelected()
    {
        switch (Selected)
        {
            case PrCheck { Link.Length: > 0 } check:
                OpenUrl(check.Link);
                break;
            case PrThread thread when pr is not null:
                // A thread's id is its comment's own address, which jumps to the thread.
                OpenUrl(thread.Id);
                break;
        }
    }

    /// <summary>Opens an address in the browser, saying in the title when there is none to open it</summary>
    private void OpenUrl(string url)
    {
        try
        {
            // UseShellExecute has to be true for a URL to open in the default browser;
            // Process.Start does not do so by default.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            note = "Could not open " + url + " - " + ex.Message;
            ShowTitle();
        }
    }

    /// <summary>Asks GitHub to run the selected check's failed jobs again</summary>
    private async Task RerunAsync()
    {
        if (Selected is PrCheck { RunId: > 0 } check && folder is { } f)
        {
            var refused = await CiWatch.RerunFailedAsync(f, check.RunId);
            // A null answer from RerunFailedAsync means the rerun was accepted; otherwise the
            // answer is the reason it was refused. It is no notice for a folder taken up meanwhile.
            if (f == folder) note = refused is null ? check.Name + " was asked to run again; the list catches up once it has." : "Not re-run: " + refused;
            // The cached log belongs to the failed attempt, so it is dropped before the refresh.
            logs.Remove(check.RunId);
            await RefreshAsync();
        }
    }

    /// <summary>The pull request the panel shows, for the probes</summary>
    internal PrState? Pr => pr;

    /// <summary>Whether a read of the pull request is under way, for the probes that wait for the panel to settle</summary>
    internal bool Reading => reads > 0;

    /// <summary>Whether a run's log is being read, for the probes that wait for the panel to settle</summary>
    internal bool ReadingLog => logReads > 0;

    /// <summary>What the panel says at the top, for the probes that only count one control in the panel</summary>
    internal string TitleText => title.Text;

    /// <summary>What the list box shows, for the probes that only count one control in the panel</summary>
    internal string ListText => string.Join(" ", listBox.Items.Cast<object>());

    /// <summary>What the detail box shows, for the probes that only count one control in the panel</summary>
    internal string DetailText => detail.Text;

    /// <summary>Turns watching the open folder on or off, for the probes that never click anything</summary>
    internal bool WatchChecked
    {
        get => watchButton.Checked;
        set => watchButton.Checked = value;
    }

    /// <summary>Turns cleaning up after the open folder on or off, for the probes that never click anything</summary>
    internal bool AutoFixChecked
    {
        get => autoFixButton.Checked;
        set => autoFixButton.Checked = value;
    }

    /// <summary>Whether the fix button is enabled, for the probes that never touch the panel</summary>
    internal bool FixEnabled => fixButton.Enabled;

    internal bool RerunEnabled => rerunButton.Enabled;

    /// <summary>Selects an item of the list, for the probes that never touch the panel</summary>
    internal void Select(int i) => listBox.SelectedIndex = i;

    /// <summary>Presses the fix button, for the probes that never touch the panel</summary>
    internal Task PressFix() => FixAsync();

    /// <summary>What Lorledor said to Claude this session, for the probes that never touch the panel</summary>
    internal string? NoteText => note;

    /// <summary>Applies the theme to the panel, and to anything already painted</summary>
    private void StratumTheme_Changed(object? sender, EventArgs e)
    {
        // A theme change can still arrive for a panel that has been disposed.
        if (IsDisposed)
        {
            return;
        }

        BackColor = StratumTheme.WindowBack;
        title.ForeColor = StratumTheme.Text;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // StratumTheme.Changed is static and would otherwise keep a reference to this panel
            // after it is disposed.
            StratumTheme.Changed -= StratumTheme_Changed;
        }

        base.Dispose(disposing);
    }

    private void watchButton_CheckedChanged(object? sender, EventArgs e)
    {
        if (!loading && folder is not null)
        {
            // The page goes along with the folder so the watch list knows which session the watch
            // belongs to. UpdateButtons runs afterwards because auto-fix is only enabled while watching.
            SetWatch(folder, open, watchButton.Checked);
            UpdateButtons();
        }
    }

    private void autoFixButton_CheckedChanged(object? sender, EventArgs e)
    {
        if (!loading && folder is not null)
        {
            SetAutoFix(folder, autoFixButton.Checked);
        }
    }

    private void pullRequestButton_Click(object? sender, EventArgs e)
    {
        if (pr is not null)
        {
            OpenUrl(pr.Url);
        }
    }

    private async void refreshButton_Click(object? sender, EventArgs e) => await RefreshAsync();

    private async void listBox_SelectedIndexChanged(object? sender, EventArgs e) => await DetailAsync();

    private void listBox_DoubleClick(object? sender, EventArgs e) => OpenSelected();

    private void openButton_Click(object? sender, EventArgs e) => OpenSelected();

    private async void fixButton_Click(object? sender, EventArgs e) => await FixAsync();

    private async void rerunButton_Click(object? sender, EventArgs e) => await RerunAsync();
}
