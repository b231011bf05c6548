/*
 * Builds the Work window in one constructor that reads saved settings, lays out a ribbon of
 * grouped buttons, places a filterable session tree on the left and a dock area on the right, and
 * wires the timers, dock events and tree events to handlers in the rest of the partial class. Each
 * saved setting is read before the control that shows it is created, so toggles start checked to
 * match stored values, and the click handlers write the new value back when it changes. The dock
 * manager is created only after the split container holds its host control. The main session page
 * is attached before dock events are hooked. Sessions load, the layout is restored and watchers
 * start only near the end, once every control and handler exists, and the last step reports in the
 * status bar whether the Claude executable was found.
 */
using System.Diagnostics;
using System.Text.Json;
using Lorledor.UI;

namespace Lorledor.Work;

public sealed partial class WorkForm : StratumRibbonForm, IWorkHost
{
    /// <summary>
    /// The constructor reads its ExePath and Version at the very end to choose the opening status
    /// message.
    /// </summary>
    readonly ClaudeRunner claude = new();
    List<SessionInfo> sessions = [];
    Dictionary<string, SessionInfo> sessionsByKey = new();
    readonly StratumTextBox filterBox = new() { Dock = DockStyle.Top, PlaceholderText = "Filter by title or folder/id" };
    /// <summary>
    /// MultiSelect is on, so handlers such as the grey toggle read tree.SelectedNodes instead of a
    /// single selected node.
    /// </summary>
    readonly StratumTree tree = new() { Dock = DockStyle.Fill, HideSelection = false, AllowDrop = true, MultiSelect = true,
        KeepSideways = true };
    readonly WordIndex titleIndex = new();
    Dictionary<string, int> nodeCounts = new();
    string currentKey = Module.Text(74);
    readonly StratumButton groupButton = new() { Text = "Group", AutoSize = true, CheckOnClick = true, Dock = DockStyle.Right };
    readonly List<(string Arg, Action Run)> treeUndo = [];

    /// <summary>
    /// The constructor replaces this default with the stored grow mode, but only when the stored
    /// value is one of the two other accepted modes.
    /// </summary>
    string growMode = Module.Text(1875);

    /// <summary>
    /// Each grow mode argument is paired with its ribbon button. The constructor adds exactly three
    /// entries, and only the one that matches growMode starts checked.
    /// </summary>
    readonly List<(string Arg, StratumRibbonButton Button)> growButtons = [];
    /// <summary>
    /// Defaults to on. The constructor turns it off only when the stored setting equals one
    /// specific value, so a missing or empty setting leaves it on.
    /// </summary>
    public bool RecapOn { get; private set; } = true;
    public bool ChaptersOn { get; private set; } = true;
    /// <summary>
    /// Default chapter pane height. A stored value replaces it after clamping to 120..600: a stored
    /// 800 becomes 600, a stored 50 becomes 120, and text that does not parse keeps 220.
    /// </summary>
    int chapterHeight = 220;
    bool layoutPending = true;

    /// <summary>
    /// Hosts the dock manager and sits in the right pane of the split container built in the
    /// constructor.
    /// </summary>
    readonly System.Windows.Forms.ContainerControl dockHost = new() { Dock = DockStyle.Fill };

    /// <summary>
    /// Maps each dock panel to the session page it shows. The main panel is registered here in the
    /// constructor.
    /// </summary>
    readonly Dictionary<StratumDockPanel, SessionPage> sessionPages = [];
    readonly ChangesPanel changesPanel = new();
    readonly ConnectorsPanel connectorsPanel = new();
    readonly PluginsPanel pluginsPanel = new();
    readonly RemotePanel remotePanel = new();
    readonly ArtifactsPanel artifactsPanel = new();
    readonly WorktreesPanel worktreesPanel = new();
    readonly CiPanel ciPanel = new();
    /// <summary>
    /// Keys are compared without regard to case. The constructor fills this from stored lines keyed
    /// by Remote.Norm of each folder, so a later line for the same normalized folder replaces an
    /// earlier one.
    /// </summary>
    readonly Dictionary<string, CiWatchEntry> ciWatches = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The interval is in milliseconds, so CiTick fires once a minute after the constructor starts
    /// the timer.
    /// </summary>
    readonly System.Windows.Forms.Timer ciTimer = new() { Interval = 60000 };
    /// <summary>
    /// Internal delegates that default to CiWatch methods, so code in the same assembly can swap
    /// the CI source. Failed-log requests always pass 150 as the third argument.
    /// </summary>
    internal Func<string, Task<(PrState, string)>> CiSource = CiWatch.ReadAsync;
    internal Func<string, long, Task<string>> CiLog = (f, id) => CiWatch.FailedLogAsync(f, id, 150);
    readonly Dictionary<string, string> ciLastSeen = new();
    /// <summary>
    /// Fires PollTick every five seconds.
    /// </summary>
    readonly System.Windows.Forms.Timer pollTimer = new() { Interval = 5000 };

