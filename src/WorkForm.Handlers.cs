/*
 * Routes the Work window's ribbon, title-bar, dock, tree, timer and window events to the form's
 * other methods, and keeps the matching settings in step. Most clicks forward to a single
 * Show…/Open… method. Handlers that persist state change the control first and then write a
 * setting from it. Dock events funnel into PersistLayout, often posted with BeginInvoke so the
 * save runs after the dock has finished. Session pages live in sessionPages keyed by dock panel,
 * and mainPage stays there because its close is always cancelled; file, terminal and browser pages
 * have their own maps and are disposed when their panel closes. A FileSystemWatcher over the
 * transcripts folder and several timers drive reloads of the session list, and debounceTimer
 * collapses a burst of file writes into one LoadSessions call.
 */
using System.Diagnostics;

using Microsoft.Win32;
using Lorledor.UI;

#pragma warning disable WFO5001

namespace Lorledor.Work;

/// <summary>The Work window: one session sidebar, many session pages.</summary>
public sealed partial class WorkForm : StratumRibbonForm, IWorkHost
{
    #region Puck's commands

    /// <summary>
    /// Stops only the page in front (ActivePage), not every running page.
    /// </summary>
    void Stop(object sender, EventArgs e) => ActivePage.Stop();

    /// <summary>
    /// Passes no folder, unlike OpenTerminalAt, which hands OpenTerminal an explicit one.
    /// </summary>
    void ToolPanelClick(object sender, EventArgs e) => OpenTerminal(ActivePage, null);

    void MorePanelClick(object sender, EventArgs e) => OpenSelectedApp(null);

    #endregion

    #region Work menu

    void NewChatClick(object sender, EventArgs e) => StartNewSession();

    void WorktreeClicked(object sender, EventArgs e) => WorktreeClicked();

    #endregion

    #region View

    void ChromeClick(object sender, EventArgs e) => ChromeClicked();

    #endregion

    #region Ribbon buttons

    // Each does what its button's label and tooltip say, through the Show…/Open… methods beside it.
    void ResumeClick(object sender, EventArgs e) => OpenSelectedSessions();

    /// <summary>
    /// The bool passed to AddForkAsync is the only difference between Fork (true) and the
    /// side-panel button (false).
    /// </summary>
    async void ForkClick(object sender, EventArgs e) => await AddForkAsync(ActivePage, true);

    async void SidePanelClick(object sender, EventArgs e) => await AddForkAsync(ActivePage, false);

    async void GrowClick(object sender, EventArgs e) => await SearchSessionsAsync();

    /// <summary>Asks the active session to compact its context, as the CLI's own command does.</summary>
    async void CompactHostClick(object sender, EventArgs e)
    {
        // Replaces whatever was typed in the prompt box, then sends it as though the user had
        // entered the command.
        ActivePage.PromptBox.Text = "/compact";
        await ActivePage.SendNowAsync();
    }

    void AutoCompactClick(object sender, EventArgs e)
    {
        // The new state is the inverse of the current check; the stored value is State.Yes when on
        // and an empty value when off.
        ApplyAutoCompact(!autoCompactButton.Checked);
        WriteSetting(Store.AutoCompact, autoCompactButton.Checked ? State.Yes : "");
    }

    /// <summary>While checked, the CLI's runs (which take this process's environment) are started with their auto-compaction off.</summary>
    void ApplyAutoCompact(bool on)
    {
        // Setting the variable to null removes it from this process's environment. Child processes
        // started afterwards inherit the change, while runs already going keep the environment
        // they started with.
        autoCompactButton.Checked = on;
        Environment.SetEnvironmentVariable("DISABLE_AUTO_COMPACT", on ? "1" : null);
    }

    /// <summary>Restarts the transcript watcher and reads the sessions and the background sessions again.</summary>
    async void DeskAwakeClick(object sender, EventArgs e)
    {
        // The old watcher must be nulled, because StartWatchers returns early whenever one exists.
        watcher?.Dispose();
        watcher = null;
        StartWatchers();
        LoadSessions();
        await RefreshSessionsAsync();
    }

    void AltViewClick(object sender, EventArgs e)
    {
        // The flag, the button check and the saved setting change together, then the tree is
        // rebuilt without selecting any session.
        altView = !altView;
        altViewButton.Checked = altView;
        WriteSetting(Module.Text(1897), altView ? Module.Text(553) : Module.Text(74));
        RefreshTree(null, false);
    }

