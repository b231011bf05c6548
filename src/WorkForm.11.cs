using System.Diagnostics;

using Microsoft.Win32;
using Lorledor.UI;

#pragma warning disable WFO5001

namespace Lorledor.Work;

/// <summary>The Work window: one session sidebar, many session pages.</summary>
public sealed partial class WorkForm : StratumRibbonForm, IWorkHost
{
    #region Puck's commands

    void Stop(object a, EventArgs b) => ActivePage.Stop();

    void ToolPanelClick(object a, EventArgs b) => OpenTerminal(ActivePage, null);

    void MorePanelClick(object a, EventArgs b) => OpenSelectedApp(null);


    #endregion

    #region Work menu

    void NewChatClick(object a, EventArgs b) => StartNewSession();


    void WorktreeClicked(object a, EventArgs b) => WorktreeClicked();


    #endregion

    #region View

    void ResetPickClick(object a, EventArgs b) => ChromeClicked();

    #endregion

    #region Ribbon buttons

    // Each does what its button's label and tooltip say, through the Show…/Open… methods beside it.
    void ResumeClick(object a, EventArgs b) => OpenSelectedSessions();

    async void ForkClick(object a, EventArgs b) => await AddForkAsync(ActivePage, true);

    async void SidePanelClick(object a, EventArgs b) => await AddForkAsync(ActivePage, false);

    async void GrowClick(object a, EventArgs b) => await SearchSessionsAsync();

    /// <summary>Asks the active session to compact its context, as the CLI's own command does.</summary>
    async void CompactHostClick(object a, EventArgs b)
    {
        ActivePage.PromptBox.Text = "/compact";
        await ActivePage.SendNowAsync();
    }

    void AutoCompactClick(object a, EventArgs b)
    {
        ApplyAutoCompact(!autoCompactButton.Checked);
        WriteSetting(Store.AutoCompact, autoCompactButton.Checked ? State.Yes : "");
    }

    /// <summary>While checked, the CLI's runs (which take this process's environment) are started with their auto-compaction off.</summary>
    void ApplyAutoCompact(bool on)
    {
        autoCompactButton.Checked = on;
        Environment.SetEnvironmentVariable("DISABLE_AUTO_COMPACT", on ? "1" : null);
    }

    /// <summary>Restarts the transcript watcher and reads the sessions and the background sessions again.</summary>
    async void DeskAwakeClick(object a, EventArgs b)
    {
        watcher?.Dispose();
        watcher = null;
        StartWatchers();
        LoadSessions();
        await RefreshBackgroundAsync();
    }

    void AltViewClick(object a, EventArgs b)
    {
        altView = !altView;
        altViewButton.Checked = altView;
        WriteSetting(Module.Text(1897), altView ? Module.Text(553) : Module.Text(74));
        RefreshTree(null, false);
    }

    void ChapterHeightClick(object a, EventArgs b)
    {
        if (Ask("Chapters width (120-600):", ChaptersWidth.ToString()) is { } v && int.TryParse(v, out var width))
            ChaptersWidth = width;
    }

    void TabNameClick(object a, EventArgs b)
    {
        if (ActivePage.SessionId is { } id && SessionById(id) is { } s) RenameSession(s);
    }

    void OpenFileClick(object a, EventArgs b)
    {
        using var pick = new OpenFileDialog();
        if (pick.ShowDialog(this) == DialogResult.OK) OpenFile(pick.FileName, 0, ActivePage);
    }

    void CloseActiveClick(object a, EventArgs b) => cay.ActivePanel?.Close();

    /// <summary>Closes the session tabs that are neither pinned, running nor the main page.</summary>
    void CleanUpClick(object a, EventArgs b)
    {
        foreach (var (panel, page) in cce.ToList())
            if (page != caz && !page.Running && !PinnedInTree(page)) panel.Close();
    }

