using Lorledor.UI;

namespace Lorledor.Work;

public sealed partial class WorkForm : StratumRibbonForm, IWorkHost
{
  WorkIndex?           index;
  /// <summary>
  /// With the default comparer these sets are ordinal and case-sensitive, so paths that differ only
  /// in letter case are kept as separate entries.
  /// </summary>
  HashSet<string> greyedKeys = new HashSet<string>();
  HashSet<string> pinnedKeys = new HashSet<string>();
  HashSet<string> expandedKeys = new HashSet<string>();
  HashSet<string> hiddenKeys = new HashSet<string>();
  bool             dirty, saving;
  StratumRibbonButton compactButton, autoCompactButton, deskAwakeButton;
  bool             busy;
  readonly StratumRibbonButton usageTitleButton, chapterHeightButton, recapButton, recapItem;
  bool             usageStale;
  readonly StratumDockManager dock;
  readonly SessionPage        mainPage;
  readonly StratumDockPanel   mainPanel    = new StratumDockPanel("Works", DockSide.Left), changesDock = new StratumDockPanel("Changes", DockSide.Right), connectorsDock = new StratumDockPanel("Console", DockSide.Bottom);
  bool             missingPanel;
  readonly StratumDockPanel   pluginsDock = new StratumDockPanel("Setup", DockSide.Left);
  bool             connectorsDocked;
  readonly BackgroundPanel    backgroundPanel;
  readonly StratumDockPanel   backgroundDock = new StratumDockPanel("Update", DockSide.Left);
  bool             pluginsDocked;
  readonly StratumDockPanel   remoteDock = new StratumDockPanel("License", DockSide.Left);
  bool             ciDocked;
  readonly StratumDockPanel   artifactsDock    = new StratumDockPanel("Guide", DockSide.Left);
  bool             worktreesDocked;
  StratumRibbonButton? worktreeButton;
  readonly StratumDockPanel   worktreesDock  = new StratumDockPanel("Arms", DockSide.Left);
  bool             artifactsDocked;
  readonly StratumDockPanel   ciDock = new StratumDockPanel("Approvals", DockSide.Left);
  bool             changesDocked;
  readonly StratumRibbonButton webViewButton, diagramsButton;
  SessionPage           sessionPage => mainPage;
  readonly StratumStatusPanel statusText, statusDetail;
  readonly UsageBar           firstUsage, secondUsage, thirdUsage;
  string          devSummary = "";
  int             devRepeat;
  bool            showAll;
  Image[]?        busyFrames;
  Color           busyFramesTint;
  bool            flashing;
  string?         turnFolder, questionSource;
  int?            answeredCode;
  Font?           titleFont;
  /// <summary>
  /// The leading space and dash are part of the mark, so any test for it or removal of it must use
  /// this exact string.
  /// </summary>
  const string    archivedMark = " - ARCHIVED";
  int             expectedBuild;
  bool            buildMismatch;
  bool            pendingWebUps;
  bool            calledTools;
  internal Func<SessionPage, string, Task>? CiDeliver;
  List<string>?   shotQueue;
  bool            shotPrompting;

  readonly SplitContainer    split;
  bool                 sideSeqQueued;
  StratumRibbonButton? pasteButton;
  StratumRibbonButton? cancelButton;
  /// <summary>The newer release the update server offers (foundUpdate); a window test reads it by this name.</summary>
  StratumUpdateInfo?   cei;
  StratumLicenceDialog? licenceDialog;
  StratumRibbonEditor? modelPicker, effortPicker;
  StratumRibbonButton? buildButton, agentButton;
  bool                skipSnap;

  internal const string StillWorks = "The tree, reading every conversation, Words, Find, and the Changes panel keep working. Sending to Claude, side, background and scheduled sessions, Remote and Write message need a licence.";

  NotifyIcon? trayIcon;
  /// <summary>
  /// SendMessage is synchronous and blocks until the target window has handled the message.
  /// </summary>
  [System.Runtime.InteropServices.DllImport("user32.dll")]
  static extern nint SendMessage(nint hWnd, int msg, nint wParam, nint lParam);
  /// <summary>
  /// PrintWindow asks the window to draw itself into the given device context, so it can capture a
  /// window that is covered by others.
  /// </summary>
  [System.Runtime.InteropServices.DllImport("user32.dll")]
  static extern bool PrintWindow(nint hwnd, nint hdc, uint flags);
  /// <summary>
  /// The execution-state request is tied to the calling thread and is dropped when that thread
  /// exits, so setting and clearing should happen on the same long-lived thread.
  /// </summary>
  [System.Runtime.InteropServices.DllImport("kernel32.dll")]
  static extern uint SetThreadExecutionState(uint flags);
  /// <summary>
  /// These are the Win32 execution-state flags. Passing both keeps the system from sleeping until a
  /// later call passes esContinuous alone, which clears the request. The display may still turn
  /// off.
  /// </summary>
  const uint esContinuous = 0x80000000, esSystemRequired = 0x00000001;
  bool keepAwake;
  bool softLaptop;
  SessionPage? trayTarget;