    void ChapterHeightClick(object sender, EventArgs e)
    {
        // A cancelled prompt or text that does not parse as an int leaves ChaptersWidth unchanged;
        // a parsed number is passed to the property as it is.
        if (Ask("Chapters width (120-600):", ChaptersWidth.ToString()) is { } v && int.TryParse(v, out var width))
            ChaptersWidth = width;
    }

    void TabNameClick(object sender, EventArgs e)
    {
        // Renames only when the active page has a session id and SessionById still finds that
        // session.
        if (ActivePage.SessionId is { } id && SessionById(id) is { } s) RenameSession(s);
    }

    void OpenFileClick(object sender, EventArgs e)
    {
        using var pick = new OpenFileDialog();
        // The using declaration disposes the dialog when the handler returns; the picked file is
        // opened against the active page, with the same 0 argument as OpenArtifactAsFile.
        if (pick.ShowDialog(this) == DialogResult.OK) OpenFile(pick.FileName, 0, ActivePage);
    }

    /// <summary>
    /// Does nothing when no panel is active.
    /// </summary>
    void CloseActiveClick(object sender, EventArgs e) => dock.ActivePanel?.Close();

    /// <summary>Closes the session tabs that are neither pinned, running nor the main page.</summary>
    void CleanUpClick(object sender, EventArgs e)
    {
        // ToList takes a snapshot, because closing a panel can remove it from sessionPages in
        // DockClosedPanel while the loop is still running. Running pages are skipped, so no close
        // prompt is ever raised here.
        foreach (var (panel, page) in sessionPages.ToList())
            if (page != mainPage && !page.Running && !PinnedInTree(page)) panel.Close();
    }

    /// <summary>Whether the user pinned the page's thread in the tree (a page of its own for a session is not pinned by that alone).</summary>
    bool PinnedInTree(SessionPage page) => page.SessionId is { } id && workIndex.ThreadOf(id) is { } t && workIndex.Owner(t) is { } owner
        && IsPinned("thread:" + owner.area.Name + "|" + t.Name);

    void ChangesClick(object sender, EventArgs e) => ShowChanges();

    void ConnectorsClick(object sender, EventArgs e) => ShowConnectors();

    void PluginsClick(object sender, EventArgs e) => ShowPlugins();

    void BackgroundClick(object sender, EventArgs e) => OpenBackground();

    void RemoteClick(object sender, EventArgs e) => OpenRemote();

    void SessionPanelClick(object sender, EventArgs e) => dock.ActivePanel = mainPanel;

    void ArtifactsClick(object sender, EventArgs e) => ShowArtifactsPanel();

    void WorktreesClick(object sender, EventArgs e) => ShowWorktreesPanel();

    void CiClick(object sender, EventArgs e) => ShowCiPanel();

    void ModelPicked(object sender, EventArgs e) => ChoiceEdited();

    void EffortPicked(object sender, EventArgs e) => ChoiceEdited();

    void FastClick(object sender, EventArgs e) => FastClicked();

    void StartSchedule(string kind) => OpenSchedule();

    /// <summary>The title bar's recap item is the ribbon's Recap toggle: one setting, both checks.</summary>
    void TitleRecapClick(object sender, EventArgs e) => recapButton.PerformClick();

    /// <summary>Shows the usage figures as they are now; before any have come (they come to a signed-in account), signs in.</summary>
    async void UsageTitleClick(object sender, EventArgs e)
    {
        // Rebuilds the tooltip first so the status line shows current figures; newlines become
        // three spaces to fit the single-line status.
        UpdateUsageTitle();
        SetStatus((usageTitleButton.ToolTip ?? "").Replace("\n", "   "));
        // Signs in only when both the second and third bars are below zero; the first bar is not
        // consulted.
        if (secondUsage.Value < 0 && thirdUsage.Value < 0) await SignInAndRefreshAsync();
    }

    /// <summary>The usage title item's tooltip: each usage bar's label and figure.</summary>
    void UpdateUsageTitle() => usageTitleButton.ToolTip = string.Join("\n", new[] { firstUsage, secondUsage, thirdUsage }.Where(u => u != null).Select(u => u.Panel.Label + " " + u.Panel.Text));

