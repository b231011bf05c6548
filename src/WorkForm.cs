using Lorledor.UI;

namespace Lorledor.Work;

public sealed partial class WorkForm : StratumRibbonForm, IWorkHost
{
  WorkIndex            index;
  /// <summary>
  /// With the default comparer these sets are ordinal and case-sensitive, so paths that differ only
  /// in letter case are kept as separate entries.
  /// </summary>
  readonly HashSet<string> changedFiles = new HashSet<string>();
  readonly HashSet<string> knownFiles   = new HashSet<string>();
  readonly HashSet<string> expanded     = new HashSet<string>();
  readonly HashSet<string> hiddenPaths  = new HashSet<string>();
  bool             dirty, saving;
  StratumRibbonButton save, revert, send;
  bool             busy;
  readonly StratumRibbonButton usageButton, codexButton;
  bool             usageStale;
  readonly StratumDockManager dock;
  readonly SessionPage        page;
  readonly StratumDockPanel   worksPanel    = new StratumDockPanel("Works", DockSide.Left), changesPanel = new StratumDockPanel("Changes", DockSide.Right), consolePanel = new StratumDockPanel("Console", DockSide.Bottom);
  bool             missingPanel;
  readonly StratumDockPanel   setupHostPanel = new StratumDockPanel("Setup", DockSide.Left);
  bool             setupPanelShown;
  readonly BackgroundPanel    bgPanel;
  readonly StratumDockPanel   updatePanel = new StratumDockPanel("Update", DockSide.Left);
  bool             updatePanelShown;
  readonly StratumDockPanel   licensePanel = new StratumDockPanel("License", DockSide.Left);
  bool             licensePanelShown;
  readonly StratumDockPanel   guidePanel    = new StratumDockPanel("Guide", DockSide.Left);
  bool             guidePanelShown;
  StratumRibbonButton workMode;
  readonly StratumDockPanel   armoryPanel  = new StratumDockPanel("Arms", DockSide.Left);
  bool             armoryPanelShown;
  readonly StratumDockPanel   approvalsPanel = new StratumDockPanel("Approvals", DockSide.Left);
  bool             approvalsShown;
  readonly StratumRibbonButton webViewButton, diagramsButton;
  SessionPage           sessionPage;
  readonly StratumStatusPanel sessionPanel, agentPanel;
  readonly UsageBar           weekBar, dayBar, extraBar;
  string          devSummary = "";
  int             devRepeat;
  bool            devShowAll;
  Image[]?        frames;
  Color           iconTint;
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

  readonly SplitContainer    workSplit;
  bool                 sideSeqQueued;
  StratumRibbonButton? pasteButton;
  StratumRibbonButton? cancelButton;
  StratumUpdateInfo?   update;
  StratumLicenceDialog? licence;
  StratumRibbonEditor? editorCut, editorCopy;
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
}