    /// <summary>Whether the user pinned the page's thread in the tree (a page of its own for a session is not pinned by that alone).</summary>
    bool PinnedInTree(SessionPage page) => page.SessionId is { } id && bzx.ThreadOf(id) is { } t && bzx.Owner(t) is { } owner
        && IsPinned("thread:" + owner.area.Name + "|" + t.Name);

    void ChangesClick(object a, EventArgs b) => ShowChanges();

    void ConnectorsClick(object a, EventArgs b) => ShowConnectors();

    void PluginsClick(object a, EventArgs b) => ShowPlugins();

    void BackgroundClick(object a, EventArgs b) => OpenBackground();

    void RemoteClick(object a, EventArgs b) => OpenRemote();

    void SessionPanelClick(object a, EventArgs b) => cay.ActivePanel = cba;

    void ArtifactsClick(object a, EventArgs b) => ShowArtifactsPanel();

    void WorktreesClick(object a, EventArgs b) => ShowWorktreesPanel();

    void CiClick(object a, EventArgs b) => ShowCiPanel();

    void ModelPicked(object a, EventArgs b) => ChoiceEdited();

    void ProfilePicked(object a, EventArgs b) => ChoiceEdited();

    void ApplyPickClick(object a, EventArgs b) => FastClicked();

    void StartSchedule(string kind) => OpenSchedule();

    /// <summary>The title bar's recap item is the ribbon's Recap toggle: one setting, both checks.</summary>
    void TitleRecapClick(object a, EventArgs b) => recapButton.PerformClick();

    /// <summary>Shows the usage figures as they are now; before any have come (they come to a signed-in account), signs in.</summary>
    async void UsageTitleClick(object a, EventArgs b)
    {
        UpdateUsageTitle();
        SetStatus((usageTitleButton.ToolTip ?? "").Replace("\n", "   "));
        if (ccm.Value < 0 && ccn.Value < 0) await SignInAndRefreshAsync();
    }

    /// <summary>The usage title item's tooltip: each usage bar's label and figure.</summary>
    void UpdateUsageTitle() => usageTitleButton.ToolTip = string.Join("\n", new[] { ccl, ccm, ccn }.Where(u => u != null).Select(u => u.Panel.Label + " " + u.Panel.Text));

    // Status messages under the names the other files use.
    void Hint(string text) => SetStatus(text);
    void Log(string text) => SetStatus(text);
    void PuckToast(string text) => SetStatus(text);
    void Toast(string text) => SetStatus(text);
    void Tell(string text) => SetStatus(text);
    void Flash(string text) => SetStatus(text);

    // The window's own settings, kept with the rest in work-settings.json.
    static string UiValue(string key) => ReadSetting(key);
    static void Ui(string key, string value) => WriteSetting(key, value);
    static void UiSet(string key, HashSet<string> set) => SaveSet(key, set);
    static string LoadSetting(string key) => ReadSetting(key);
    static void SaveSetting(string key, string value) => WriteSetting(key, value);

    async void NewAndGrowClick(object a, EventArgs b)
    {
        StartNewSession();
        await SearchSessionsAsync();
    }

    void UpdateRibbon() => ShowChoices();

    void PageActivated(SessionPage page) => FollowPage(page);

    void UpdatePageCommands(SessionPage page) => closeActiveButton.Enabled = page != caz;

    void ShowSessionList() => cee.Panel1Collapsed = false;

    void ClearMatches() => cah.Clear();

    void OpenBgSession(BgSession s)
    {
        if (SessionById(s.SessionId) is { } info) OpenSessions(new[] { info });
    }

