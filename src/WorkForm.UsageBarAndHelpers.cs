/*
 * Backs the work form with a status-bar quota gauge (UsageBar) and a set of small helpers: session
 * lookups by id, check logging, tray and close handlers, git process runners, deadline-bounded
 * polling waits, menu and tree lookups, JSON helpers and choice-box filling. UsageBar keeps a
 * value and an optional text and pushes both into its panel on every change, so the panel always
 * shows the last pair set. The polling helpers share one shape, retrying a predicate until it
 * holds or a timeout passes, and differ in poll interval, default timeout and how they treat the
 * deadline. CurrentShare yields values on UsageBar's scale, where a negative share means the quota
 * is off.
 */
using System.Diagnostics;
using System.Text.Json;
using Lorledor.UI;
using Win = System.Windows.Forms;

namespace Lorledor.Work;

public sealed partial class WorkForm : StratumRibbonForm, IWorkHost
{
    /// <summary>
    /// Wraps one status panel as a labelled progress gauge whose progress and text are both derived
    /// from Value and ValueText.
    /// </summary>
    internal sealed class UsageBar
    {
        /// <summary>The panel it is added with.</summary>
        internal readonly StratumStatusPanel Panel;

        // off → -1
        private double value = -1;
        /// <summary>
        /// Empty text makes Figure fall back to the value as a percentage.
        /// </summary>
        private string text = "";

        /// <summary>
        /// Adds the panel with empty text and zero progress; the warn threshold is set on the same
        /// 0..100 scale that Apply writes into Progress.
        /// </summary>
        public UsageBar(StratumStatusBar bar, string name)
        {
            Panel = bar.AddPanel("", false);
            Panel.Label = name;
            Panel.LabelBeforeProgress = true;
            Panel.Progress = 0;
            Panel.ProgressWidth = 70;
            Panel.ProgressWarnAt = 80;
        }

        /// <summary>0..1; below 0 means this quota is off.</summary>
        public double Value
        {
            get => value;
            set
            {
                // No range check here: negative values mean off, and values above 1 are clamped
                // only when shown.
                this.value = value;
                Apply();
            }
        }

        public string ValueText
        {
            get => text;
            set
            {
                // Null is stored as empty, so Figure falls back to the percentage.
                text = value ?? "";
                Apply();
            }
        }

        public string ToolTip
        {
            get => Panel.ToolTip;
            set => Panel.ToolTip = value;
        }

        /// <summary>The number the bar gives: the value text when set, else the value as a
        /// percentage; blank when the quota is off.</summary>
        public string Figure => value >= 0
            ? string.IsNullOrEmpty(text) ? $"{value:0%}" : text
            : "";

        private void Apply()
        {
            // Example: 0.456 becomes progress 46 and, with no text, the figure "46%"; 1.3 shows
            // 100; -1 shows 0 with blank text.
            Panel.Progress = value < 0 ? 0 : (int)Math.Round(Math.Clamp(value, 0, 1) * 100);
            Panel.Text = Figure;
        }
    }

    private bool HasThread(SessionInfo session) => workIndex.ThreadOf(session.Id) != null;
    private string CwdOf(string id) => sessionsByKey[id].Cwd;

    private SessionInfo NamedIfSet(SessionInfo session)
    {
        // An empty stored name keeps the original title; otherwise a copy with Title replaced is
        // returned.
        return workIndex.Names.TryGetValue(session.Id, out var name) && name.Length > 0
            ? session with { Title = name }
            : session;
    }

    private SessionInfo KnownSession(string id) => sessionsByKey[id];

    /// <summary>
    /// The run is passed by ref so the appended log line and the failure count reach the caller.
    /// </summary>
    private static void RecordCheck(bool ok, string what, ref CheckRun run)
    {
        run.log.AppendLine((ok ? "ok: " : "FAILED: ") + what);
        if (!ok) run.failed++;
    }

/// <summary>
/// Clicking the balloon and clicking the tray icon both lead to the same noted page.
/// </summary>
private void TrayBalloonClicked(object sender, EventArgs e) => OpenNotedPage();

private void TrayIconClicked(object sender, EventArgs e) => OpenNotedPage();

    private void ReleaseOnClosed(object sender, FormClosedEventArgs e)
    {
        // Nulling the field after disposing means a second close does not dispose the same object
        // again.
        releaseOnClose?.Dispose();
        releaseOnClose = null;
    }

    private async void StartNewSession()
    {
        // The selection is cleared first, so the tree shows no session while the main page is
        // shown for no session.
        tree.SelectedNode = null;
        await mainPage.ShowAsync(null);
        ShowMainPage();
        // The prompt is focused only after ShowAsync has finished and ShowMainPage has run.
        mainPage.FocusPrompt();
    }