    /// <summary>
    /// Filled with exactly three entries, one per thread state offered in the ribbon.
    /// </summary>
    readonly List<(ThreadState State, StratumRibbonButton Button)> stateButtons = [];
    /// <summary>
    /// One entry per ClaudeRunner.Modes item, paired with its argument so the right button can be
    /// found by mode.
    /// </summary>
    readonly List<(string Arg, StratumRibbonButton Button)> modeButtons = [];
    /// <summary>
    /// Fires RefreshTick once a minute.
    /// </summary>
    readonly System.Windows.Forms.Timer refreshTimer = new() { Interval = 60000 };
    /// <summary>
    /// Overwritten in the constructor by the stored mode, but only when that mode is non-empty and
    /// known to ClaudeRunner.Modes.
    /// </summary>
    string permissionMode = Module.Text(793);

    readonly System.Collections.Generic.HashSet<string> pendingRebuilds = new();
    Dictionary<string, ScheduleRun> scheduleRuns = [];
    HashSet<string> scheduleOn = new(),
        scheduleHeld = new(),
        scheduleSources = new();
    /// <summary>
    /// One entry per kind in scheduleKinds, keyed by the kind argument.
    /// </summary>
    readonly List<(string Arg, StratumRibbonButton Button)> scheduleButtons = [];
    List<string> tickBatch = [];
    /// <summary>
    /// Folder paths are compared without regard to case.
    /// </summary>
    HashSet<string> openedFolders = new(StringComparer.OrdinalIgnoreCase);
    readonly HashSet<string> seenRows = [];
    string unreadAnchor = Module.Text(74);
    /// <summary>
    /// Fires WatchTick every two seconds and is started in the constructor.
    /// </summary>
    readonly System.Windows.Forms.Timer watchTimer = new() { Interval = 2000 };
    /// <summary>
    /// The constructor only hooks its Tick and does not start it, so DebounceTick runs only after
    /// something else starts this timer.
    /// </summary>
    readonly System.Windows.Forms.Timer debounceTimer = new() { Interval = 280 };

    List<BgSession> backgroundSessions = [];
    Dictionary<string, BgSession> backgroundById = new();
    readonly Dictionary<string, long> backgroundSizes = new();
    readonly Dictionary<string, (DateTime, bool)> backgroundSeen = new();

    internal List<string> CiTold { get; } = [];
    internal List<string> CiSent { get; } = [];

    readonly List<StratumDockPanel> panelOrder = [];
    internal List<string> LastPagesOpened { get; private set; } = [];
    readonly Dictionary<StratumDockPanel, FilePage> filePages = new();
    readonly Dictionary<StratumDockPanel, BrowserPage> browserPages = new();
    readonly Dictionary<StratumDockPanel, TerminalPage> terminalPages = new();
    readonly Dictionary<string, string> pageTitles = new();
    Dictionary<string, long> modelUsage = new();
    /// <summary>
    /// Defaults used when the stored count or depth does not parse. Any parsed integer is taken as
    /// it stands, with no range check.
    /// </summary>
    int recentCount = 100;
    int recentDepth = 4;
    // Set and read by the constructor and the handlers it wires.
    SessionPage activePage;
    StratumRibbonButton viewButton, altViewButton, openFileButton, closeActiveButton, layoutButton, fastButton, chromeButton;
    /// <summary>
    /// unreadOnly, groupByThread and altView are read from settings in the constructor.
    /// iconsMissing becomes true if any of the four tree icons fails to load.
    /// </summary>
    bool unreadOnly, groupByThread, altView, iconsMissing;
    Image? rootIcon, folderIcon, sessionIcon, leafIcon;
    string? restoreFolder, restoreSession;
    int? restoreLine;
    string chatState;
    /// <summary>One Schedule button per kind of run a schedule can make.</summary>
    static readonly (string Arg, string Label, string Tip)[] scheduleKinds = [.. Schedule.Allowed.Select(m => (m, m, "A " + m + " schedule"))];

