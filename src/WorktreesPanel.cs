using System.Diagnostics;
using Lorledor.UI;

namespace Lorledor.Work;

/// <summary>
/// The <c>Worktrees</c> view on the Explorer bar. One git
/// query returns the working tree and every worktree of the repo it sits in; this lists that set,
/// names the folder each session is working in and can open it, and carries the everyday
/// maintenance of this build farm ("full project → work on → merge back").
/// </summary>
sealed class WorktreesPanel : UserControl
{
    readonly StratumLabel title, detail;
    readonly StratumList list;
    readonly StratumButton openSession, terminal, source, merge, remove, unlock, exclude;
    List<WorktreeState> states = [];
    string? folder;
    string baseBranch = "";
    bool offerExclude;
    string? note;
    /// <summary>
    /// The main checkout the last refresh found. It stands in when the followed folder is gone
    /// from disk, so the panel does not forget which repository it was looking at.
    /// </summary>
    string? lastMain;
    /// <summary>Superseded refreshes are dropped, not painted.</summary>
    int generation;

    /// <summary>The sessions a folder holds — the main window's index.</summary>
    public Func<string, IReadOnlyList<SessionInfo>> SessionsIn = _ => Array.Empty<SessionInfo>();
    /// <summary>Jump to a session that lives in this folder.</summary>
    public Action<SessionInfo> OpenSession = _ => { };
    /// <summary>Run <c>cd &lt;folder&gt;</c> in a fresh terminal — Explorer's Open-Terminal-Here.</summary>
    public Action<string> OpenTerminalAt = _ => { };
    /// <summary>Whether a session is load-bearing right now (the main window's <c>Busy</c>).</summary>
    public Func<string, bool> Busy = _ => false;
    /// <summary>Raised after a merge or a removal that may have changed the set (keeps the tab label honest).</summary>
    public event Action? Changed;
    public WorktreesPanel()
    {
        title = new StratumLabel { Dock = DockStyle.Top, AutoSize = false, Height = LogicalToDeviceUnits(40), Padding = new Padding(6, 4, 6, 2) };
        list = new StratumList { Dock = DockStyle.Top, Height = LogicalToDeviceUnits(170) };
        openSession = new StratumButton { Text = "Open session", AutoSize = true, Enabled = false };
        terminal = new StratumButton { Text = "Terminal", AutoSize = true, Enabled = false };
        source = new StratumButton { Text = "Source Control", AutoSize = true, Enabled = false };
        merge = new StratumButton { Text = "Merge into main", AutoSize = true, Enabled = false };
        remove = new StratumButton { Text = "Remove (no force)", AutoSize = true, Enabled = false };
        unlock = new StratumButton { Text = "Unlock", AutoSize = true, Enabled = false };
        exclude = new StratumButton { Text = "Exclude from status bar…", AutoSize = true, Visible = false };
        var refresh = new StratumButton { Text = "Refresh", AutoSize = true };
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(4, 2, 4, 2), WrapContents = true };
        buttons.Controls.AddRange([openSession, terminal, source, merge, remove, unlock, refresh]);
        var housekeep = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(4, 0, 4, 2), WrapContents = true };
        housekeep.Controls.Add(exclude);
        detail = new StratumLabel { Dock = DockStyle.Fill, AutoSize = false, Padding = new Padding(8, 6, 8, 6), TextAlign = ContentAlignment.TopLeft };
        // Docked controls are laid out in reverse order of adding. Adding the Fill label first
        // leaves it the space below the title, the list and both button rows.
        Controls.Add(detail);
        Controls.Add(housekeep);
        Controls.Add(buttons);
        Controls.Add(list);
        Controls.Add(title);
        var tips = new ToolTip();
        tips.SetToolTip(openSession, "Open a session that is working in this folder (§9)");
        tips.SetToolTip(terminal, "Open a terminal in this folder");
        tips.SetToolTip(merge, "Merge this branch into main, in place in main's own checkout (WORKTREES.md §2); the folder keeps its branch and can merge again next time");
        tips.SetToolTip(remove, "Remove the worktree when the branch is merged — committed work only, never --force");
        tips.SetToolTip(unlock, "Lift the claim stamped in the worktree's own metadata (reason: ours)");
        tips.SetToolTip(exclude, "Teach Stratum's status bar to leave this folder's branch count alone");
        list.SelectedIndexChanged += (_, _) => UpdateActions();
        list.DoubleClick += (_, _) => Open();
        openSession.Click += (_, _) => Open();
        // The folder is checked again at click time, because the list may describe a tree that has
        // since vanished.
        terminal.Click += (_, _) => { if (Selected is { } s && Directory.Exists(s.Tree.Path)) OpenTerminalAt(s.Tree.Path); };
        source.Click += (_, _) =>
        {
            if (Selected is { } s && Directory.Exists(s.Tree.Path))
                Process.Start("code", [s.Tree.Path])?.Dispose(); // one argument, whatever spaces the path holds
        };
        merge.Click += async (_, _) => await MergeAsync();
        remove.Click += async (_, _) => await RemoveAsync();
        unlock.Click += async (_, _) =>
        {
            if (Selected is not { } s)
                return;
            string? error = Worktrees.Unlock(s.Tree);
            note = error is null ? $"Unlocked {s.Tree.Name}." : $"Unlock failed: {error}";
            await RefreshAsync();
        };
        exclude.Click += async (_, _) =>
        {
            // Exclude always acts on the main checkout, which is row 0, whatever row is
            // highlighted.
            var main = states.FirstOrDefault()?.Tree;
            if (main is null)
                return;
            string? error = Worktrees.Exclude(main);
            note = error is null ? "Excluded — the status bar counts only Main now." : $"Exclude failed: {error}";
            await RefreshAsync();
        };
        refresh.Click += async (_, _) => await RefreshAsync();
        // The theme event is static and outlives the panel. Dispose unsubscribes it, and the
        // IsDisposed guard covers a notification that arrives after disposal.
        StratumTheme.Changed += OnThemeChanged;
        OnThemeChanged(null, EventArgs.Empty);
        SetTitle();
    }

    void OnThemeChanged(object? sender, EventArgs e)
    {
        if (IsDisposed)
            return;
        BackColor = StratumTheme.WindowBack;
        title.ForeColor = detail.ForeColor = StratumTheme.Text;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
            StratumTheme.Changed -= OnThemeChanged;
        base.Dispose(disposing);
    }
    /// <summary>The highlighted row's state, or null when no row is highlighted.</summary>
    WorktreeState? Selected => list.SelectedIndex >= 0 && list.SelectedIndex < states.Count ? states[list.SelectedIndex] : null;

    /// <summary>
    /// Follow the working folder. Repainting with nothing new would cost a <c>git</c> round trip
    /// and flicker the list every time focus moves.
    /// </summary>
    public bool Follow(string? folder)
    {
        // Folder paths compare without regard to case, and two nulls count as equal. A false
        // return means nothing changed and no git query ran.
        if (string.Equals(folder, this.folder, StringComparison.OrdinalIgnoreCase))
            return false;
        this.folder = folder;
        // A note from an action on the previous folder would otherwise replace the new folder's
        // worktree count in the title.
        note = null;
        // The refresh is not awaited. Its generation check takes care of overlapping calls.
        _ = RefreshAsync();
        return true;
    }
    /// <summary>Re-read the worktrees of the repository this panel is following.</summary>
    public async Task RefreshAsync()
    {
        // Each refresh takes a new generation number. A refresh whose result comes back after a
        // newer one has started is dropped, so a slow git query for an old folder never paints
        // over the current one.
        int mine = ++generation;
        string? follow = folder;
        // When the followed folder is gone from disk, the last known main checkout is read
        // instead, so the list still shows that repository.
        if (follow is not null && !Directory.Exists(follow) && lastMain is not null && Directory.Exists(lastMain))
            follow = lastMain;
        // No folder, or no readable fallback: the list is emptied and the title says so. This path
        // finishes synchronously, so it needs no generation check.
        if (follow is null || !Directory.Exists(follow))
        {
            states.Clear();
            FillList();
            return;
        }
        // The git queries run off the UI thread. The first entry is taken as the main checkout,
        // and its branch becomes the base every other worktree is compared against. An empty
        // result gives an empty base, and the merge caption then falls back to "main".
        var (shown, baseBranch, offerExclude) = await Task.Run(() =>
        {
            var tree = Worktrees.List(follow);
            string baseBranch = tree.FirstOrDefault()?.Branch ?? "";
            // The Exclude button only makes sense when there is at least one worktree besides main
            // and main's branch count still shows in the status bar.
            return (tree.Select(w => Worktrees.StateOf(w, baseBranch)).ToList(), baseBranch, tree.Count > 1 && tree[0] is { } m && Worktrees.ShowsInStatus(m));
        });
        if (mine != generation || IsDisposed)
            return; // another folder or a newer refresh has taken over this list
        // The highlighted path is read while the row index still describes the old states.
        var was = Selected?.Tree.Path;
        states = shown;
        this.baseBranch = baseBranch;
        this.offerExclude = offerExclude;
        // Only a non-empty result replaces the fallback, so visiting a folder that is not a
        // repository does not lose it.
        if (shown.FirstOrDefault()?.Tree.Path is { } own)
            lastMain = own;
        FillList(was);
    }
    /// <summary>The title: the project and its worktree count, or the last action's note.</summary>
    void SetTitle()
    {
        title.Text = folder is not { } f
            ? "No working folder."
            : states.Count > 0
                ? $"Project: {Path.GetFileName(states[0].Tree.Path)}\r\n{note ?? $"{states.Count - 1} worktree(s) besides main, base branch {baseBranch}"}"
            : $"Not a git repository: {Transcripts.FriendlyFolder(f)}.";
    }
    /// <summary>One row per worktree, keeping the highlighted one where it can.</summary>
    void FillList(string? keep = null)
    {
        // The caller reads the selected path before the items are cleared, because clearing resets
        // the selection.
        list.Items.Clear();
        foreach (var s in states)
        {
            var w = s.Tree;
            int opened = SessionsIn(w.Path).Count;
            string name = w.Main ? "Main" : w.Ours ? w.Name : Transcripts.FriendlyFolder(w.Path);
            list.Items.Add($"{(w.Main ? "*" : "·")} {name}   {w.Branch}" +
                           (s.Changed > 0 ? $"   {s.Changed} changed" : "") +
                           (w.Main ? "" : s.Ahead > 0 ? $"   {s.Ahead} ahead" : "   nothing ahead") +
                           (s.Behind > 0 ? $"   {s.Behind} behind" : "") +
                           (opened > 0 ? $"   {opened} session{(opened == 1 ? "" : "s")}" : "") +
                           (w.StaleLock ? "   stale lock" : w.Locked ? "   locked" : "") +
                           (w.Prunable || !Directory.Exists(w.Path) ? "   missing on disk" : ""));
        }
        int at = keep is null ? -1 : states.FindIndex(s => s.Tree.Path == keep);
        // Land on a worktree other than the main one — the thing one came here to read.
        list.SelectedIndex = at >= 0 ? at : states.Count > 1 ? 1 : states.Count - 1;
        exclude.Visible = offerExclude;
        SetTitle();
        UpdateActions();
    }
    /// <summary>What the selected worktree is, and what Merge would do, with its caveats.</summary>
    void UpdateDetail()
    {
        var s = Selected;
        if (s is null)
        {
            detail.Text = "";
            return;
        }
        var w = s.Tree;
        var open = SessionsIn(w.Path);
        // Commit ids are cut to 8 characters. A shorter head is shown whole, so the slice never
        // runs out of range.
        detail.Text = w.Path + "\r\nbranch " + w.Branch + " at " + (w.Head.Length >= 8 ? w.Head[..8] : w.Head) +
            (w.Main ? "\r\nThe project's main checkout — the fold target: merge lands here, in place."
                    : "\r\n" + (s.Ahead > 0 ? $"{s.Ahead} commit{(s.Ahead == 1 ? "" : "s")} ahead of {baseBranch}" : $"Nothing ahead of {baseBranch} to merge") +
                      (s.Behind > 0 ? $", {baseBranch} is {s.Behind} ahead" : "") + ".") +
            (s.Changed > 0 ? $"\r\n{s.Changed} uncommitted change{(s.Changed == 1 ? "" : "s")} in the tree." : "") +
            (w.StaleLock ? $"\r\nThe lock here names PID {w.LockPid}, which is no longer running (WORKTREES.md §1.5) — the claim is nobody's. Unlock releases it."
                : w.Locked ? "\r\nLocked: " + w.LockReason : "") +
            (open.Count > 0 ? "\r\nSession(s):" + string.Join("\r\n", open.Take(8).Select(x => $"  {x.LastWrite:t}  {Transcripts.Shorten(x.Title, 60)}")) : "\r\nNo session is here.");
    }
    void UpdateActions()
    {
        var s = Selected;
        bool live = s != null && Directory.Exists(s.Tree.Path);
        openSession.Enabled = s != null && SessionsIn(s.Tree.Path).Count > 0;
        terminal.Enabled = source.Enabled = live;
        // Merging needs a worktree other than main with at least one commit ahead of the base.
        merge.Enabled = s is { Tree.Main: false, Ahead: > 0 };
        // Removal is offered for any worktree except main when it is unlocked, its lock is stale,
        // or the lock names no positive PID. Unlock needs a lock that is stale or names PID 0.
        remove.Enabled = s is { Tree.Main: false } && (!s.Tree.Locked || s.Tree.StaleLock || s.Tree.LockPid <= 0);
        unlock.Enabled = s is { Tree.Locked: true } && (s.Tree.StaleLock || s.Tree.LockPid == 0);
        merge.Text = $"Merge into {(baseBranch.Length > 0 ? baseBranch : "main")}{(s?.Ahead > 0 ? $" ({s.Ahead})" : "")}…";
        UpdateDetail();
    }
    void Open()
    { if (Selected is { } s && SessionsIn(s.Tree.Path).FirstOrDefault() is { } x) OpenSession(x); }
    /// <summary>The in-place fold: one confirmation, then the merge runs in main's own
    /// checkout — the folder keeps its branch.</summary>
    async Task MergeAsync()
    {
        if (Selected is not { Tree.Main: false } s)
            return;
        // The fold target is main's own checkout in this repository — and explicitly named in the
        // confirmation, because the target is the one thing that must not be ambiguous.
        var target = states.FirstOrDefault()?.Tree;
        if (target is null)
            return;
        string dirty = s.Changed > 0 ? $"\r\n\r\nIt has {s.Changed} uncommitted change{(s.Changed == 1 ? "" : "s")}; they stay in the worktree, out of the merge, and cannot be lost." : "";
        if (StratumMessageBox.Show(this, $"Merge {s.Tree.Branch} ({s.Ahead} commit{(s.Ahead == 1 ? "" : "s")}) into {baseBranch} at {target.Path}?{dirty}",
            "Worktrees", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1) != DialogResult.Yes)
            return;
        await MergeNowAsync(s);
    }
    /// <summary>Merge without asking; null on success, else the reason it failed.</summary>
    internal async Task<string?> MergeNowAsync(WorktreeState s)
    {
        // The merge target is read again here, because this method can be called without the
        // confirmation step.
        var target = states.FirstOrDefault()?.Tree;
        if (target is null)
            return "No main checkout to merge into.";
        string? result = await Task.Run(() => Worktrees.Merge(target, s.Tree));
        note = result is null ? $"Merged {s.Tree.Branch} into {baseBranch}." : $"Merge failed: {result}";
        // The refresh is awaited before Changed is raised, so handlers that read States see the
        // set after the merge. Changed is raised even when the merge failed.
        await RefreshAsync();
        Changed?.Invoke();
        return result;
    }
    async Task RemoveAsync()
    {
        if (Selected is not { Tree.Main: false } s)
            return;
        // A live session blocks removal before any confirmation is shown. Only the title is
        // repainted, because nothing on disk has changed.
        if (Busy(s.Tree.Path))
        {
            note = "A session is live there — away first.";
            SetTitle();
            return;
        }
        string dirty = s.Changed > 0 ? $"\r\n\r\nIt has {s.Changed} uncommitted change{(s.Changed == 1 ? "" : "s")}; 'Remove' without --force refuses dirty trees." : "";
        string ahead = s.Ahead > 0
            ? $"\r\n\r\nBranch {s.Tree.Branch} is {s.Ahead} commit{(s.Ahead == 1 ? "" : "s")} ahead of {baseBranch} — not merged yet."
            : $"\r\n\r\nBranch {s.Tree.Branch} has nothing ahead of {baseBranch}; the branch stays.";
        int opened = SessionsIn(s.Tree.Path).Count;
        string sessions = opened > 0 ? $"\r\n\r\n{opened} session{(opened == 1 ? "" : "s")} still point at this folder and will lose it." : "";
        if (StratumMessageBox.Show(this, $"Remove worktree {s.Tree.Name}?\r\n{s.Tree.Path}{dirty}{ahead}{sessions}",
            "Worktrees", MessageBoxButtons.YesNo, s.Changed > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Question, MessageBoxDefaultButton.Button1) != DialogResult.Yes)
            return;
        await RemoveNowAsync(s);
    }
    /// <summary>Remove without asking; the outcome and its message.</summary>
    internal async Task<(bool, string)> RemoveNowAsync(WorktreeState s)
    {
        // Never forced, as the button says: git refuses a tree with uncommitted changes and says why.
        var (ok, message) = await Task.Run(() => Worktrees.Remove(s.Tree, baseBranch, false));
        note = ok ? message : $"Remove failed: {message}";
        await RefreshAsync();
        Changed?.Invoke();
        return (ok, message);
    }
    /// <summary>
    /// These internal members read the visible state and press buttons without going through the
    /// mouse.
    /// </summary>
    internal IReadOnlyList<WorktreeState> States => states;
    internal string TitleText => title.Text;
    internal string ListText => string.Join("\r\n", list.Items.Cast<object>());
    internal string DetailText => detail.Text;
    internal bool ExcludeShown => exclude.Visible;
    internal bool UnlockEnabled => unlock.Enabled;
    internal bool RemoveEnabled => remove.Enabled;
    internal bool MergeEnabled => merge.Enabled;
    internal string MergeCaption => merge.Text;
    internal void Select(int i) => list.SelectedIndex = i;
    internal void PressUnlock() => unlock.PerformClick();
    internal void PressExclude() => exclude.PerformClick();
    internal void PressOpen() => Open();
}