    // The same members under the names the other files call them by.
    void ShowSelection() => UpdateTreeButtons();
    void UpdateButtons() => UpdateTreeButtons();
    void ShowPreview() => _ = OpenSelectedAsync();
    bool loading => caw;
    static void Trace(string key, string value) => WriteSetting(key, value);
    static string NodePath(TreeNode n) => NodeKey(n);
    static string ǁʘǀǁ(string key) => ReadSetting(key);
    static void ǂʘǀǁ(string key, string value) => WriteSetting(key, value);
    void ʘǃǀǁ() => RefreshTree(null, true);
    void ǃʘǀǁ(string text) => SetStatus(text);
    void ʘǂǀǁ(string title, string text, SessionPage page, string? sessionId) => Notify(title, text, page, sessionId);
    bool ǂʘ(SessionInfo s) => Seen.Unread(s);
    void ǃǂʘ() => ShowMainPage();
    void ǃǃǃ() => SyncMainCopyButton();
    static string ǃǁǃ(string key) => CiSafe(key);
    void ǂǁǃ() => SaveCiWatch();
    static void SavedLayout(string key, string value) => WriteSetting(key, value);
    void PagesChanged() => StateStore.SaveText(State.BrowserPages, BrowserPagesRecord());
    void NoteSentTo(string sessionId) => ccq.Add(sessionId);
    void IndexChanged() => RefreshTree(null, true);
    Task RefreshBackgroundAsync() => RefreshSessionsAsync();
    void StatusText(string text) => SetStatus(text);
    static IEnumerable<TreeNode> Descendants(TreeNodeCollection nodes) => AllNodes(nodes);
    static IEnumerable<TreeNode> Nodes(TreeNodeCollection nodes) => AllNodes(nodes).Where(n => n.Tag is WorkThread);
    void BuildString(string? select, bool persist) => RefreshTree(select, persist);
    /// <summary>Points the changes panel at the page in front (its folder), as selecting a thread does.</summary>
    void SyncRepository(bool local = false) => cbb.Follow(ActivePage);
    bool showLocal;

    /// <summary>The window as it is drawn, saved as a PNG in the folder.</summary>
    void SaveScreenshot(string folder, string name)
    {
        using var shot = new Bitmap(Width, Height);
        DrawToBitmap(shot, new Rectangle(0, 0, Width, Height));
        shot.Save(Path.Combine(folder, Path.HasExtension(name) ? name : name + ".png"));
    }
    internal static IEnumerable<TreeNode> AllThreadNodes(TreeNodeCollection nodes) => AllNodes(nodes);
    void BuildTree() => RefreshTree(null, false);
    static Choice ChoiceOf(WorkThread thread) => ǂǀǀǁ(thread);
    ScheduleForm OpenSchedules(WorkThread thread, string folder) => CreateScheduleForm(thread, folder);
    Task Reload() => RefreshAsync();
    void Reload(string? select, bool persist) => RefreshTree(select, persist);
    Task ReloadSessionsAsync() => RefreshAsync();
    Task RescanAsync() => RefreshAsync();
    void OpenBackgroundDrawer() => OpenBackground();
    void ShowWorkPage() => ShowMainPage();
    void OpenProjectServers() => ShowConnectors();
    void SaveWork() => SaveWorkIndex();
    void SaveSession() => SaveWorkIndex();
    BgSession? CurrentSession(string id) => FindSession(id);
    string ConversationText() => string.Join("\n", ActivePage.AllEntries.Select(e => e.Text));
    Task<SessionPage?> StartSideAsync(SessionPage from, bool fork) => AddForkAsync(from, fork);
    static string setting(string key) => ReadSetting(key);
    static string ReadPreference(string key) => ReadSetting(key);
    static void SetSetting(string key, string value) => WriteSetting(key, value);
    BgSession? FindSession(string id) => cds.Values.FirstOrDefault(b => b.Id == id || b.SessionId == id);
    TreeNode? FindSessionNode(string id) => AllNodes(cab.Nodes).FirstOrDefault(n => n.Tag is SessionInfo s && s.Id == id);
    Task ǀ() => RefreshAsync();
    void ǃǀǃ() => ShowPlugins();
    void ʘǂǃ() => ShowWorktreesPanel();
    void ShowSession(string? sessionId, bool select) => RefreshTree(select ? sessionId : null, false);
    void Select(string sessionId) => RefreshTree(sessionId, false);
    void Sync() => SaveLayout();
    void SaveJobs() => SaveWorkIndex();
    Task RefreshWorktreesAsync() => cbo.RefreshAsync();
    void UpdateRunning() => RunningChanged();
    void FillTree(string? select, bool keep) => RefreshTree(select, false);
    (string Query, bool Words) FindQuery() => (ParseFilter().Search, true);
    void CancelEdit() { if (cab.SelectedNode is { IsEditing: true } node) node.EndEdit(true); }
    void CloseMenus() => cab.ContextMenuStrip?.Close();
    void ShowMainPage() => cay.ActivePanel = cba;
    void BindPage(SessionPage page, SessionInfo shown) => SessionShown(page, shown);
    void RefreshCounts() => UpdateStatus();
    void ShowPage() => UpdateTreeButtons();
    void saveIndex() => SaveWorkIndex();
    void ReadStatus(string text) => SetStatus(text);
    /// <summary>The scanned sessions as the window lists them; nothing is added outside a demo build.</summary>
    static List<SessionInfo> Demo(List<SessionInfo> scanned) => scanned;
    static string SavedLayout(string key) => ReadSetting(key);
    static void SetMeta(string key, string value) => WriteSetting(key, value);
    string Title => Module.Title;
    SessionInfo? SessionOf(string id) => SessionById(id);
    void Rebuild() => Build();
    void NewThreadFor(List<SessionInfo> sessions, WorkProduct product) => AssignSessions(sessions, product);
    SessionInfo Named(SessionInfo s) => bzx.Names.TryGetValue(s.Id, out var name) ? s with { Title = name } : s;
    /// <summary>A session counts in the status line unless it is hidden.</summary>
    bool IsStatusCounted(SessionInfo s) => !cad.Contains(Module.ʘ(1477) + s.Id);