    async void NewAndGrowClick(object sender, EventArgs e)
    {
        StartNewSession();
        await SearchSessionsAsync();
    }

    /// <summary>
    /// The main page cannot be closed (DockClosingPanel cancels it), so the close button is
    /// disabled while it is in front.
    /// </summary>
    void UpdatePageCommands(SessionPage page) => closeActiveButton.Enabled = page != mainPage;

    void ShowSessionList() => split.Panel1Collapsed = false;

    void ClearMatches() => nodeCounts.Clear();

    void OpenBgSession(BgSession s)
    {
        // Nothing happens when the background session's SessionId is not a known session.
        if (SessionById(s.SessionId) is { } info) OpenSessions(new[] { info });
    }
    /// <summary>
    /// The task is discarded, not awaited, so the caller does not wait for the preview to open.
    /// </summary>
    void ShowPreview() => _ = OpenSelectedAsync();
    /// <summary>
    /// Every change rewrites the whole browser-pages record rather than a single entry.
    /// </summary>
    void PagesChanged() => WriteSetting(State.BrowserPages, BrowserPagesRecord());
    void NoteSentTo(string sessionId) => ownedSessions.Add(sessionId);
    /// <summary>
    /// Passes true as RefreshTree's second argument, where the other handlers here pass false.
    /// </summary>
    void IndexChanged() => RefreshTree(null, true);
    /// <summary>
    /// Keeps only the nodes from AllNodes that are tagged with a WorkThread.
    /// </summary>
    static IEnumerable<TreeNode> Nodes(TreeNodeCollection nodes) => AllNodes(nodes).Where(n => n.Tag is WorkThread);
    /// <summary>Points the changes panel at the page in front (its folder), as selecting a thread does.</summary>
    void SyncRepository(bool local = false) => changesPanel.Follow(ActivePage);
    bool showLocal;

    /// <summary>The window as it is drawn, saved as a PNG in the folder.</summary>
    void SaveScreenshot(string folder, string name)
    {
        // The bitmap covers the form's full outer Width and Height. A name with no extension gets
        // ".png", e.g. "shot" saves as "shot.png", while a name that already has an extension is
        // used unchanged.
        using var shot = new Bitmap(Width, Height);
        DrawToBitmap(shot, new Rectangle(0, 0, Width, Height));
        shot.Save(Path.Combine(folder, Path.HasExtension(name) ? name : name + ".png"));
    }
    /// <summary>
    /// One line per entry of the active page, in AllEntries order.
    /// </summary>
    string ConversationText() => string.Join("\n", ActivePage.AllEntries.Select(e => e.Text));
    /// <summary>
    /// Matches either the background id or the session id and returns the first hit in the
    /// dictionary's enumeration order; null when none match.
    /// </summary>
    BgSession? FindSession(string id) => backgroundById.Values.FirstOrDefault(b => b.Id == id || b.SessionId == id);
    /// <summary>
    /// Only nodes tagged with a SessionInfo can match; thread and other nodes are passed over.
    /// </summary>
    TreeNode? FindSessionNode(string id) => AllNodes(tree.Nodes).FirstOrDefault(n => n.Tag is SessionInfo s && s.Id == id);
    void ShowSession(string? sessionId, bool select) => RefreshTree(select ? sessionId : null, false);
    void Select(string sessionId) => RefreshTree(sessionId, false);
    Task RefreshWorktreesAsync() => worktreesPanel.RefreshAsync();
    void FillTree(string? select, bool keep) => RefreshTree(select, false);
    (string Query, bool Words) FindQuery() => (ParseFilter().Search, true);
    /// <summary>
    /// EndEdit(true) cancels the label edit, so the text being typed is discarded.
    /// </summary>
    void CancelEdit() { if (tree.SelectedNode is { IsEditing: true } node) node.EndEdit(true); }
    void CloseMenus() => tree.ContextMenuStrip?.Close();
    void ShowMainPage() => dock.ActivePanel = mainPanel;
    /// <summary>The scanned sessions as the window lists them; nothing is added outside a demo build.</summary>
    static List<SessionInfo> Demo(List<SessionInfo> scanned) => scanned;
    string Title => Module.Title;
    /// <summary>
    /// The with-expression returns a copy whose Title is the name stored in workIndex; the scanned
    /// SessionInfo is left unchanged.
    /// </summary>
    SessionInfo Named(SessionInfo s) => workIndex.Names.TryGetValue(s.Id, out var name) ? s with { Title = name } : s;
    /// <summary>A session counts in the status line unless it is hidden.</summary>
    bool IsStatusCounted(SessionInfo s) => !hiddenKeys.Contains(Module.ʘ(1477) + s.Id);