  // The work index, read on first use.
  WorkIndex workIndex => index ??= LoadIndex();
  bool searching => filterBox.Text.Trim().Length > 0;
  ref StratumUpdateInfo? foundUpdate => ref cei;
  // Fields only the other pieces use.
  int findTick;
  HashSet<string> archivedIds = new();
  StratumRibbonButton? updateButton;
  bool refreshingWorking;
  bool remoteShown = ReadSetting(State.RemoteShown) == State.Yes, backgroundShown = ReadSetting(State.BackgroundShown) == State.Yes;
  readonly StratumDockPanel schedulesPanel = new("Schedules", DockSide.Right), sessionsPanel = new("Sessions", DockSide.Right), inboxPanel = new("Inbox", DockSide.Right);
  List<string>? termHistory;
  bool layoutReady, splitReady;
  string[]? pinnedIds;
  bool explorerShown, searchShown, gitShown, agentsShown, outputShown, problemsShown, previewShown, notesShown;
  /// <summary>Panels the saved layout can name but this window does not make; hiding them is harmless.</summary>
  readonly StratumDockPanel explorerPanel = new("Explorer", DockSide.Left), searchPanel = new("Search", DockSide.Left),
    gitPanel = new("Git", DockSide.Left), agentsPanel = new("Agents", DockSide.Left), outputPanel = new("Output", DockSide.Bottom),
    problemsPanel = new("Problems", DockSide.Bottom), previewPanel = new("Preview", DockSide.Right), notesPanel = new("Notes", DockSide.Right);
  StratumRibbonButton? openButton, hideButton;
  /// <summary>The newest id seen of each model family.</summary>
  readonly Dictionary<string, string> rememberedModels = new();
  bool findOnOpen, fillingTree, refreshingSessions, sessionsListed, pollingCi, ribbonRestored, showingChoices, selectingFromPage, indexUnreadable;
  /// <summary>The grey, pin and read buttons: their labels follow the tree selection and the tree menu shows them.</summary>
  readonly StratumRibbonButton greyToggle = new(""), pinToggle = new(""), readToggle = new("");
  readonly Dictionary<string, string> fromRemote = new();
  readonly HashSet<string> ownedSessions = new(), needsInputKeys = new(), activeFilters = new(), collapsedInSearch = new();
  HashSet<string> openElsewhere = new(), workingIds = new();
  string? traySessionId;
  readonly List<(string Tok, StratumRibbonButton? Item)> filterButtons = [];
  int busyTick;
  IDisposable? releaseOnClose;
  readonly Dictionary<string, long> modelWindows = new();
  int defaultZoom = int.TryParse(ReadSetting("WorkZoom"), out var zoom) ? zoom : 100, defaultBoxLines = int.TryParse(ReadSetting("WorkBoxLines"), out var lines) ? lines : 4;
  /// <summary>Kept in step with the active page's run even where no ribbon group shows it.</summary>
  readonly StratumRibbonButton stopButton = new("Stop");
  bool previewMode;
  /// <summary>The setting keys of the layout, the pages and the model choice; where another file reads the
  /// same setting under its own key, that key.</summary>
  static class Store
  {
    internal const string PinnedSessions = "PinnedSessions", OpenFiles = "OpenFiles", TerminalFolders = "TerminalFolders",
      TerminalHistory = "TerminalHistory", PanelState = "PanelState", Layout = "Layout", ChatsWidth = "ChatsWidth",
      ExplorerShown = "ExplorerShown", SearchShown = "SearchShown", GitShown = "GitShown", AgentsShown = "AgentsShown",
      OutputShown = "OutputShown", ProblemsShown = "ProblemsShown", PreviewShown = "PreviewShown", NotesShown = "NotesShown",
      Model = "WorkModel", Effort = "WorkEffort", Fast = "WorkFast", Chrome = "WorkChrome", AutoCompact = "WorkAutoCompact",
      ChatsHidden = Module.SidebarHiddenKey, WindowPlace = Module.WindowPlaceKey;
    internal static string Models => Module.Text(1995);
  }
  /// <summary>The keys and the on value of the window state kept between runs, in the settings file.</summary>
  static class State
  {
    internal const string Yes = "1", RemoteShown = "RemoteShown", BackgroundShown = "BackgroundShown", BrowserPages = "BrowserPages", CommandHistory = "CommandHistory";
  }

  /// <summary>The saved browser pages: records split by Pair, parts by Item, the kind first.</summary>
  static class PageRecords
  {
    internal const string Pair = "\n", Item = "|", Config = "config", Address = "address", ConfigRecord = Config + Item, AddressRecord = Address + Item;
  }

  /// <summary>Draft keys: a session a connected remote started.</summary>
  static class DraftKeys
  {
    internal const string FromRemote = "remote:";
  }

  /// <summary>Tools whose writes open no pages: a terminal's and the shell's.</summary>
  static class Tools
  {
    internal const string Terminal = "Terminal", Shell = "Bash";
  }

  /// <summary>Where the test helpers find git.</summary>
  static class Release
  {
    internal const string Git = "git";
  }
}