    /// <summary>The thread a "thread:area|name" key names, with its product.</summary>
    (WorkProduct Product, WorkThread Thread)? FindThread(string key) =>
        bzx.Areas.SelectMany(a => a.Products.SelectMany(p => p.Threads.Where(t => "thread:" + a.Name + "|" + t.Name == key)
            .Select(t => ((WorkProduct, WorkThread)?)(p, t)))).FirstOrDefault();
    StratumDockPanel SessionPanelOf(SessionPage page) => PanelOf(page);
    void TrackSession(SessionPage page, string id) => AttachPage(page, id);
    void ShowSessionInfo(SessionPage page) => ShowPageState(page);
    void RefreshRibbon() => ShowChoices();
    void RefreshChats(string? select, bool persist) => RefreshTree(select, persist);
    void RefreshChatCommands() => UpdateTreeButtons();
    void LicenceDialogClosed(object? sender, FormClosedEventArgs e) => licenceDialog = null;
    /// <summary>Which of the side panels were shown, one flag each, as the saved layout keeps them.</summary>
    string SavedPanelState() => string.Concat(new[] { explorerShown, searchShown, gitShown, agentsShown, outputShown, problemsShown, previewShown, notesShown }.Select(b => b ? '1' : '0'));
    void RestorePanels()
    {
        var state = LoadSetting(Store.PanelState).PadRight(8, '0');
        (explorerShown, searchShown, gitShown, agentsShown) = (state[0] == '1', state[1] == '1', state[2] == '1', state[3] == '1');
        (outputShown, problemsShown, previewShown, notesShown) = (state[4] == '1', state[5] == '1', state[6] == '1', state[7] == '1');
    }
    Task<string> sendPromptAsync(string? folder, SessionPage? page, CiWatchEntry? e, string prompt, bool fromWatch) => CiInsertAsync(folder, page, e, prompt, fromWatch);
    void addCiEvent(CiWatchEntry e, CiEvent x) => ǀǂǃ(e, x);
    static string Cwd(string path) => Remote.Norm(path);
    void ShowBehindBanner(string title, string text, SessionPage? page, string? sessionId) => Notify(title, text, page, sessionId);
    Task SearchWordsAsync() => SearchSessionsAsync();
    Task<string> ClaudeSend(string? folder, SessionPage? page, CiWatchEntry? e, string prompt, bool fromWatch) => CiInsertAsync(folder, page, e, prompt, fromWatch);
    void SaveLayout() => PersistLayout();
    void SaveSplitter() => SaveChatsWidth();
    void RestoreSplitter() => RestoreChatsWidth();
    bool IsBusy(SessionInfo s) => IsRunning(s);
    void ReloadSessions() => LoadSessions();
    void SaveThreads() => SaveWorkIndex();
    void Persist() => SaveWorkIndex();