    /// <summary>The thread a "thread:area|name" key names, with its product.</summary>
    (WorkProduct Product, WorkThread Thread)? FindThread(string key) =>
        workIndex.Areas.SelectMany(a => a.Products.SelectMany(p => p.Threads.Where(t => "thread:" + a.Name + "|" + t.Name == key)
            .Select(t => ((WorkProduct, WorkThread)?)(p, t)))).FirstOrDefault();
    /// <summary>
    /// Drops the reference once the dialog closes, so the field never points at a closed form.
    /// </summary>
    void LicenceDialogClosed(object? sender, FormClosedEventArgs e) => licenceDialog = null;
    /// <summary>Which of the side panels were shown, one flag each, as the saved layout keeps them.</summary>
    string SavedPanelState() => string.Concat(new[] { explorerShown, searchShown, gitShown, agentsShown, outputShown, problemsShown, previewShown, notesShown }.Select(b => b ? '1' : '0'));
    void RestorePanels()
    {
        // PadRight makes a short or missing value read as hidden for the absent flags; e.g. "101"
        // becomes "10100000", so only explorer and git are shown. The flag order matches
        // SavedPanelState.
        var state = ReadSetting(Store.PanelState).PadRight(8, '0');
        (explorerShown, searchShown, gitShown, agentsShown) = (state[0] == '1', state[1] == '1', state[2] == '1', state[3] == '1');
        (outputShown, problemsShown, previewShown, notesShown) = (state[4] == '1', state[5] == '1', state[6] == '1', state[7] == '1');
    }

    void WorkFormShown(object sender, EventArgs e)
    {
        // Shown fires once the window is first displayed; the update check runs without being
        // awaited.
        FillRibbonIcons();
        _ = CheckForUpdatesAsync();
    }

    void CiTick(object sender, EventArgs e) => PollCi();

    /// <summary>
    /// Each poll re-reads the background sessions, while RefreshTick reloads the session list
    /// itself.
    /// </summary>
    async void PollTick(object sender, EventArgs e) => await RefreshSessionsAsync();

    void RefreshTick(object sender, EventArgs e) => LoadSessions();

    void WatchTick(object sender, EventArgs e) => AnimateRunning();

    void DebounceTick(object sender, EventArgs e)
    {
        // Stopping first makes the reload happen once per quiet spell, because every watcher event
        // restarts this timer from zero.
        debounceTimer.Stop();
        LoadSessions();
    }

    /// <summary>Watches the transcripts folder; a burst of writes reloads the sessions once, after the debounce.</summary>
    void StartWatchers()
    {
        // Without the folder no watcher is made, and DeskAwakeClick can try again later. An
        // existing watcher is kept, so events are never hooked twice.
        if (!Directory.Exists(Transcripts.Root) || watcher != null) return;
        // Only .jsonl files, in the root and all its subfolders, are watched; only Changed and
        // Created are handled below.
        watcher = new FileSystemWatcher(Transcripts.Root, "*.jsonl") { IncludeSubdirectories = true, EnableRaisingEvents = true };
        // Events come on a pool thread; the timer is restarted on the window's own.
        void later() { if (IsHandleCreated && !IsDisposed) BeginInvoke(new Action(() => { debounceTimer.Stop(); debounceTimer.Start(); })); }
        // Both handlers go through later(), which does nothing once the window handle is gone or
        // the form is disposed.
        watcher.Changed += (_, _) => later();
        watcher.Created += (_, _) => later();
    }

    FileSystemWatcher? watcher;

    #endregion

    #region Updates and help