    /// <summary>
    /// Order matters throughout: settings come before the controls that show them, controls come
    /// before the handlers that touch them, and loading and restoring come last.
    /// </summary>
    public WorkForm()
    {
        chatState = ReadChatState();
        // Mode survives launches; an unknown value reads as the default mode.
        string m = ReadSetting(Module.Text(1876));
        // The list pattern [_, ..] matches a non-empty string, so an empty setting or one naming
        // no mode in ClaudeRunner.Modes falls back to the default.
        permissionMode = m is [_, ..] && ClaudeRunner.Modes.Any(x => x.Item1 == m) ? m : Module.Text(793);
        Text = StratumVersion.Title("Work");
        // The handler is kept in a local so the same delegate instance can be removed from the
        // static StratumLicensing.Changed event when the form closes.
        EventHandler licenceChanged = OnLicenceChanged;
        StratumLicensing.Changed += licenceChanged;
        FormClosed += (_, _) => StratumLicensing.Changed -= licenceChanged;
        ClientSize = new Size(1320, 860);
        // SizeFromClientSize adds the window's border and title bar, so the minimum keeps at least
        // a 900 by 600 client area.
        MinimumSize = SizeFromClientSize(new Size(900, 600));
        StartPosition = FormStartPosition.CenterScreen;
        StratumRibbonPage ribbon = Ribbon.AddPage("Work");
        StratumRibbonGroup session = ribbon.AddGroup("Session");
        session.FoldOrder = 2;
        session.AddButton("New chat", NewChatClick, true);
        worktreeButton = session.AddButton("Worktree", WorktreeClicked, true);
        session.AddButton("New & grow", NewAndGrowClick, true);
        session.AddButton("Resume", ResumeClick, true);
        session.AddButton("Fork", ForkClick, true);
        session.AddButton("Grow", GrowClick, true);
        compactButton = session.AddButton("Compact host", CompactHostClick, true);
        compactButton.ToolTip = "Mechanically removes stale host tool output from the current Claude session so long chats stop response-idling without context loss";
        autoCompactButton = session.AddButton("Auto-compact", AutoCompactClick, true);
        autoCompactButton.ToolTip = "Promise not to compact the in-memory chat context while Work is open; use Compact host for explicit mechanical cleanup";
        // Auto-compact starts on only when the stored setting equals State.Yes, and any other
        // value starts it off.
        ApplyAutoCompact(ReadSetting(Store.AutoCompact) == State.Yes);
        deskAwakeButton = session.AddButton("Desk awake", DeskAwakeClick, true);
        deskAwakeButton.ToolTip = "Restart or reconnect the desk listeners: sleep and work capture while the lid is down, and background sessions while you work elsewhere";

        rootIcon = LoadIcon(Module.Text(1889), out bool found);
        // Each out flag is ORed into iconsMissing, so one missing icon out of the four is enough
        // to set it.
        iconsMissing = !found;
        folderIcon = LoadIcon(Module.Text(1890), out found);
        iconsMissing |= !found;
        sessionIcon = LoadIcon(Module.Text(1891), out found);
        iconsMissing |= !found;
        leafIcon = LoadIcon(Module.Text(1892), out found);
        iconsMissing |= !found;
        PrepareTree();
        groupByThread = ReadSetting(Module.Text(1869)) == Module.Text(553);
        unreadOnly = ReadSetting(Module.Text(1893)) == Module.Text(553);

        StratumRibbonGroup view = ribbon.AddGroup(Module.Text(1894));
        view.FoldOrder = 1;
        viewButton = view.AddButton(Module.Text(1895), ViewButtonClick, true);
        viewButton.ToolTip = Module.Text(1896);
        altView = ReadSetting(Module.Text(1897)) == Module.Text(553);
        altViewButton = view.AddButton(Module.Text(1898), AltViewClick, true);
        altViewButton.Checked = altView;
        altViewButton.ToolTip = Module.Text(1899);
        // Declared before it is assigned so the lambda can refer to the button. The lambda only
        // runs on click, after the assignment has finished. The chapters, notify, awake and
        // pages buttons use the same pattern.
        StratumRibbonButton unreadButton = null;
        unreadButton = view.AddButton(Module.Text(1900), (_, _) =>
        {
            unreadOnly = !unreadOnly;
            unreadButton.Checked = unreadOnly;
            // The new state is stored first, and then the tree is rebuilt so it hides or shows
            // read rows straight away.
            WriteSetting(Module.Text(1893), unreadOnly ? Module.Text(553) : Module.Text(74));
            RefreshTree(null, false);
        }, true);
        unreadButton.Checked = unreadOnly;
        unreadButton.ToolTip = Module.Text(1901);
        // One toggle per filter token MatchesFilters knows; a typed token checks its toggle too.
        foreach (string tok in new[] { "running", "worked", "unread", "unanswered", "orphaned" })
            filterButtons.Add((tok, view.AddButton(tok, (_, _) => ToggleFilter(tok), true)));

        string savedGrow = ReadSetting(Module.Text(1902));
        // Any stored value other than the two accepted alternatives, including an empty one, falls
        // back to the default grow mode.
        growMode = savedGrow == Module.Text(1903) || savedGrow == Module.Text(57) ? savedGrow : Module.Text(1875);
        foreach (var (arg, label, tip) in new[]
        {
            (Module.Text(1875), Module.Text(1904), Module.Text(1905)),
            (Module.Text(1903), Module.Text(1906), Module.Text(1907)),
            (Module.Text(57), Module.Text(899), Module.Text(1908)),
        })
        {
            string k = arg;
            // k is captured by the click lambda, so each button sets its own mode.
            StratumRibbonButton b = view.AddButton(label, (_, _) => SetGrowMode(k), true);
            b.ToolTip = tip;
            b.Checked = k == growMode;
            growButtons.Add((k, b));
        }

        StratumRibbonGroup schedule = ribbon.AddGroup(Module.Text(1053));
        schedule.FoldOrder = 3;
        foreach (var (arg, label, tip) in scheduleKinds)
        {
            string w = arg;
            StratumRibbonButton b = schedule.AddButton(label, (_, _) => StartSchedule(w), false);
            // The tooltip is the kind's base tip, joined with the kind name between two fixed
            // pieces of text.
            b.ToolTip = tip + Module.Text(1909) + w + Module.Text(1910);
            scheduleButtons.Add((w, b));
        }

        RecapOn = ReadSetting(Module.Text(776)) != Module.Text(1106);
        // Keeps the ribbon button and the title-bar recapItem in step. recapItem is assigned
        // further down, which is fine because this lambda runs only on click, after the
        // constructor has finished.
        recapButton = view.AddButton(Module.Text(808), (_, _) =>
        {
            RecapOn = !RecapOn;
            recapButton.Checked = RecapOn;
            recapItem.Checked = RecapOn;
            WriteSetting(Module.Text(776), RecapOn ? Module.Text(74) : Module.Text(1106));
        }, true);
        recapButton.Checked = RecapOn;
        recapButton.ToolTip = Module.Text(1911);

        ChaptersOn = ReadSetting(Module.Text(1912)) != Module.Text(1106);
        chapterHeight = int.TryParse(ReadSetting(Module.Text(1913)), out int height) ? Math.Clamp(height, 120, 600) : 220;
        StratumRibbonButton chaptersButton = null;
        chaptersButton = view.AddButton(Module.Text(1914), (_, _) =>
        {
            ChaptersOn = !ChaptersOn;
            chaptersButton.Checked = ChaptersOn;
            WriteSetting(Module.Text(1912), ChaptersOn ? Module.Text(74) : Module.Text(1106));
            // The new visibility is pushed to every page ChapterPages returns, each at the current
            // chapterHeight.
            foreach (SessionPage page in ChapterPages())
                page.ShowChapters(ChaptersOn, chapterHeight);
        }, true);
        chaptersButton.Checked = ChaptersOn;
        chapterHeightButton = view.AddButton(Module.Text(1915), ChapterHeightClick, true);
        chapterHeightButton.ToolTip = Module.Text(1916);
        chaptersButton.ToolTip = Module.Text(1917);

        StratumRibbonButton notifyButton = null;
        StratumRibbonButton awakeButton = null;
        notifyButton = view.AddButton(Module.Text(1918), (_, _) =>
        {
            // Writes the opposite of the current NotifyOn value, then reads NotifyOn again to set
            // the check mark, so the button shows whatever NotifyOn reports after the write.
            WriteSetting(Module.Text(2295), NotifyOn ? Module.Text(1106) : Module.Text(74));
            notifyButton.Checked = NotifyOn;
        }, true);
        notifyButton.Checked = NotifyOn;
        notifyButton.ToolTip = Module.Text(1919);
        awakeButton = view.AddButton(Module.Text(1920), (_, _) =>
        {
            WriteSetting(Module.Text(2296), AwakeOn ? Module.Text(1106) : Module.Text(74));
            awakeButton.Checked = AwakeOn;
            // After the stored flag flips, HoldAwake runs so the new setting takes effect without
            // waiting.
            HoldAwake();
        }, true);
        awakeButton.Checked = AwakeOn;
        awakeButton.ToolTip = Module.Text(1921);
        StratumRibbonButton pagesButton = null;
        pagesButton = view.AddButton(Module.Text(1922), (_, _) =>
        {
            WriteSetting(Module.Text(2206), PagesOn ? Module.Text(1106) : Module.Text(74));
            pagesButton.Checked = PagesOn;
        }, true);
        pagesButton.Checked = PagesOn;
        pagesButton.ToolTip = Module.Text(1923);

        StratumRibbonGroup states = ribbon.AddGroup(Module.Text(1924));
        foreach (var (state, label) in new[]
        {
            (ThreadState.InProgress, Module.Text(1925)),
            (ThreadState.WaitingOnYou, Module.Text(1926)),
            (ThreadState.Finished, Module.Text(1927)),
        })
        {
            // st is the value captured by this button's lambda, so each button filters by its own
            // state.
            ThreadState st = state;
            stateButtons.Add((state, states.AddButton(label, (_, _) => FilterByState(st), true)));
        }
        // The grey, pin and read buttons act on the tree selection, as the state buttons do.
        greyToggle.Click += (_, _) => { if (tree.SelectedNodes.FirstOrDefault(n => n.Tag is WorkThread) is { } node) ToggleRankGreyed(node); };
        pinToggle.Click += (_, _) => TogglePinned();
        readToggle.Click += (_, _) => ToggleRead();
        // The three toggles join the state group's items, so they sit beside the state filter
        // buttons.
        foreach (var b in new[] { greyToggle, pinToggle, readToggle }) states.Items.Add(b);

        StratumRibbonGroup panels = ribbon.AddGroup(Module.Text(1928));
        panels.FoldOrder = 8;
        panels.AddButton("Tab name…", TabNameClick, true);
        openFileButton = panels.AddButton("Open file…", OpenFileClick, true);
        openFileButton.ToolTip = "Open a file in a new tab: markdown as a Stratum manual, text as plain text, anything else alongside (Ctrl+O)";
        closeActiveButton = panels.AddButton("Close active tab", CloseActiveClick, true);
        // Starts disabled. Presumably another handler enables it once a closable tab is active.
        closeActiveButton.Enabled = false;
        panels.AddButton("Clean up", CleanUpClick, true);
        panels.AddButton(Module.Text(1931), ChangesClick, true);
        panels.AddButton(Module.Text(1932), ConnectorsClick, true).ToolTip = Module.Text(1933);
        panels.AddButton(Module.Text(1934), PluginsClick, true).ToolTip = Module.Text(1935);
        panels.AddButton(Module.Text(1936), BackgroundClick, true).ToolTip = Module.Text(1937);
        panels.AddButton(Module.Text(1938), RemoteClick, true).ToolTip = Module.Text(1939);
        panels.AddButton(Module.Text(1940), MorePanelClick, true).ToolTip = Module.Text(1941);
        panels.AddButton(Module.Text(1942), SidePanelClick, true).ToolTip = Module.Text(1943);
        panels.AddButton(Module.Text(1944), ToolPanelClick, true).ToolTip = Module.Text(1945);
        panels.AddButton(Module.Text(291), SessionPanelClick, true).ToolTip = Module.Text(1946);
        panels.AddButton(Module.Text(1947), ArtifactsClick, true).ToolTip = Module.Text(1948);
        panels.AddButton(Module.Text(1949), WorktreesClick, true).ToolTip = Module.Text(1950);
        panels.AddButton(Module.Text(1951), CiClick, true).ToolTip = Module.Text(1952);
        layoutButton = panels.AddButton(Module.Text(1953), LayoutClick, true);

        StratumRibbonGroup modes = ribbon.AddGroup(Module.Text(1954));
        modes.FoldOrder = 6;
        foreach (var (arg, label, tip) in ClaudeRunner.Modes)
        {
            string md = arg;
            StratumRibbonButton b = modes.AddButton(label, (_, _) => SetMode(md), true);
            b.ToolTip = tip;
            modeButtons.Add((arg, b));
        }

        StratumRibbonGroup pickers = ribbon.AddGroup(Module.Text(1955));
        pickers.FoldOrder = 10;
        // PickOnly on both pickers limits the choice to the listed entries.
        modelPicker = pickers.AddEditor(Module.Text(1955), StratumEditorKind.ComboBox, 160, null, ModelPicked);
        modelPicker.PickOnly = true;
        effortPicker = pickers.AddEditor(Module.Text(1956), StratumEditorKind.ComboBox, 160, null, EffortPicked);
        effortPicker.PickOnly = true;
        fastButton = pickers.AddButton(Module.Text(1957), FastClick, false);
        chromeButton = pickers.AddButton(Module.Text(1582), ChromeClick, false);
        updateButton = ribbon.AddGroup(Module.Text(1958)).AddButton(Module.Text(1959), MiscClick, true);

        var themeItem = new StratumRibbonButton(Module.Text(1960)) { ImageName = Module.Text(1961), ToolTip = Module.Text(1962) };
        themeItem.Click += (_, _) => StratumThemeChoice.ShowMenu();
        Ribbon.TitleBarItems.Add(themeItem);
        // Starts checked from RecapOn and shares its state with recapButton. Both click paths
        // update the flag.
        recapItem = new StratumRibbonButton(Module.Text(1963)) { ImageName = Module.Text(776), ToolTip = Module.Text(1964), Checked = RecapOn };
        recapItem.Click += TitleRecapClick;
        Ribbon.TitleBarItems.Add(recapItem);
        var usageItem = new StratumRibbonButton(Module.Text(1965)) { ImageName = Module.Text(1966), ToolTip = Module.Text(1967) };
        usageItem.Click += UsageTitleClick;
        Ribbon.TitleBarItems.Add(usageItem);
        // The field is assigned before UpdateUsageTitle runs, so that call can already reach the
        // title-bar button.
        usageTitleButton = usageItem;
        UpdateUsageTitle();

        var treeHost = new Panel { Dock = DockStyle.Fill };
        treeHost.Controls.Add(tree);
        var filterRow = new Panel { Dock = DockStyle.Top, Height = filterBox.Height };
        filterRow.Controls.Add(filterBox);
        filterRow.Controls.Add(groupButton);
        // groupButton is added after filterBox and docks Right first. Switching filterBox to Fill
        // then lets it take the rest of the row.
        filterBox.Dock = DockStyle.Fill;
        groupButton.Checked = groupByThread;
        new ToolTip().SetToolTip(groupButton, Module.Text(1968));
        groupButton.CheckedChanged += GroupToggled;
        // WinForms docks the last added control first, so filterRow claims the top of treeHost and
        // the tree fills what remains below it.
        treeHost.Controls.Add(filterRow);
        // FixedPanel.Panel1 keeps the tree pane's width fixed when the window is resized, so only
        // the dock area grows or shrinks.
        split = new SplitContainer { Dock = DockStyle.Fill, FixedPanel = FixedPanel.Panel1 };
        split.Panel1.Controls.Add(treeHost);
        split.Panel2.Controls.Add(dockHost);
        var body = new Panel { Dock = DockStyle.Fill };
        body.Controls.Add(split);
        Controls.Add(body);

        // The dock manager lays its panels out inside dockHost, which already sits in the split's
        // right pane.
        dock = new StratumDockManager { Form = dockHost };
        mainPage = new SessionPage(this, false);
        mainPanel = dock.AddPanel(StratumDockingStyle.Fill, mainPage, Module.Text(291));
        mainPanel.Name = Module.Text(1196);
        mainPanel.Hint = Module.Text(1969);
        // The main session panel fills the dock area and cannot be closed. It is registered in
        // sessionPages like any other session page.
        mainPanel.Options.ShowCloseButton = false;
        sessionPages[mainPanel] = mainPage;

        changesDock = dock.AddPanel(StratumDockingStyle.Right, changesPanel, Module.Text(1931));
        changesDock.Name = Module.Text(1970);
        changesDock.Hint = Module.Text(1971);
        // LogicalToDeviceUnits scales the 460-unit width to the screen's DPI. This panel stays
        // visible, while the side panels after it are hidden at start.
        changesDock.Width = LogicalToDeviceUnits(460);

        connectorsDock = dock.AddPanel(StratumDockingStyle.Right, connectorsPanel, Module.Text(1932));
        connectorsDock.Name = Module.Text(1972);
        connectorsDock.Hint = Module.Text(1973);
        connectorsDock.Width = LogicalToDeviceUnits(460);
        connectorsDock.Hide();

        pluginsDock = dock.AddPanel(StratumDockingStyle.Right, pluginsPanel, Module.Text(1934));
        pluginsDock.Name = Module.Text(1974);
        pluginsDock.Hint = Module.Text(1975);
        pluginsDock.Width = LogicalToDeviceUnits(460);
        pluginsDock.Hide();

        // The background panel's three events are hooked just after it is docked.
        backgroundPanel = new BackgroundPanel(BackgroundFolder);
        backgroundDock = dock.AddPanel(StratumDockingStyle.Right, backgroundPanel, Module.Text(1936));
        backgroundDock.Name = Module.Text(187);
        backgroundDock.Hint = Module.Text(1976);
        backgroundDock.Width = LogicalToDeviceUnits(460);
        backgroundDock.Hide();
        backgroundPanel.OpenRequested += OpenBackground;
        backgroundPanel.NewRequested += NewBackground;
        backgroundPanel.Changed += BackgroundChanged;

        remoteDock = dock.AddPanel(StratumDockingStyle.Right, remotePanel, Module.Text(1938));
        remoteDock.Name = Module.Text(505);
        remoteDock.Hint = Module.Text(1977);
        remoteDock.Width = LogicalToDeviceUnits(460);
        remoteDock.Hide();
        remotePanel.Exe = ClaudeExe;
        remotePanel.Mode = CurrentMode;
        remotePanel.Licensed = IsLicensed;
        remotePanel.ChoiceFor = ChoiceFor;
        remotePanel.MadeHere = SessionsMadeIn;
        remotePanel.WorktreeFor = HasWorktree;
        // The panel above is handed form members it calls back into. Its two change events are
        // then routed back to the form.
        remotePanel.IndexChanged += RemoteIndexChanged;
        remotePanel.ServersChanged += RemoteServersChanged;

        artifactsDock = dock.AddPanel(StratumDockingStyle.Right, artifactsPanel, Module.Text(1947));
        artifactsDock.Name = Module.Text(76);
        artifactsDock.Hint = Module.Text(1978);
        artifactsDock.Width = LogicalToDeviceUnits(460);
        artifactsDock.Hide();
        artifactsPanel.SessionsFor = ArtifactSessions;
        artifactsPanel.OpenInBrowser = OpenArtifactInBrowser;
        artifactsPanel.OpenAsFile = OpenArtifactAsFile;
        // The whole-thread scope is restored from settings, and every later scope change is
        // written straight back.
        artifactsPanel.WholeThread = ReadSetting(Module.Text(1979)) == Module.Text(553);
        artifactsPanel.ScopeChanged += on => WriteSetting(Module.Text(1979), on ? Module.Text(553) : Module.Text(74));

        worktreesDock = dock.AddPanel(StratumDockingStyle.Right, worktreesPanel, Module.Text(1949));
        worktreesDock.Name = Module.Text(1868);
        worktreesDock.Hint = Module.Text(1980);
        worktreesDock.Width = LogicalToDeviceUnits(460);
        worktreesDock.Hide();
        worktreesPanel.SessionsIn = SessionsInFolder;
        worktreesPanel.OpenSession = OpenWorktreeSession;
        worktreesPanel.OpenTerminalAt = OpenTerminalAt;
        worktreesPanel.Busy = IsFolderBusy;
        worktreesPanel.Changed += WorktreesChanged;

        ciDock = dock.AddPanel(StratumDockingStyle.Right, ciPanel, Module.Text(1951));
        ciDock.Name = Module.Text(1981);
        ciDock.Hint = Module.Text(1982);
        ciDock.Width = LogicalToDeviceUnits(460);
        ciDock.Hide();
        ciPanel.Read = ReadCi;
        ciPanel.LogOf = CiLogOf;
        ciPanel.EntryFor = CiEntryFor;
        ciPanel.SetWatch = SetCiWatch;
        ciPanel.SetAutoFix = SetCiAutoFix;
        ciPanel.Fix = FixCi;
        // Stored watches are kept one per line. Blank lines are dropped, and any line FromLine
        // rejects with null is skipped.
        foreach (string line in ReadSetting(Module.Text(1983)).Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            CiWatchEntry entry = CiWatchEntry.FromLine(line);
            if (entry != null)
                ciWatches[Remote.Norm(entry.Folder)] = entry;
        }
        ciTimer.Tick += CiTick;
        // The timer starts only after the stored watches are loaded, so the first CiTick already
        // sees them.
        ciTimer.Start();

        // activePage points at the main page before AttachPage runs and before any dock event can
        // change it.
        activePage = mainPage;
        mainPage.TitleChanged += MainTitleChanged;
        // Restored before AttachPage, so the page can use the stored recent count and depth when
        // it attaches.
        recentCount = int.TryParse(ReadSetting(Module.Text(1984)), out int count) ? count : 100;
        recentDepth = int.TryParse(ReadSetting(Module.Text(1985)), out int depth) ? depth : 4;
        AttachPage(mainPage, null);
        // MainTitleChanged is hooked before AttachPage and PageTitleChanged after it, so both
        // handlers receive later title changes.
        mainPage.TitleChanged += PageTitleChanged;
        dock.ClosingPanel += DockClosingPanel;
        dock.ClosedPanel += DockClosedPanel;
        dock.ActivePanelChanged += DockActivePanelChanged;
        dock.EndDocking += DockEndDocking;
        dock.EndSizing += DockEndSizing;
        dock.VisibilityChanged += DockVisibilityChanged;
        dock.ActiveChildChanged += DockActiveChildChanged;
        dock.TabOrderChanged += DockTabOrderChanged;
        FormClosing += WorkFormClosing;
        ResizeEnd += WorkFormResizeEnd;

        var statusBar = new StratumStatusBar { Dock = DockStyle.Bottom };
        statusText = statusBar.AddPanel(Module.Text(1986), false);
        statusDetail = statusBar.AddPanel(Module.Text(74), true);
        // Three usage bars share one status bar, and each gets its own label.
        firstUsage = new WorkForm.UsageBar(statusBar, Module.Text(1987));
        secondUsage = new WorkForm.UsageBar(statusBar, Module.Text(1988));
        thirdUsage = new WorkForm.UsageBar(statusBar, Module.Text(1989));
        Controls.Add(statusBar);

        // Load and Shown fire only after the constructor returns, so their handlers see the fully
        // built window.
        Load += WorkFormLoad;
        split.SplitterMoved += SplitMoved;
        Shown += WorkFormShown;
        refreshTimer.Tick += RefreshTick;
        watchTimer.Tick += WatchTick;
        watchTimer.Start();
        debounceTimer.Tick += DebounceTick;
        tree.NodeImage = NodeImageOf;
        refreshTimer.Start();
        pollTimer.Tick += PollTick;
        pollTimer.Start();
        FormClosed += WorkFormClosed;
        filterBox.Text = ReadSetting(Module.Text(1990));
        // The saved filter text is set before TextChanged is hooked, so restoring it does not
        // trigger FilterTextChanged.
        filterBox.TextChanged += FilterTextChanged;
        Build();

        string folder = ReadSetting(Module.Text(1991));
        // An empty stored folder or session key becomes null, which means there is nothing to
        // restore.
        restoreFolder = folder is [_, ..] ? folder : null;
        string sessionKey = ReadSetting(Module.Text(1992));
        restoreSession = sessionKey is [_, ..] ? sessionKey : null;
        // Only a positive parsed line number is kept. Zero, a negative number or text that does
        // not parse all give null.
        restoreLine = int.TryParse(ReadSetting(Module.Text(1993)), out int lineNo) && lineNo > 0 ? lineNo : null;

        tree.AfterSelect += TreeAfterSelect;
        tree.SelectedNodesChanged += TreeSelectionChanged;
        tree.AfterExpand += TreeAfterExpand;
        tree.AfterCollapse += TreeAfterCollapse;
        tree.KeyDown += TreeKeyDown;
        tree.NodeMouseDoubleClick += TreeNodeDoubleClick;
        tree.NodeMouseClick += TreeNodeClick;
        tree.MouseUp += TreeMouseUp;
        var levelTip = new StratumToolTip();
        TreeNode tipNode = null;
        tree.MouseMove += (_, e) =>
        {
            TreeNode node = tree.GetNodeAt(e.Location);
            // tipNode remembers the node under the mouse, so the tooltip is set only when the
            // pointer moves onto a different node, not on every move.
            if (node == tipNode)
                return;
            tipNode = node;
            levelTip.SetToolTip(tree, node == null ? null : TipOf(node));
        };
        tree.MouseLeave += (_, _) =>
        {
            // Clearing tipNode on leave makes the tip show again when the pointer comes back to
            // the same node.
            tipNode = null;
            levelTip.SetToolTip(tree, null);
        };
        tree.ItemDrag += TreeItemDrag;
        tree.DragOver += TreeDragOver;
        tree.DragDrop += TreeDragDrop;

        // Runs after the mode buttons exist, so the restored permission mode can be reflected on
        // them.
        SetMode(permissionMode);
        LoadSessions();
        UpdateStateButtons();
        RestoreLayout();
        // The returned task is not awaited, so the constructor goes on while the main page loads.
        mainPage.ShowAsync(null);
        // Usage counts are read from stored JSON. Invalid JSON is swallowed, and a null result is
        // replaced with an empty dictionary, so modelUsage is never null here.
        try
        {
            string json = ReadSetting(Module.Text(1994));
            if (json is [_, ..])
                modelUsage = JsonSerializer.Deserialize<Dictionary<string, long>>(json) ?? new();
        }
        catch (Exception)
        {
        }
        try
        {
            string json = ReadSetting(Module.Text(1995));
            if (json is [_, ..])
            {
                // Only the values of the stored map are remembered as models. Its keys are
                // ignored, and a parse failure is swallowed.
                foreach (var pair in JsonSerializer.Deserialize<Dictionary<string, string>>(json) ?? new())
                    RememberModel(pair.Value);
            }
        }
        catch (Exception)
        {
        }
        // ToList takes a snapshot of the keys before the loop, so every model with recorded usage
        // is remembered as well.
        foreach (string model in modelUsage.Keys.ToList())
            RememberModel(model);
        StartWatchers();
        // With no executable found, the constructor reports that and returns early. Everything
        // above it, including timers and watchers, is already running.
        if (claude.ExePath == null)
        {
            SetStatus(Module.Text(1996));
            return;
        }
        // The status shows the Claude version, adds an extra note when any other app copy is
        // found, and ends with a fixed suffix.
        SetStatus(Module.Text(1997) + claude.Version
            + (ClaudeRunner.AppCopies().Any(IsOtherCopy) ? Module.Text(1998) : Module.Text(74))
            + Module.Text(146));
    }
}