    void WorkFormShown(object a, EventArgs b)
    {
        FillRibbonIcons();
        _ = CheckForUpdatesAsync();
    }

    void CiTick(object a, EventArgs b) => PollCi();

    async void PollTick(object a, EventArgs b) => await RefreshSessionsAsync();

    void RefreshTick(object a, EventArgs b) => LoadSessions();

    void WatchTick(object a, EventArgs b) => AnimateRunning();

    void DebounceTick(object a, EventArgs b)
    {
        debounceTimer.Stop();
        LoadSessions();
    }

    /// <summary>Watches the transcripts folder; a burst of writes reloads the sessions once, after the debounce.</summary>
    void StartWatchers()
    {
        if (!Directory.Exists(Transcripts.Root) || watcher != null) return;
        watcher = new FileSystemWatcher(Transcripts.Root, "*.jsonl") { IncludeSubdirectories = true, EnableRaisingEvents = true };
        // Events come on a pool thread; the timer is restarted on the window's own.
        void later() { if (IsHandleCreated && !IsDisposed) BeginInvoke(new Action(() => { debounceTimer.Stop(); debounceTimer.Start(); })); }
        watcher.Changed += (_, _) => later();
        watcher.Created += (_, _) => later();
    }

    FileSystemWatcher? watcher;

    #endregion

    #region Updates and help

    void MiscClick(object a, EventArgs b)
    {
        // When an update offer is pending, it is shown instead of the about dialog.
        if (cei is { } offer)
        {
            StratumUpdate.OfferAsync(this, offer, Module.Title, StratumUpdate.Current());
            return;
        }

        using var about = new StratumAboutDialog(Module.Title, Module.SoftwareName, Module.Title,
            f => ShowLicence(null), null, "For help send email to", "support@vendor.example");
        about.ShowDialog(this);
    }

    void DebugClicked(object a, EventArgs b)
    {
        caj = cal.Checked;
        Ui("Debug", caj ? "1" : "");
        cai = "";
        SearchWordsAsync();
    }

    string ClaudeExe() { return bzw.ExePath ?? ""; }

    void OpenBackground(BgSession a) { OpenBgSession(a); }

    #endregion

    string BackgroundFolder() { return bzw.ExePath ?? ""; }

    string CurrentMode() { return ccp; }

    bool IsLicensed(string path) { return ((IWorkHost)this).Licensed(path); }

    int SessionsMadeIn(string folder)
    {
        // The folder is normalized before comparing, while the ccb values are compared as they are
        // stored.
        return ccb.Values.Count(f => string.Equals(f, Remote.Norm(folder), StringComparison.OrdinalIgnoreCase));
    }

    void OpenArtifactInBrowser(string id, SessionPage host) { OpenPageFile(id, host, false); }