    void MiscClick(object sender, EventArgs e)
    {
        if (foundUpdate is { } offer)
        {
            // While an update has been found, this button offers it instead of showing the about
            // dialog; the offer is not awaited.
            StratumUpdate.OfferAsync(this, offer, Module.Title, StratumUpdate.Current());
            return;
        }

        // The about dialog's licence action calls ShowLicence with null.
        using var about = new StratumAboutDialog(Module.Title, Module.SoftwareName, Module.Title,
            f => ShowLicence(null), null, "For help send email to", "support@vendor.example");
        about.ShowDialog(this);
    }

    void DebugClicked(object sender, EventArgs e)
    {
        // groupButton's check becomes findOnOpen and the "Debug" setting, and currentKey is
        // emptied before the search runs again.
        findOnOpen = groupButton.Checked;
        WriteSetting("Debug", findOnOpen ? "1" : "");
        currentKey = "";
        SearchSessionsAsync();
    }

    /// <summary>
    /// Returns an empty string when no executable path is known.
    /// </summary>
    string ClaudeExe() { return claude.ExePath ?? ""; }

    void OpenBackground(BgSession session) { OpenBgSession(session); }

    #endregion

    string BackgroundFolder() { return claude.ExePath ?? ""; }

    string CurrentMode() { return permissionMode; }

    /// <summary>
    /// Goes through the IWorkHost interface, so the interface's Licensed implementation is the one
    /// called.
    /// </summary>
    bool IsLicensed(string path) { return ((IWorkHost)this).Licensed(path); }

    /// <summary>
    /// Counts the fromRemote entries whose folder equals this one, ignoring case.
    /// </summary>
    int SessionsMadeIn(string folder)
    {
        // The folder is normalized before comparing, while the fromRemote values are compared as they are
        // stored.
        return fromRemote.Values.Count(f => string.Equals(f, Remote.Norm(folder), StringComparison.OrdinalIgnoreCase));
    }

    void OpenArtifactInBrowser(string id, SessionPage host) { OpenPageFile(id, host, false); }

    void OpenArtifactAsFile(string id, SessionPage host) { OpenFile(id, 0, host); }

    /// <summary>
    /// Selects the session in the tree and uncollapses the sidebar; no session page is opened.
    /// </summary>
    void OpenWorktreeSession(SessionInfo session)
    {
        RefreshTree(session.Id, false);
        ShowSessionList();
    }

    void OpenTerminalAt(string folder)
    {
        OpenTerminal(ActivePage, folder);
    }

    bool IsFolderBusy(string folder)
    {
        // Both folders are normalized and compared ignoring case; only running pages that have a
        // folder count.
        return sessionPages.Values.Any(p => p.Running && p.PageFolder is { } f &&
            string.Equals(Remote.Norm(f), Remote.Norm(folder), StringComparison.OrdinalIgnoreCase));
    }

    Task<(PrState State, string Reason)> ReadCi(string branch) { return CiSource(branch); }

    Task<string> CiLogOf(string arg)
    {
        // The id is whatever follows the last '|'; e.g. "x|42" calls CiLog("x", 42). A tail that
        // is not a number yields an empty log without calling CiLog.
        var cut = arg.LastIndexOf('|');
        return !long.TryParse(arg[(cut + 1)..], out var id)
            ? Task.FromResult("")
            : CiLog(arg[..cut], id);
    }

    CiWatchEntry? CiEntryFor(string path)
    {
        // Null when the normalized path has no CI watch.
        return ciWatches.TryGetValue(Remote.Norm(path), out var entry) ? entry : null;
    }

    void SetCiAutoFix(string path, bool on)
    {
        // For an unwatched path nothing is saved and no status is shown.
        if (!ciWatches.TryGetValue(Remote.Norm(path), out var entry)) return;
        entry.AutoFix = on;
        SaveCiWatch();
        SetStatus(on ? "\uD83E\uDD16 Auto-fix on" : "\uD83E\uDD16 Auto-fix off");
    }

    Task<string> FixCi(string? file, SessionPage? sessionPage, string request)
    {
        return CiInsertAsync(file, sessionPage, null, request, false);
    }

    #region Pages

    void PageTitleChanged(object sender, EventArgs e)
    {
        // Only a title change while the main page is in front refreshes the shown state and the
        // choices.
        if (activePage == mainPage)
        {
            ShowPageState(mainPage);
            ShowChoices();
        }
    }

    void MainTitleChanged(object sender, EventArgs e)
    {
        // Rebuilt from the prefix and the current title each time, so the prefix appears only
        // once.
        mainPanel.TabText = Module.MainTabPrefix + mainPage.TabTitle;
    }