    /// <summary>
    /// Polls every 10 ms for up to 15 s by default; the predicate is always checked at least once
    /// before false is returned.
    /// </summary>
    internal static async System.Threading.Tasks.Task<bool> WaitUntil(System.Func<bool> done, int ms = 15000)
    {
        var deadline = Environment.TickCount64 + ms;
        while (true)
        {
            if (done()) return true;
            if (Environment.TickCount64 > deadline) return false;
            await System.Threading.Tasks.Task.Delay(10);
        }
    }
    /// <summary>
    /// Each argument goes through ArgumentList, so it reaches git as one argument without manual
    /// quoting; the wait for exit has no time limit.
    /// </summary>
    internal static string Run(string dir, params string[] args)
    {
        var start = new ProcessStartInfo(Release.Git) { WorkingDirectory = dir, UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var i in args) start.ArgumentList.Add(i);

        using var p = System.Diagnostics.Process.Start(start)!;
        // Standard error is drained alongside and discarded, so a full pipe can't stall git, and the
        // exit code is never looked at. Only trimmed standard output comes back.
        _ = p.StandardError.ReadToEndAsync();
        var result = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return result.Trim();
    }

    /// <summary>
    /// Same loop as WaitUntil, with a 25 ms poll and a 30 s default.
    /// </summary>
    internal static async System.Threading.Tasks.Task<bool> Wait(System.Func<bool> done, int ms = 30000)
    {
        var deadline = Environment.TickCount64 + ms;
        while (true)
        {
            if (done()) return true;
            if (Environment.TickCount64 > deadline) return false;
            await System.Threading.Tasks.Task.Delay(25);
        }
    }

    /// <summary>
    /// Compares text exactly and returns null when no menu item matches.
    /// </summary>
    internal static Win.ToolStripMenuItem FindMenuItem(Win.ToolStripItemCollection items, string text)
        => items.OfType<Win.ToolStripMenuItem>().FirstOrDefault(i => i.Text == text);

    internal static Win.ToolStripMenuItem FindSubItem(Win.ToolStripMenuItem m, string text)
        => m == null ? null : FindMenuItem(m.DropDownItems, text);

    /// <summary>
    /// Any exception from Remote.Norm returns the input unchanged.
    /// </summary>
    internal static string NormOrAsIs(string p)
    {
        try { return Remote.Norm(p); } catch (Exception) { return p; }
    }

    internal static async System.Threading.Tasks.Task<bool> WaitForAsync(System.Func<bool> done, int ms = 30000)
    {
        var deadline = Environment.TickCount64 + ms;
        while (true)
        {
            if (done()) return true;
            if (Environment.TickCount64 > deadline) return false;
            await System.Threading.Tasks.Task.Delay(10);
        }
    }

    /// <summary>
    /// Every call uses the id "s"; minutes shifts the first timestamp relative to now.
    /// </summary>
    internal static SessionInfo TestSession(string cwd, int minutes = 0, string entry = "cli")
        => new("s", "", cwd, "", "", "", DateTime.Now.AddMinutes(minutes), DateTime.Now, 0, entry);
    /// <summary>
    /// Any exception from the awaited task is swallowed, so callers can await it without a try
    /// block.
    /// </summary>
    internal static async System.Threading.Tasks.Task Guarded(System.Threading.Tasks.Task t)
    {
        try { await t; } catch (Exception) { }
    }
    /// <summary>
    /// Arrow markers are removed before the prefix test, e.g. "→ A — foo" with mark "A" matches; a
    /// null node gives false.
    /// </summary>
    internal static bool NodeHas(System.Windows.Forms.TreeNode n, string mark)
        => n?.Text.Replace("→ ", "").StartsWith(mark + " — ") ?? false;
    /// <summary>
    /// Despite its name, this only polls the predicate; it does no marshalling onto the UI thread.
    /// </summary>
    internal static async System.Threading.Tasks.Task<bool> RunOnUiAsync(System.Func<bool> done, int ms = 30000)
    {
        var deadline = Environment.TickCount64 + ms;
        while (true)
        {
            if (done()) return true;
            if (Environment.TickCount64 > deadline) return false;
            await System.Threading.Tasks.Task.Delay(25);
        }
    }
    internal static async System.Threading.Tasks.Task SettleAsync(System.Threading.Tasks.Task t)
    {
        try { await t; } catch (Exception) { }
    }