    void OpenArtifactAsFile(string id, SessionPage host) { OpenFile(id, 0, host); }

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
        return cce.Values.Any(p => p.Running && p.PageFolder is { } f &&
            string.Equals(Remote.Norm(f), Remote.Norm(folder), StringComparison.OrdinalIgnoreCase));
    }

    Task<(PrState State, string Reason)> ReadCi(string branch) { return CiSource(branch); }

    Task<string> CiLogOf(string arg)
    {
        // The argument has the form "<text>|<number>". It splits at the last '|', so the text part
        // may itself contain '|'. For example, "abc|42" calls CiLog("abc", 42). If the tail does
        // not parse as a long, the result is an empty string and CiLog is not called.
        var cut = arg.LastIndexOf('|');
        return !long.TryParse(arg[(cut + 1)..], out var id)
            ? Task.FromResult("")
            : CiLog(arg[..cut], id);
    }

    CiWatchEntry? CiEntryFor(string path)
    {
        return cbs.TryGetValue(Remote.Norm(path), out var entry) ? entry : null;
    }

    void SetCiAutoFix(string path, bool on)
    {
        if (!cbs.TryGetValue(Remote.Norm(path), out var entry)) return;
        entry.AutoFix = on;
        SaveCiWatch();
        PuckToast(on ? "\uD83E\uDD16 Auto-fix on" : "\uD83E\uDD16 Auto-fix off");
    }

    Task<string> FixCi(string? file, SessionPage? sessionPage, string request)
    {
        return ClaudeSend(file, sessionPage, null, request, false);
    }

    #region Pages

    void PageTitleChanged(object a, EventArgs b)
    {
        // The display and ribbon are refreshed only when the main page is the active one.
        if (ccd == caz)
        {
            ShowPageState(caz);
            UpdateRibbon();
        }
    }

    void MainTitleChanged(object a, EventArgs b)
    {
        cba.TabText = Module.MainTabPrefix + caz.TabTitle;
    }

    void DockClosingPanel(object a, StratumDockPanelCancelEventArgs b)
    {
        if (!cce.TryGetValue(b.Panel, out var page)) return;

        // The main page caz can never be closed, so its close is always cancelled.
        if (page == caz)
        {
            b.Cancel = true;
            return;
        }

        // Confirmation is asked only for a running page. Any answer other than Yes keeps the page
        // open.
        if (page.Running && StratumMessageBox.Show(this, Module.CloseRunningPrefix + page.TabTitle + Module.CloseRunningSuffix,
                Module.Title, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1) != DialogResult.Yes)
            b.Cancel = true;
    }

    void DockClosedPanel(object a, StratumDockPanelEventArgs b)
    {
        // File, terminal and browser panels each own their content. Each branch removes the entry
        // from its own map, drops the panel from the dock, then disposes the panel before its
        // content.
        if (cdz.Remove(b.Panel, out var file))
        {
            cay.RemovePanel(b.Panel);
            b.Panel.Dispose();
            file.Dispose();
            SaveLayout();
            return;
        }

        if (ceb.Remove(b.Panel, out var terminal))
        {
            cay.RemovePanel(b.Panel);
            b.Panel.Dispose();
            terminal.Dispose();
            SaveLayout();
            return;
        }

        if (cea.Remove(b.Panel, out var browser))
        {
            cay.RemovePanel(b.Panel);
            b.Panel.Dispose();
            browser.Dispose();
            SaveLayout();
            return;
        }

        // The main page is never torn down here, even though PanelClosing already refuses to close
        // it.
        if (!cce.Remove(b.Panel, out var session) || session == caz) return;

        // The draft is kept before Stop, while the page still holds it. The session object is not
        // disposed, only its panel. RunningChanged runs last because the set of running pages has
        // shrunk.
        session.KeepDraft();
        session.Stop();
        cay.RemovePanel(b.Panel);
        b.Panel.Dispose();
        SaveLayout();
        RunningChanged();
    }

    void DockActivePanelChanged(object a, StratumDockPanelEventArgs b)
    {
        if (cay.ActivePanel is { } panel && cce.TryGetValue(panel, out var page))
        {
            ccd = page;
            ShowPageState(page);
            UpdateRibbon();
            PageActivated(page);
        }

        RunningChanged();
        UpdatePageCommands(ActivePage);
    }

    void SaveLayoutLater()
    {
        // The save is queued so it runs after the docking event has finished. It is skipped until
        // the window handle exists, because BeginInvoke needs one. Several layout events can each
        // queue a save.
        if (IsHandleCreated) BeginInvoke(new Action(SaveLayout));
    }

    void DockEndDocking(object a, StratumDockingEventArgs b) => SaveLayoutLater();

    void DockEndSizing(object a, StratumDockPanelEventArgs b) => SaveLayoutLater();

    void DockVisibilityChanged(object a, StratumDockVisibilityEventArgs b) => SaveLayoutLater();

    void DockActiveChildChanged(object a, StratumDockPanelEventArgs b) => SaveLayoutLater();

    void DockTabOrderChanged(object a, StratumDockPanelEventArgs b) => SaveLayoutLater();

    #endregion

    #region Window state

    void WorkFormClosing(object a, FormClosingEventArgs b)
    {
        // Every page stores its place and draft before the layout and window state are written.
        foreach (var page in cce.Values)
        {
            page.KeepPlace();
            page.KeepDraft();
        }

        SaveLayout();
        SaveWindowPlace();
        SaveSplitter();
        if (cab.TopNode != null) Ui(Module.TreeTopKey, NodeKey(cab.TopNode));
        // A horizontal scroll of zero is stored as an empty string.
        Ui(Module.TreeScrollKey, cab.ScrollX > 0 ? cab.ScrollX.ToString() : "");
    }

    void WorkFormResizeEnd(object a, EventArgs b) => SaveWindowPlace();

    void WorkFormLoad(object a, EventArgs b)
    {
        StratumWindowPlace.Restore(this, UiValue(Module.WindowPlaceKey));
        RestoreSplitter();
        // The sidebar starts hidden only when the stored value is exactly "1".
        cee.Panel1Collapsed = UiValue(Module.SidebarHiddenKey) == "1";
        if (ceg != null) ceg.Checked = !cee.Panel1Collapsed;

        var tab = UiValue(Module.RibbonTabKey);
        var page = Ribbon.Pages.FirstOrDefault(p => p.Text == tab);
        if (page != null) Ribbon.SelectedPage = page;

        Ribbon.Minimized = UiValue(Module.RibbonMinimizedKey) == Module.RibbonMinimizedValue;
        // The ribbon handlers are attached only after the stored tab and minimized state are
        // applied, so restoring does not write those values back. cef is set last, once loading is
        // done.
        Ribbon.SelectedPageChanged += RibbonPageChanged;
        Ribbon.MinimizedChanged += RibbonMinimizedChanged;
        cef = true;
        LoadUsage();
        _ = RefreshAccountAsync();
    }

    void RibbonPageChanged(object a, EventArgs b)
    {
        Ui(Module.RibbonTabKey, Ribbon.SelectedPage?.Text ?? "");
    }

    void RibbonMinimizedChanged(object a, EventArgs b)
    {
        Ui(Module.RibbonMinimizedKey, Ribbon.Minimized ? Module.RibbonMinimizedValue : "");
    }

    void SplitMoved(object a, SplitterEventArgs b) => SaveSplitter();

    Image? NodeImageOf(TreeNode node)
    {
        if (node.Tag is not SessionInfo session || !IsBusy(session)) return null;
        return BusyFrame(cdc);
    }

    void WorkFormClosed(object a, FormClosedEventArgs b)
    {
        cco.Dispose();
        ccc.Dispose();
        cda.Dispose();
        cdb.Dispose();
        cer?.Dispose();
        // Releases the system keep-awake request if one is still held when the window closes.
        if (AwakeHeld) SetThreadExecutionState(0x80000000u);
    }

    #endregion

    #region Session tree

    void FilterTextChanged(object a, EventArgs b)
    {
        Ui(Module.SearchKey, caa.Text);
        SyncFilterButtons();
        ClearMatches();
        RefreshTree(null, false);
        SearchWordsAsync();
    }

    void TreeSelectionChanged(object a, EventArgs b) => ShowSelection();

    void TreeAfterExpand(object a, TreeViewEventArgs b)
    {
        // Expand and collapse are ignored while caw is set.
        if (caw || b.Node == null) return;

        // While a search is active, expand and collapse changes go into cdg instead of the saved
        // set cac. cac is written back only when it actually changed.
        if (caa.Text.Trim().Length > 0)
        {
            cdg.Remove(NodeKey(b.Node));
            return;
        }

        if (cac.Add(NodeKey(b.Node))) UiSet(Module.ExpandedKey, cac);
    }

    void TreeAfterCollapse(object a, TreeViewEventArgs b)
    {
        if (caw || b.Node == null) return;

        if (caa.Text.Trim().Length > 0)
        {
            cdg.Add(NodeKey(b.Node));
            return;
        }

        if (cac.Remove(NodeKey(b.Node))) UiSet(Module.ExpandedKey, cac);
    }

    void TreeKeyDown(object a, KeyEventArgs b)
    {
        if (b.Control && b.KeyCode == Keys.Z)
        {
            UndoTree();
            b.Handled = true;
        }
    }

    void TreeNodeDoubleClick(object a, TreeNodeMouseClickEventArgs b)
    {
        if (b.Button == MouseButtons.Left && b.Node?.Tag is SessionInfo session)
            OpenSessions(new[] { session });
    }

    void TreeNodeClick(object a, TreeNodeMouseClickEventArgs b)
    {
        if (b.Button != MouseButtons.Right) return;

        // A right-click selects the node only if it is not already selected, so an existing
        // multi-selection survives.
        if (b.Node != null && !cab.IsNodeSelected(b.Node)) cab.SelectedNode = b.Node;
        TreeMenu(b.Node)?.Show(cab, b.Location);
    }

    void TreeMouseUp(object a, MouseEventArgs b)
    {
        // A right-click on empty tree space opens the menu with no node.
        if (b.Button == MouseButtons.Right && cab.GetNodeAt(b.Location) == null)
            TreeMenu(null)?.Show(cab, b.Location);
    }

    void TreeItemDrag(object a, ItemDragEventArgs b)
    {
        if (b.Item is TreeNode node && node.Tag is SessionInfo)
            DoDragDrop(node, DragDropEffects.Move);
    }

    void TreeDragOver(object a, DragEventArgs b)
    {
        b.Effect = DropTarget(b).HasValue ? DragDropEffects.Move : DragDropEffects.None;
    }

    void TreeDragDrop(object a, DragEventArgs b)
    {
        // The drop is applied only when a session node is dropped on a valid target.
        if (b.Data?.GetData(typeof(TreeNode)) is not TreeNode node || node.Tag is not SessionInfo session ||
            DropTarget(b) is not { } target) return;

        bzx.Assign(session.Id, target.Item1);
        SaveThreads();
        RefreshTree(session.Id, false);
    }

    #endregion

    bool IsClaudeExe(string path)
    {
        return string.Equals(path, bzw.ExePath, StringComparison.OrdinalIgnoreCase);
    }

    void ǂʘʘǁ(string id)
    {
        ReloadSessions();
        RefreshTree(id, false);
    }

    internal static bool cez(string w)
    {
        // The text from index 3 on is matched, ignoring case, against the first item of each ccw
        // entry.
        return w.StartsWith(Module.CommandPrefix, StringComparison.OrdinalIgnoreCase) &&
            ccw.Any(f => f.Item1.Equals(w[3..], StringComparison.OrdinalIgnoreCase));
    }

    bool ShowsSession(SessionPage page)
    {
        return page.Visible && page.SessionId is { } id && bzz.ContainsKey(id);
    }

    SessionInfo SessionOf(SessionPage page)
    {
        // The session id must be present in bzz, or the indexer throws. ShowsSession checks this.
        return bzz[page.SessionId];
    }

    void ShowScanProgress((int, int) counts)
    {
        // A toast appears only when the total is over 20.
        if (counts.Item2 > 20)
            PuckToast($"{Module.CountPrefix}{counts.Item1}{Module.CountOf}{counts.Item2}{Module.CountSuffix}");
    }

    DateTime LastWrite(string id)
    {
        return bzz[id].LastWrite;
    }
}