    void DockClosingPanel(object sender, StratumDockPanelCancelEventArgs e)
    {
        // Panels that are not session pages (file, terminal, browser) close without any check.
        if (!sessionPages.TryGetValue(e.Panel, out var page)) return;

        // The main page can never be closed, so its close is always cancelled.
        if (page == mainPage)
        {
            e.Cancel = true;
            return;
        }

        // Closing a running session needs an explicit Yes, which is the default button; any other
        // answer cancels the close.
        if (page.Running && StratumMessageBox.Show(this, Module.CloseRunningPrefix + page.TabTitle + Module.CloseRunningSuffix,
                Module.Title, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1) != DialogResult.Yes)
            e.Cancel = true;
    }

    void DockClosedPanel(object sender, StratumDockPanelEventArgs e)
    {
        // Each page kind follows the same order: remove it from its map, remove its panel from the
        // dock, dispose the panel and its content, then save the layout.
        if (filePages.Remove(e.Panel, out var file))
        {
            dock.RemovePanel(e.Panel);
            e.Panel.Dispose();
            file.Dispose();
            PersistLayout();
            return;
        }

        if (terminalPages.Remove(e.Panel, out var terminal))
        {
            dock.RemovePanel(e.Panel);
            e.Panel.Dispose();
            terminal.Dispose();
            PersistLayout();
            return;
        }

        if (browserPages.Remove(e.Panel, out var browser))
        {
            dock.RemovePanel(e.Panel);
            e.Panel.Dispose();
            browser.Dispose();
            PersistLayout();
            return;
        }

        // The main page is never torn down here, even if its panel reaches this point.
        if (!sessionPages.Remove(e.Panel, out var session) || session == mainPage) return;

        // The draft is kept before the session is stopped. RunningChanged then updates the running
        // indicators, since a running page may just have been stopped.
        session.KeepDraft();
        session.Stop();
        dock.RemovePanel(e.Panel);
        e.Panel.Dispose();
        PersistLayout();
        RunningChanged();
    }

    void DockActivePanelChanged(object sender, StratumDockPanelEventArgs e)
    {
        // A non-session panel leaves activePage unchanged, so ActivePage still names the last
        // session page that was in front.
        if (dock.ActivePanel is { } panel && sessionPages.TryGetValue(panel, out var page))
        {
            activePage = page;
            ShowPageState(page);
            ShowChoices();
            FollowPage(page);
        }

        // Runs for every panel change, session page or not.
        RunningChanged();
        UpdatePageCommands(ActivePage);
    }

    void SaveLayoutLater()
    {
        // Posting defers the save until the dock has finished its current operation. Before the
        // handle exists, as during construction, nothing is saved.
        if (IsHandleCreated) BeginInvoke(new Action(PersistLayout));
    }

    void DockEndDocking(object sender, StratumDockingEventArgs e) => SaveLayoutLater();

    void DockEndSizing(object sender, StratumDockPanelEventArgs e) => SaveLayoutLater();

    void DockVisibilityChanged(object sender, StratumDockVisibilityEventArgs e) => SaveLayoutLater();

    void DockActiveChildChanged(object sender, StratumDockPanelEventArgs e) => SaveLayoutLater();

    void DockTabOrderChanged(object sender, StratumDockPanelEventArgs e) => SaveLayoutLater();

    #endregion

    #region Window state

    void WorkFormClosing(object sender, FormClosingEventArgs e)
    {
        // Every page saves its place and draft before the layout is written.
        foreach (var page in sessionPages.Values)
        {
            page.KeepPlace();
            page.KeepDraft();
        }

        PersistLayout();
        SaveWindowPlace();
        SaveChatsWidth();
        // The top node's key is stored only when there is one; horizontal scroll is stored only
        // when positive, otherwise as an empty value.
        if (tree.TopNode != null) WriteSetting(Module.TreeTopKey, KeyOf(tree.TopNode));
        WriteSetting(Module.TreeScrollKey, tree.ScrollX > 0 ? tree.ScrollX.ToString() : "");
    }

    void WorkFormResizeEnd(object sender, EventArgs e) => SaveWindowPlace();