    /// <summary>
    /// ReadToEnd already blocks until git closes stdout; the 30 s cap covers only the wait after
    /// that, and its result is not checked.
    /// </summary>
    internal static string RunGitTimed(string dir, params string[] args)
    {
        var start = new ProcessStartInfo(Release.Git) { WorkingDirectory = dir, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true };
        foreach (var i in args) start.ArgumentList.Add(i);

        using var p = System.Diagnostics.Process.Start(start)!;
        // Standard error is drained alongside, so a full pipe can't stall git before stdout ends.
        _ = p.StandardError.ReadToEndAsync();
        var result = p.StandardOutput.ReadToEnd();
        p.WaitForExit(30000);
        return result.Trim();
    }

    internal static async System.Threading.Tasks.Task<bool> PollAsync(System.Func<bool> done, int ms = 30000)
    {
        var deadline = Environment.TickCount64 + ms;
        while (true)
        {
            if (done()) return true;
            if (Environment.TickCount64 > deadline) return false;
            await System.Threading.Tasks.Task.Delay(25);
        }
    }
    /// <summary>
    /// Unlike the other pollers, one last check runs after the deadline, so a condition that turns
    /// true during the final delay still counts.
    /// </summary>
    internal static async System.Threading.Tasks.Task<bool> CheckUntilAsync(System.Func<bool> done, int ms = 30000)
    {
        var deadline = Environment.TickCount64 + ms;
        while (Environment.TickCount64 < deadline)
        {
            if (done()) return true;
            await System.Threading.Tasks.Task.Delay(25);
        }
        return done();
    }
    /// <summary>
    /// The two -c options apply to this one call only, ahead of the caller's arguments.
    /// </summary>
    internal static (int code, string output, string error) SafeGit(string where, params string[] args)
        => Worktrees.Git(where, ["-c", "safe.directory=*", "-c", "advice.addIgnoredFile=false", .. args]);

    /// <summary>
    /// Same 25 ms poll and 30 s default as PollAsync.
    /// </summary>
    internal static async System.Threading.Tasks.Task<bool> UntilAsync(System.Func<bool> done, int ms = 30000)
    {
        var deadline = Environment.TickCount64 + ms;
        while (true)
        {
            if (done()) return true;
            if (Environment.TickCount64 > deadline) return false;
            await System.Threading.Tasks.Task.Delay(25);
        }
    }

    internal static async System.Threading.Tasks.Task<bool> WaitFor(System.Func<bool> done, int ms = 30000)
    {
        var deadline = Environment.TickCount64 + ms;
        while (true)
        {
            if (done()) return true;
            if (Environment.TickCount64 > deadline) return false;
            await System.Threading.Tasks.Task.Delay(25);
        }
    }
    internal static async System.Threading.Tasks.Task<string> EvalScriptAsync(BrowserPage page, string script)
        => await page.RunScriptAsync(script);

    internal static string ToJson(object o) => System.Text.Json.JsonSerializer.Serialize(o);
    /// <summary>
    /// The root element is cloned so it stays usable after the document is disposed.
    /// </summary>
    internal static JsonElement ParseJson(string json)
    {
        using var doc = JsonDocument.Parse(json);
        return doc.RootElement.Clone();
    }

    internal static async System.Threading.Tasks.Task PauseAsync(int ms)
    {
        await System.Threading.Tasks.Task.Delay(ms);
    }

    internal static void ShowChoicesIn(StratumRibbonEditor box, (string label, string input)[] list, (string input, string label) inherited, string own, string what)
    {
        // With an inherited label this reads like "Inherit X (Y)", where Y is that label looked up
        // through Choices.LabelOf against the list.
        var inheritLabel = inherited.label.Length > 0
            ? "Inherit " + inherited.input + " (" + Choices.LabelOf(list, inherited.label) + ")"
            : "Inherit";

        // The inherit entry is always the first choice, ahead of the labels in list order.
        box.Choices = list.Select(x => x.label).Prepend(inheritLabel).ToArray();
        // An empty own value selects the inherit entry; otherwise the own value is mapped to its
        // display label.
        box.EditValue = own.Length > 0 ? Choices.LabelOf(list, own) : inheritLabel;
        box.ToolTip = what + ", or inherit";
    }

    // A share whose reset time has already passed counts as a fresh, empty window.
    internal static (double share, string text) CurrentShare(double share, DateTime resets)
    {
        // A negative share stays off, matching UsageBar's rule that below 0 means the quota is
        // off.
        if (share < 0) return (-1, "");
        // DateTime.MinValue stands for no known reset time and leaves the share as given; the text
        // is returned empty in every case.
        if (resets != DateTime.MinValue && resets <= DateTime.Now) return (0, "");
        return (share, "");
    }
}