    void WorkFormLoad(object sender, EventArgs e)
    {
        // The window place and chats width are restored before the sidebar state, and layoutButton
        // mirrors whether the sidebar is shown.
        StratumWindowPlace.Restore(this, ReadSetting(Module.WindowPlaceKey));
        RestoreChatsWidth();
        split.Panel1Collapsed = ReadSetting(Module.SidebarHiddenKey) == "1";
        if (layoutButton != null) layoutButton.Checked = !split.Panel1Collapsed;

        var tab = ReadSetting(Module.RibbonTabKey);
        // The saved tab is matched by its text; when none matches, the ribbon keeps its default
        // page.
        var page = Ribbon.Pages.FirstOrDefault(p => p.Text == tab);
        if (page != null) Ribbon.SelectedPage = page;

        Ribbon.Minimized = ReadSetting(Module.RibbonMinimizedKey) == Module.RibbonMinimizedValue;
        // The ribbon handlers are attached only after the stored tab and minimized state are
        // applied, so restoring does not write those values back. ribbonRestored is set last, once loading is
        // done.
        Ribbon.SelectedPageChanged += RibbonPageChanged;
        Ribbon.MinimizedChanged += RibbonMinimizedChanged;
        ribbonRestored = true;
        // Usage is loaded and the account refresh is started without being awaited, once
        // everything above is restored.
        LoadUsage();
        _ = RefreshAccountAsync();
    }

    void RibbonPageChanged(object sender, EventArgs e)
    {
        WriteSetting(Module.RibbonTabKey, Ribbon.SelectedPage?.Text ?? "");
    }

    void RibbonMinimizedChanged(object sender, EventArgs e)
    {
        WriteSetting(Module.RibbonMinimizedKey, Ribbon.Minimized ? Module.RibbonMinimizedValue : "");
    }

    void SplitMoved(object sender, SplitterEventArgs e) => SaveChatsWidth();

    Image? NodeImageOf(TreeNode node)
    {
        // Only running sessions get an image; busyTick picks the frame of the busy animation.
        if (node.Tag is not SessionInfo session || !IsRunning(session)) return null;
        return BusyFrame(busyTick);
    }

    void WorkFormClosed(object sender, FormClosedEventArgs e)
    {
        // Disposing the timers stops any further ticks once the window is gone.
        pollTimer.Dispose();
        ciTimer.Dispose();
        refreshTimer.Dispose();
        watchTimer.Dispose();
        trayIcon?.Dispose();
        // Calling SetThreadExecutionState with only the continuous flag clears an earlier request
        // to keep the system awake.
        if (AwakeHeld) SetThreadExecutionState(esContinuous);
    }

    #endregion

    #region Session tree

    void FilterTextChanged(object sender, EventArgs e)
    {
        // The filter is saved on every change. Match counts are cleared before the rebuild so
        // stale counts are not shown, and the search task is not awaited.
        WriteSetting(Module.SearchKey, filterBox.Text);
        SyncFilterButtons();
        ClearMatches();
        RefreshTree(null, false);
        SearchSessionsAsync();
    }

    void TreeSelectionChanged(object sender, EventArgs e) => UpdateTreeButtons();

    void TreeAfterExpand(object sender, TreeViewEventArgs e)
    {
        // Expand and collapse are ignored while fillingTree is set.
        if (fillingTree || e.Node == null) return;

        // While a search is active, expand and collapse changes go into collapsedInSearch instead of the saved
        // set expandedKeys. expandedKeys is written back only when it actually changed.
        if (filterBox.Text.Trim().Length > 0)
        {
            // Expanding during a search only removes the node from collapsedInSearch; the saved
            // expandedKeys are left as they were before the search.
            collapsedInSearch.Remove(KeyOf(e.Node));
            return;
        }

        if (expandedKeys.Add(KeyOf(e.Node))) SaveSet(Module.ExpandedKey, expandedKeys);
    }

    void TreeAfterCollapse(object sender, TreeViewEventArgs e)
    {
        if (fillingTree || e.Node == null) return;

        if (filterBox.Text.Trim().Length > 0)
        {
            // Collapsing during a search records the node in collapsedInSearch, leaving
            // expandedKeys untouched.
            collapsedInSearch.Add(KeyOf(e.Node));
            return;
        }

        if (expandedKeys.Remove(KeyOf(e.Node))) SaveSet(Module.ExpandedKey, expandedKeys);
    }

    void TreeKeyDown(object sender, KeyEventArgs e)
    {
        // Marking the key handled keeps the TreeView from acting on Ctrl+Z itself.
        if (e.Control && e.KeyCode == Keys.Z)
        {
            UndoTree();
            e.Handled = true;
        }
    }

    void TreeNodeDoubleClick(object sender, TreeNodeMouseClickEventArgs e)
    {
        if (e.Button == MouseButtons.Left && e.Node?.Tag is SessionInfo session)
            OpenSessions(new[] { session });
    }

    void TreeNodeClick(object sender, TreeNodeMouseClickEventArgs e)
    {
        if (e.Button != MouseButtons.Right) return;

        // A right-click selects the node unless it is already selected, so a menu over a
        // multi-selection acts on the whole selection. A null from TreeMenu shows no menu.
        if (e.Node != null && !tree.IsNodeSelected(e.Node)) tree.SelectedNode = e.Node;
        TreeMenu(e.Node)?.Show(tree, e.Location);
    }

    void TreeMouseUp(object sender, MouseEventArgs e)
    {
        // A right-click on empty tree space asks for the menu with no node.
        if (e.Button == MouseButtons.Right && tree.GetNodeAt(e.Location) == null)
            TreeMenu(null)?.Show(tree, e.Location);
    }

    void TreeItemDrag(object sender, ItemDragEventArgs e)
    {
        // Only session nodes can be dragged, and only as a move.
        if (e.Item is TreeNode node && node.Tag is SessionInfo)
            DoDragDrop(node, DragDropEffects.Move);
    }

    void TreeDragOver(object sender, DragEventArgs e)
    {
        // DropTarget decides both the cursor here and whether TreeDragDrop acts.
        e.Effect = DropTarget(e).HasValue ? DragDropEffects.Move : DragDropEffects.None;
    }

    void TreeDragDrop(object sender, DragEventArgs e)
    {
        // The drop re-checks the dragged data and the target, because either can fail at the
        // moment of the drop.
        if (e.Data?.GetData(typeof(TreeNode)) is not TreeNode node || node.Tag is not SessionInfo session ||
            DropTarget(e) is not { } target) return;

        // The session is assigned to the target's first item, the index is saved, and the tree is
        // rebuilt with that session selected.
        workIndex.Assign(session.Id, target.Item1);
        SaveWorkIndex();
        RefreshTree(session.Id, false);
    }

    #endregion

    bool IsClaudeExe(string path)
    {
        // Case-insensitive comparison; a null ExePath never matches a non-null path.
        return string.Equals(path, claude.ExePath, StringComparison.OrdinalIgnoreCase);
    }

    void ScheduleChanged(string id)
    {
        // The sessions are reloaded first, so the id can be selected in the rebuilt tree.
        LoadSessions();
        RefreshTree(id, false);
    }

    internal static bool IsToggleCommand(string w)
    {
        // The text from index 3 on is matched, ignoring case, against the first item of each toggleIcons
        // entry.
        return w.StartsWith(Module.CommandPrefix, StringComparison.OrdinalIgnoreCase) &&
            toggleIcons.Any(f => f.Item1.Equals(w[3..], StringComparison.OrdinalIgnoreCase));
    }

    bool ShowsSession(SessionPage page)
    {
        // True only for a visible page whose session id is a key of sessionsByKey, the
        // precondition SessionOf needs.
        return page.Visible && page.SessionId is { } id && sessionsByKey.ContainsKey(id);
    }

    SessionInfo SessionOf(SessionPage page)
    {
        // The session id must be present in sessionsByKey, or the indexer throws. ShowsSession checks this.
        return sessionsByKey[page.SessionId];
    }

    void ShowScanProgress((int, int) counts)
    {
        // Progress is shown only when the total is above 20; e.g. (5, 30) shows a count, (5, 12)
        // shows nothing.
        if (counts.Item2 > 20)
            SetStatus($"{Module.CountPrefix}{counts.Item1}{Module.CountOf}{counts.Item2}{Module.CountSuffix}");
    }

    DateTime LastWrite(string id)
    {
        // The indexer throws for an id missing from sessionsByKey, as in SessionOf.
        return sessionsByKey[id].LastWrite;
    }
}
