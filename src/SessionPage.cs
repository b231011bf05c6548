/*
 * Hosts one conversation as a WinForms page and runs its turns through the host's ClaudeRunner.
 * SendAsync takes the prompt and its pictures, works out the session and folder, and calls
 * AskAsync; each stream event comes back on the UI thread through BeginInvoke into OnEvent, which
 * fills the conversation, the task strip, the context count and the closing caption. While a turn
 * runs, new sends wait in a queue that SendAsync drains once the turn ends. Permission and plan
 * requests from the turn park a TaskCompletionSource in pendingAnswer until a permit or plan
 * button calls Answer. ShowAsync switches the page between a session, a thread and nothing, and
 * the generation counter makes late results from an earlier target get dropped. Drafts, pictures,
 * find state, scroll place, selection and the task strip's fold are saved through Drafts, Places
 * and Selections, some of them debounced by half-second timers.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Lorledor.UI;

namespace Lorledor.Work;

// One conversation, for a session or a thread: the entries, the prompt with its
// pictures and queued turns, the permit and plan prompts, the recap and the find bar.
public sealed class SessionPage : UserControl
{
    /// <summary>
    /// The page's only link to the rest of the window: the runner (Cli), the session index, the
    /// status line, the mode, licence checks and the answer and context notifications all go
    /// through it.
    /// </summary>
    private readonly IWorkHost host;
    private readonly StratumLabel header;
    private readonly StratumConversation conversation;
    private readonly StratumConversationChapters chapters;
    private readonly Splitter chaptersSplitter;
    private readonly StratumTextBox prompt;
    private readonly StratumButton sendButton;
    private readonly FlowLayoutPanel picturesPanel;
    /// <summary>
    /// Images attached to the prompt, in order. The page owns them: each one has exactly one
    /// thumbnail in picturesPanel, and removing the thumbnail, ClearPictures or Dispose disposes
    /// the image.
    /// </summary>
    private readonly List<Image> pictures;
    private readonly ToolTip tips;
    private readonly Panel askPanel;
    private readonly Splitter askSplitter;
    /// <summary>
    /// The fewest lines the prompt box shows, kept within 1..30 by BoxLines and AskSplitterMoved.
    /// It starts at 4, and SizeAskPanel grows the box beyond it as text is typed.
    /// </summary>
    private int boxLines;
    private readonly Panel permitPanel;
    private readonly StratumLabel permitLabel;
    private readonly FlowLayoutPanel permitButtons;
    private readonly StratumButton allowOnceButton;
    private readonly StratumButton alwaysButton;
    private readonly StratumButton denyButton;
    private readonly StratumTextBox denyReason;
    private readonly Panel planPanel;
    private readonly StratumLabel planLabel;
    private readonly StratumTextBox planBox;
    private readonly FlowLayoutPanel planButtons;
    private readonly StratumButton approveFirstButton;
    private readonly StratumButton approveSecondButton;
    private readonly StratumButton approveThirdButton;
    private readonly StratumButton keepPlanningButton;
    private readonly StratumTextBox planFeedback;
    /// <summary>
    /// The plan as it arrived, after the same string replacement PlanEdited applies to the box, so
    /// the two can be compared directly to tell whether the user changed it.
    /// </summary>
    private string planOriginal;
    private readonly TaskList tasks;
    private readonly TaskStrip taskStrip;
    private readonly Panel recapPanel;
    private readonly StratumLabel recapLabel;
    private readonly FlowLayoutPanel recapButtons;
    /// <summary>
    /// Cancels a recap request in flight. RecapAsync replaces it for each new request and clears it
    /// when the request finishes, so a stale request can recognise itself by comparing.
    /// </summary>
    private CancellationTokenSource? recapCts;
    /// <summary>
    /// The recap now on screen, or null. ShowRecap sets it and RecapShown exposes it.
    /// </summary>
    private ClaudeRunner.Recap? recapShown;
    /// <summary>
    /// The permit or plan prompt the running turn is waiting on. Only one waits at a time, because
    /// ShowPermit denies any earlier one before taking a new one. Being non-null also puts the
    /// waiting mark in TabTitle.
    /// </summary>
    private TaskCompletionSource<object>? pendingAnswer;
    /// <summary>
    /// A clone of the request's input, sent back unchanged as updatedInput by Allow once and Always
    /// allow, and used by ApprovePlan as the base it edits. It is default when the request carried
    /// no input.
    /// </summary>
    private JsonElement permitInput;
    /// <summary>
    /// The permission updates Always allow sends back. It is null when ShowPermit found nothing to
    /// offer, and then the Always button is disabled.
    /// </summary>
    private object[]? alwaysRules;
    private readonly StratumCompletion completion;
    /// <summary>
    /// Turns typed while another runs, oldest first. Each entry owns its own bitmap copies; they
    /// are disposed by ClearQueueClick or handed back to AddPicture when the entry is sent or
    /// edited.
    /// </summary>
    private readonly List<(string Text, List<Image> Pictures)> queue;
    private readonly Panel queuePanel;
    private readonly StratumLabel queueLabel;
    private readonly StratumButton editQueuedButton;
    private readonly StratumButton clearQueueButton;
    private readonly StratumButton sendNowButton;
    /// <summary>
    /// The running turn's handle. SendQueuedNowAsync tries to interrupt it before falling back to
    /// cancelling the whole run.
    /// </summary>
    private ClaudeRunner.Turn? turn;
    /// <summary>
    /// Set when the run is cancelled only to get to the queue. SendAsync's tail reads it so that
    /// this kind of cancellation still moves on to the next queued turn.
    /// </summary>
    private bool cancelledForQueue;
    private readonly Panel findBar;
    private readonly StratumTextBox findBox;
    private readonly StratumLabel findCount;
    private readonly StratumButton matchCaseButton;
    private readonly StratumButton findPrevButton;
    private readonly StratumButton findNextButton;
    private readonly StratumButton findCloseButton;
    /// <summary>
    /// Find state is loaded once, on the first ShowAsync with a key. Until then FindChanged writes
    /// nothing, so filling the box during the restore can't overwrite the stored values with
    /// blanks.
    /// </summary>
    private bool findRestored;
    /// <summary>
    /// Re-entry guard for SizeAskPanel: changing askPanel.Height can lay out and resize the prompt,
    /// which raises the events that call SizeAskPanel again.
    /// </summary>
    private bool sizing;
    /// <summary>
    /// A suggested next prompt, shown as the empty prompt's placeholder; Tab copies it into the
    /// box.
    /// </summary>
    private string? suggestion;
    private CancellationTokenSource? suggestCts;
    private CancellationTokenSource? runCts;
    /// <summary>
    /// Bumped by every ShowAsync. Async reads capture it before awaiting and drop their result if
    /// it has moved on, meaning the page switched targets meanwhile.
    /// </summary>
    private int generation;
    /// <summary>
    /// Set when the stream starts a content block, so the next text delta opens a new Answer entry
    /// instead of appending to the last one.
    /// </summary>
    private bool newTextBlock;
    /// <summary>
    /// True once the current block's text arrived as deltas. OnEvent then skips the same text when
    /// the whole message comes in, so it isn't shown twice.
    /// </summary>
    private bool streamed;
    /// <summary>
    /// The entry count when the turn began, after its Ask entry. Skip(turnStart) gives that turn's
    /// own entries for the recap, the caption and the fallback answer.
    /// </summary>
    private int turnStart;
    /// <summary>
    /// The model named by the turn's messages, used for the caption and for the note when it
    /// differs from the chosen model.
    /// </summary>
    private string? turnModel;
    /// <summary>
    /// The host's per-target choice (model, effort, fast, chrome), read at send time; CaptionTurn
    /// compares it with what the turn reports.
    /// </summary>
    private Choice choice;
    /// <summary>
    /// The status the init event reported for one particular server, or null when no such server
    /// was listed. CaptionTurn compares it in its last note.
    /// </summary>
    private string? chromeState;
    /// <summary>
    /// Tool calls in this turn whose names start with one particular prefix; CaptionTurn shows the
    /// count when chrome is on.
    /// </summary>
    private int chromeCalls;
    private readonly System.Windows.Forms.Timer placeTimer;
    /// <summary>
    /// Session id under which scroll place, selection and find match are stored. It is null while a
    /// transcript loads and for threads, and that null is what stops the scroll, selection and
    /// match handlers from writing.
    /// </summary>
    private string? placeId;
    private readonly System.Windows.Forms.Timer draftTimer;
    /// <summary>
    /// Drafts are loaded once, on the first ShowAsync with a DraftKey. Before that, edits to the
    /// prompt and its pictures are not persisted, so an empty box can't erase a stored draft.
    /// </summary>
    private bool draftRestored;
    /// <summary>
    /// The place last written to Places, so KeepPlace skips writing when the scroll position hasn't
    /// changed.
    /// </summary>
    private StratumConversationPlace lastPlace;
    /// <summary>
    /// The file ShowEditOf last stepped through and the position it reached; a repeat call on the
    /// same path continues from there.
    /// </summary>
    private string? lastEdited;
    private int lastEditIndex;

    /// <summary>
    /// Lowercase extensions that count as pictures. PictureFiles compares them with each file's
    /// extension lowered.
    /// </summary>
    private static readonly string[] PictureExtensions =
    {
        Module.ʘ(974), Module.ʘ(1598), Module.ʘ(1599), Module.ʘ(1600), Module.ʘ(1601), Module.ʘ(1602),
    };

    // Builds the page: header and find bar on top, the conversation with its chapters, and
    // from the bottom up the prompt, its splitter, the queue, the plan and permit prompts, the
    // recap and the task strip. createSessionNow makes a page of its own for one session
    // (pinned, its draft kept per session); the main page shares one draft.
    public SessionPage(IWorkHost host, bool createSessionNow)
    {
        this.host = host;
        Pinned = createSessionNow;
        Dock = DockStyle.Fill;
        boxLines = 4;
        planOriginal = "";
        pictures = new List<Image>();
        queue = new List<(string Text, List<Image> Pictures)>();
        tasks = new TaskList();
        tips = new ToolTip();
        placeTimer = new System.Windows.Forms.Timer { Interval = 500 };
        draftTimer = new System.Windows.Forms.Timer { Interval = 500 };

        header = new StratumLabel { Dock = DockStyle.Top, Height = 26, AutoSize = false, AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(8, 0, 8, 0) };
        conversation = new StratumConversation { Dock = DockStyle.Fill };
        chapters = new StratumConversationChapters(conversation) { Dock = DockStyle.Right };
        chaptersSplitter = new Splitter { Dock = DockStyle.Right, Width = 4 };

        findBar = new Panel { Dock = DockStyle.Top, Height = 34, Padding = new Padding(8, 4, 8, 4), Visible = false };
        findBox = new StratumTextBox { Dock = DockStyle.Fill, ShowClearButton = true, PlaceholderText = "Find in the conversation" };
        findCount = new StratumLabel { Dock = DockStyle.Right, Width = 96, AutoSize = false, TextAlign = ContentAlignment.MiddleCenter };
        matchCaseButton = new StratumButton { Text = "Aa", Dock = DockStyle.Right, Width = 38, CheckOnClick = true };
        findPrevButton = new StratumButton { Text = "↑", Dock = DockStyle.Right, Width = 34 };
        findNextButton = new StratumButton { Text = "↓", Dock = DockStyle.Right, Width = 34 };
        findCloseButton = new StratumButton { Text = "×", Dock = DockStyle.Right, Width = 34 };
        findBar.Controls.AddRange(new Control[] { findBox, matchCaseButton, findCount, findPrevButton, findNextButton, findCloseButton });

        askPanel = new Panel { Dock = DockStyle.Bottom, Padding = new Padding(8, 4, 8, 6) };
        askSplitter = new Splitter { Dock = DockStyle.Bottom, Height = 4 };
        prompt = new StratumTextBox { Dock = DockStyle.Fill, Multiline = true, AllowDrop = true };
        sendButton = new StratumButton { Dock = DockStyle.Right, Width = 90 };
        picturesPanel = new FlowLayoutPanel { Dock = DockStyle.Top, Visible = false, WrapContents = false, AutoScroll = true };
        askPanel.Controls.AddRange(new Control[] { prompt, sendButton, picturesPanel });
        // The completion popup on the prompt gets its candidate lists from FileItems and
        // CommandItems, further down.
        completion = new StratumCompletion(prompt, FileItems, CommandItems);

        queuePanel = new Panel { Dock = DockStyle.Bottom, Height = 34, Padding = new Padding(8, 3, 8, 3), Visible = false };
        queueLabel = new StratumLabel { Dock = DockStyle.Fill, AutoSize = false, AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft };
        editQueuedButton = new StratumButton { Text = "Edit last", Dock = DockStyle.Right, Width = 80 };
        clearQueueButton = new StratumButton { Text = "Clear", Dock = DockStyle.Right, Width = 64 };
        sendNowButton = new StratumButton { Text = "Send now", Dock = DockStyle.Right, Width = 84 };
        queuePanel.Controls.AddRange(new Control[] { queueLabel, editQueuedButton, clearQueueButton, sendNowButton });

        // The permit panel's height is scaled to the display's DPI. The plan panel is instead
        // sized each time ShowPlan opens it.
        permitPanel = new Panel { Dock = DockStyle.Bottom, Height = LogicalToDeviceUnits(110), Padding = new Padding(8, 6, 8, 6), Visible = false };
        permitLabel = new StratumLabel { Dock = DockStyle.Fill, AutoSize = false };
        permitButtons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 36, WrapContents = false };
        allowOnceButton = new StratumButton { Text = "Allow once", AutoSize = true, Height = 28 };
        alwaysButton = new StratumButton { Text = "Always allow", AutoSize = true, Height = 28 };
        denyButton = new StratumButton { Text = "Deny", AutoSize = true, Height = 28 };
        denyReason = new StratumTextBox { Width = 320, PlaceholderText = "Why not (Enter denies)" };
        permitButtons.Controls.AddRange(new Control[] { allowOnceButton, alwaysButton, denyButton, denyReason });
        permitPanel.Controls.AddRange(new Control[] { permitLabel, permitButtons });

        // The approve buttons are named for the mode each switches to.
        static string ModeLabel(string mode) => ClaudeRunner.Modes.FirstOrDefault(m => m.Id == mode).Label ?? mode;
        planPanel = new Panel { Dock = DockStyle.Bottom, Padding = new Padding(8, 6, 8, 6), Visible = false };
        planLabel = new StratumLabel { Dock = DockStyle.Top, Height = 24, AutoSize = false };
        planBox = new StratumTextBox { Dock = DockStyle.Fill, Multiline = true };
        planButtons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 36, WrapContents = false };
        // Each approve button takes its mode's label through ModeLabel. Modes holds value-type
        // entries, so FirstOrDefault on a miss yields one with a null Label and the raw id shows
        // instead. The click handlers pass the same three ids to ApprovePlan.
        approveFirstButton = new StratumButton { Text = ModeLabel(Module.ʘ(790)), AutoSize = true, Height = 28 };
        approveSecondButton = new StratumButton { Text = ModeLabel(Module.ʘ(787)), AutoSize = true, Height = 28 };
        approveThirdButton = new StratumButton { Text = ModeLabel(Module.ʘ(793)), AutoSize = true, Height = 28 };
        keepPlanningButton = new StratumButton { Text = "Keep planning", AutoSize = true, Height = 28 };
        planFeedback = new StratumTextBox { Width = 320, PlaceholderText = "What to change (Enter sends it back)" };
        planButtons.Controls.AddRange(new Control[] { approveFirstButton, approveSecondButton, approveThirdButton, keepPlanningButton, planFeedback });
        planPanel.Controls.AddRange(new Control[] { planBox, planLabel, planButtons });

        recapPanel = new Panel { Dock = DockStyle.Bottom, Padding = new Padding(8, 4, 8, 4), Visible = false };
        recapLabel = new StratumLabel { Dock = DockStyle.Fill, AutoSize = false };
        recapButtons = new FlowLayoutPanel { Dock = DockStyle.Right, AutoSize = true, WrapContents = false };
        recapPanel.Controls.AddRange(new Control[] { recapLabel, recapButtons });

        taskStrip = new TaskStrip();

        // Docking runs from the last added control back: header and find bar on top, then from
        // the bottom edge up the prompt, its splitter, the queue, plan, permit, recap and task
        // strip; the chapters take the right of what is left and the conversation the rest.
        // Each splitter is added before the control it sizes.
        Controls.AddRange(new Control[]
        {
            conversation, chaptersSplitter, chapters, taskStrip, recapPanel, permitPanel, planPanel, queuePanel,
            askSplitter, askPanel, findBar, header,
        });
        tips.SetToolTip(sendButton, "Ctrl+Enter sends; Ctrl+Shift+Enter sends now");

        conversation.ZoomChanged += ConversationZoomChanged;
        conversation.MatchesChanged += MatchesChanged;
        conversation.Scrolled += ConversationScrolled;
        conversation.SelectionChanged += ConversationSelectionChanged;
        conversation.LinkClicked += LinkClicked;
        chaptersSplitter.SplitterMoved += ChaptersSplitterMoved;
        findBox.TextChanged += FindBoxTextChanged;
        findBox.KeyDown += FindBoxKeyDown;
        findPrevButton.Click += FindPrevClick;
        findNextButton.Click += FindNextClick;
        findCloseButton.Click += FindCloseClick;
        matchCaseButton.CheckedChanged += MatchCaseChanged;
        allowOnceButton.Click += AllowOnceClick;
        alwaysButton.Click += AlwaysClick;
        denyButton.Click += DenyClick;
        denyReason.KeyDown += DenyReasonKeyDown;
        approveFirstButton.Click += ApproveFirstClick;
        approveSecondButton.Click += ApproveSecondClick;
        approveThirdButton.Click += ApproveThirdClick;
        keepPlanningButton.Click += KeepPlanningClick;
        planFeedback.KeyDown += PlanFeedbackKeyDown;
        planBox.TextChanged += PlanBoxTextChanged;
        taskStrip.TaskClicked += TaskClicked;
        taskStrip.FoldedChanged += TaskStripFoldedChanged;
        sendNowButton.Click += SendNowClick;
        editQueuedButton.Click += EditQueuedClick;
        clearQueueButton.Click += ClearQueueClick;
        sendButton.Click += SendClick;
        askSplitter.SplitterMoved += AskSplitterMoved;
        prompt.TextChanged += PromptTextChanged;
        prompt.LinesChanged += PromptLinesChanged;
        prompt.KeyDown += PromptKeyDown;
        prompt.PreviewKeyDown += PromptPreviewKeyDown;
        prompt.Enter += PromptEnter;
        prompt.DragEnter += PromptDragEnter;
        prompt.DragDrop += PromptDragDrop;
        placeTimer.Tick += PlaceTimerTick;
        draftTimer.Tick += DraftTimerTick;
        Resize += PageResized;
        StratumTheme.Changed += ApplyTheme;

        // A first pass before the page is shown: theme colours, the chapters' saved width and
        // visibility, the default placeholder, the hidden queue panel and a prompt sized to
        // BoxLines.
        ApplyTheme(null, EventArgs.Empty);
        ShowChapters(host.ChaptersOn, host.ChaptersWidth);
        UpdatePlaceholder();
        RefreshQueue();
        SizeAskPanel();
    }

    public event EventHandler? TitleChanged;
    public event EventHandler? ZoomChanged;
    public event EventHandler? BoxLinesChanged;

    public object? Target { get; private set; }

    public string? SessionId => (Target as SessionInfo)?.Id;

    public bool Pinned { get; }

    /// <summary>
    /// A turn runs exactly while runCts is set: SendAsync sets it before calling the runner and
    /// clears it afterwards. Every Running check in the page, including the queue and Send button
    /// captions, reads it.
    /// </summary>
    public bool Running => runCts != null;
    /// <summary>What the self-tests wait on: a turn is running.</summary>
    public bool Busy => Running;
    /// <summary>What the self-tests wait on before sending: Claude Code is there to run a turn.</summary>
    internal bool EngineLive => Cli?.ExePath != null;
    /// <summary>The page is on screen and showing its target (the self-tests wait for it before sending).</summary>
    internal bool IsRendered() => Visible && IsHandleCreated && Target != null;

    public long ContextTokens { get; private set; }

    public string? ContextModel { get; private set; }

    // The key the prompt's draft is kept under: per session when pinned, shared otherwise.
    private string? DraftKey => Pinned
        ? (SessionId is { } id ? Module.ʘ(1477) + id : null)
        : Module.ʘ(1196);

    /// <summary>
    /// Only tells the host when tokens or model changed. A non-empty model replaces ContextModel
    /// and is remembered by the host; an empty one leaves ContextModel as it was. So SetContext(0,
    /// "") for a thread zeroes the count but keeps the last model.
    /// </summary>
    private void SetContext(long tokens, string model)
    {
        if (tokens == ContextTokens && model == ContextModel) return;
        ContextTokens = tokens;
        if (model.Length > 0)
        {
            ContextModel = model;
            host.RememberModel(model);
        }
        host.ContextChanged(this);
    }

    public int Zoom
    {
        get => conversation.Zoom;
        set => conversation.Zoom = value;
    }

    // How many lines the prompt box shows at least.
    public int BoxLines
    {
        get => boxLines;
        set
        {
            // Out-of-range values are clamped before the comparison: setting 40 stores 30 and
            // setting 0 stores 1, and re-setting the current value does no layout.
            value = Math.Clamp(value, 1, 30);
            if (value == boxLines) return;
            boxLines = value;
            SizeAskPanel();
        }
    }

    /// <summary>
    /// The height the ask panel needs besides text lines: its vertical padding, plus the thumbnail
    /// row while any picture is attached.
    /// </summary>
    private int AskChrome => askPanel.Padding.Vertical + (pictures.Count > 0 ? picturesPanel.Height : 0);

    // The prompt grows with its text up to half the page, never below BoxLines.
    private void SizeAskPanel()
    {
        // Setting askPanel.Height below can lead back here through resize and line-count events;
        // the flag turns those nested calls into no-ops.
        if (sizing) return;
        sizing = true;
        try
        {
            var lineHeight = Math.Max(1, prompt.LineSpacing);
            // fits is how many lines fit in half the page. With a client height of 800, chrome 10,
            // a zero-line height of 8 and 20-pixel lines: (400 - 10 - 8) / 20 = 19 in integer
            // division. Then 2 typed lines give max(4, 2) = 4 lines, and 25 typed lines give
            // min(25, 19) = 19.
            var fits = Math.Max(0, (ClientSize.Height / 2 - AskChrome - prompt.HeightForLines(0)) / lineHeight);
            var lines = Math.Min(Math.Max(boxLines, prompt.LineCount), Math.Max(boxLines, fits));
            // The splitter can't drag the panel below one line plus its chrome.
            askSplitter.MinSize = prompt.HeightForLines(1) + AskChrome;
            var height = prompt.HeightForLines(lines) + AskChrome;
            if (askPanel.Height != height) askPanel.Height = height;
        }
        finally
        {
            sizing = false;
        }
    }

    // Zoom and find keys.
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // Zoom and find shortcuts are handled here, before the focused child sees the key, so they
        // work from the prompt and the conversation alike. Returning true swallows the key.
        switch (keyData)
        {
            case Keys.Control | Keys.Add:
            case Keys.Control | Keys.Oemplus:
                conversation.ZoomStep(1);
                return true;

            case Keys.Control | Keys.Subtract:
            case Keys.Control | Keys.OemMinus:
                conversation.ZoomStep(-1);
                return true;

            case Keys.Control | Keys.D0:
            case Keys.Control | Keys.NumPad0:
                conversation.Zoom = 100;
                return true;

            case Keys.Control | Keys.F:
                OpenFind();
                return true;

            case Keys.F3:
            case Keys.Shift | Keys.F3:
                // F3 only counts while the find bar is showing; otherwise FindStep returns false
                // and the key goes on to the base handling.
                if (FindStep(keyData == Keys.F3 ? 1 : -1))
                    return true;
                break;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    public void ShowChapters(bool on, int width)
    {
        // The width is stored in logical units and clamped to 120..600 before scaling: 800 becomes
        // 600, which is 900 pixels at 144 DPI.
        chapters.Width = LogicalToDeviceUnits(Math.Clamp(width, 120, 600));
        chapters.Visible = chaptersSplitter.Visible = on;
    }

    internal bool Licensed(string what) => host.Licensed(what);

    internal StratumConversationChapters Chapters => chapters;

    // The page's colors follow the theme.
    private void ApplyTheme(object? _, EventArgs __)
    {
        BackColor = StratumTheme.EditorBack;
        askSplitter.BackColor = chaptersSplitter.BackColor = StratumTheme.Border;
        findBar.BackColor = StratumTheme.EditorBack;
        permitPanel.BackColor = planPanel.BackColor = StratumTheme.GroupBack;
    }

    internal ClaudeRunner? Cli => host.Cli;

    // The last thing you said, or null before you've said anything.
    internal string? LastAsk => conversation.Entries.LastOrDefault(e => e.Kind == StratumConversationKind.Ask)?.Text;

    // When the running turn started.
    public DateTime TurnStarted { get; private set; }

    // The folder a file mention should be written relative to: the session's folder,
    // or a thread's resolved folder.
    internal string? PageFolder => Target switch
    {
        SessionInfo s => s.Cwd,
        WorkThread t => host.FolderFor(t),
        _ => null,
    };

    // The text that goes into the prompt for a file: relative to the page's folder
    // when it's under one, forward slashes, quoted when it has a space in it.
    internal string MentionOf(string full)
    {
        // Starts from the full path and only makes it relative when it sits inside the page's
        // folder.
        var path = full;
        // Both paths are normalised, and the folder gets one trailing backslash before the prefix
        // test, so C:\proj matches C:\proj\src\a.cs but not C:\projX\a.cs. The test ignores case.
        if (PageFolder is { } folder
            && Path.GetFullPath(full).StartsWith(Path.GetFullPath(folder).TrimEnd('\\') + '\\',
                StringComparison.OrdinalIgnoreCase))
            path = Path.GetRelativePath(folder, full);
        // For C:\proj and C:\proj\src\a b.cs the path becomes src/a b.cs; the space makes it come
        // out as @"src/a b.cs", while a path with no space comes out bare, as @src/a.cs.
        path = path.Replace('\\', '/');
        // Existing folders get a trailing slash so the mention reads as a folder; the
        // Directory.Exists check uses the full path, not the relative one.
        if (Directory.Exists(full) && !path.EndsWith('/')) path += '/';
        return '@' + (path.Contains(' ') ? "\"" + path + "\"" : path);
    }

    internal void OpenFile(string full, int line) => host.OpenFile(full, line, this);

    // Add a mention to the prompt at the caret and bring the page forward.
    internal void AddMention(string text)
    {
        InsertAtCursor(text + ' ');
        host.ActivatePage(this);
    }

    // Follow a clicked link to a file (opened at its line) or a folder (the system's
    // own window for it); ctrl opens a file with the system too. Web links are not
    // handled here.
    internal bool OpenLink(string target)
    {
        // Returning false for web links leaves them unhandled, so the conversation control can
        // deal with them itself.
        if (target.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            || target.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            return false;
        // Mentions.Resolve gives the full path and line, or nothing. A miss is reported on the
        // status line and still counts as handled.
        if (Mentions.Resolve(PageFolder, target) is not (var full, var line))
        {
            host.Status("Can't find " + (PageFolder ?? "the session's folder") + '\\' + target);
            return true;
        }
        // A held Ctrl, or a target that is a folder, hands the path to the shell. Failures only
        // reach the status line.
        if ((ModifierKeys & Keys.Control) != 0 || Directory.Exists(full))
        {
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(full) { UseShellExecute = true }); }
            catch (Exception ex) { host.Status(ex.Message); }
            return true;
        }
        OpenFile(full, line);
        return true;
    }

    // Put text at the prompt's caret, adding a space before it unless the caret is
    // at the start or sits right after one.
    private void InsertAtCursor(string text)
    {
        var inner = prompt.Inner;
        // A space is put in front only when the caret has text before it, nothing is selected, and
        // that character isn't whitespace. For example, with the caret right after see, inserting
        // @a.cs gives see @a.cs; with a selection, the selection is simply replaced.
        if (inner.SelectionStart > 0 && inner.SelectionLength == 0
            && !char.IsWhiteSpace(inner.Text[inner.SelectionStart - 1]))
            text = ' ' + text;
        inner.SelectedText = text;
        prompt.Focus();
    }

    // ── queued turns ────────────────────────────────────────────────────────
    //
    // What you send while a turn is running waits its turn, shown above the prompt.

    private void RefreshQueue()
    {
        // The label lists every queued turn as a numbered, shortened one-line preview, its text
        // flattened by two string replacements, with a picture count when it has pictures. The
        // prefix differs while a turn runs.
        queuePanel.Visible = queue.Count > 0;
        queueLabel.Text = queue.Count == 0
            ? ""
            : (Running
                  ? Module.ʘ(1496) + queue.Count + Module.ʘ(1497)
                  : Module.ʘ(1494) + queue.Count + Module.ʘ(1495))
              + string.Join(" | ",
                  Enumerable.Range(0, queue.Count).Select(i =>
                  {
                      // Each preview is cut to 60 characters by Transcripts.Shorten, after the
                      // picture count has been appended.
                      var (text, pics) = queue[i];
                      var tip = text.Replace(Module.ʘ(202), " ").Replace(Module.ʘ(65), " ");
                      if (pics.Count > 0) tip += Module.ʘ(1605) + pics.Count + Module.ʘ(1606);
                      return (i + 1) + ". " + Transcripts.Shorten(tip, 60);
                  }));
        // Send now only makes sense while a turn runs; the Send button turns into Queue for the
        // same span.
        sendNowButton.Visible = Running;
        sendButton.Text = Running ? "Queue" : "Send";
        sendButton.ImageName = Running ? "plus" : "arrow-right";
        TitleChanged?.Invoke(this, EventArgs.Empty);
    }

    // Send what's typed plus the queue right away: interrupt the running turn, or
    // cancel it when it can't be interrupted.
    private async Task SendQueuedNowAsync()
    {
        // With nothing running, this is a plain send.
        if (!Running)
        {
            await SendAsync();
            return;
        }
        // What is typed now jumps ahead of the queue, so it is the first turn sent once the
        // running one stops.
        var text = prompt.Text.Trim();
        if (text.Length > 0 || pictures.Count > 0)
        {
            // The pictures are copied because ClearPictures disposes the originals right after.
            queue.Insert(0, (text, pictures.Select(p => (Image)new Bitmap(p)).ToList()));
            prompt.Text = "";
            ClearPictures();
            RefreshQueue();
        }
        if (queue.Count == 0) return;
        // A permit still waiting would keep the turn blocked, so it is denied first.
        if (pendingAnswer != null) Answer(DenyAnswer(""));
        host.Status(Module.ʘ(1644));
        var running = turn;
        // A successful interrupt ends the turn normally, without cancellation, so SendAsync's tail
        // sends the queue as it would after any finished turn.
        if (running != null && await running.InterruptAsync()) return;
        // Otherwise the run is cancelled, and the flag makes SendAsync's tail treat this cancel as
        // a reason to move on to the queue rather than stop.
        cancelledForQueue = true;
        runCts?.Cancel();
    }

    // Take the last queued turn back into the prompt.
    private void EditLastQueued()
    {
        if (queue.Count == 0) return;
        // Takes the newest queued turn off the queue; its pictures go back to the prompt's own
        // list.
        var (text, queuedPictures) = queue[^1];
        queue.RemoveAt(queue.Count - 1);
        // The queued text goes in front of anything typed, joined by a separator, and the caret
        // lands at the end of the queued text.
        prompt.Text = prompt.Text.Trim().Length > 0 ? text + Module.ʘ(64) + prompt.Text : text;
        prompt.SelectionStart = text.Length;
        foreach (var picture in queuedPictures) AddPicture(picture);
        RefreshQueue();
        prompt.Focus();
    }

    internal StratumCompletion Completion => completion;

    internal StratumTextBox PromptBox => prompt;

    internal int PictureCount => pictures.Count;

    internal int QueueCount => queue.Count;

    internal string QueueText => queueLabel.Text;

    internal string SendCaption => sendButton.Text;

    internal StratumButton SendButton => sendButton;

    internal Task PressSend() => SendAsync();

    // The agent renaming its session: only the session this page is running, done on
    // the UI thread.
    private Task<string> TitleSessionAsync(string? current, string id, string title)
    {
        // current is the session id captured in SendAsync; it stays null until the turn's init
        // event arrives, so a rename before then fails. The id must be either that session's or
        // one special value.
        if (current == null) throw new InvalidOperationException(Module.ʘ(1500));
        if (id != Module.ʘ(1501) && id != current) throw new InvalidOperationException(Module.ʘ(1502));
        // Continuations run asynchronously, so the runner's code resumes outside the UI-thread
        // callback that sets the result.
        var result = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        try
        {
            // Host.TitleSession runs on the UI thread; both its result and its exception are
            // carried back through the completion source.
            BeginInvoke(new Action(() =>
            {
                try { result.TrySetResult(host.TitleSession(current, title)); }
                catch (Exception ex) { result.TrySetException(ex); }
            }));
        }
        catch (InvalidOperationException)
        {
            // BeginInvoke throws InvalidOperationException when the page has no window handle;
            // that case is rethrown with a message of its own.
            throw new InvalidOperationException(Module.ʘ(1503));
        }
        return result.Task;
    }

    // A permission request from the running turn; denied when the page is gone.
    private Task<object> AskPermitAsync(JsonElement request)
    {
        // Called from the runner's side. The prompt is shown on the UI thread, and the returned
        // task completes when a button calls Answer.
        var answer = new TaskCompletionSource<object>(TaskCreationOptions.RunContinuationsAsynchronously);
        try
        {
            BeginInvoke(new Action(() => ShowPermit(request, answer)));
        }
        catch (InvalidOperationException)
        {
            // Without a window handle there is nowhere to ask, so the request is denied with the
            // default message.
            answer.TrySetResult(DenyAnswer(""));
        }
        return answer.Task;
    }

    private void ShowPermit(JsonElement request, TaskCompletionSource<object> answer)
    {
        // A request arriving after disposal or after the run ended is denied straight away.
        if (IsDisposed || runCts == null)
        {
            answer.TrySetResult(DenyAnswer(""));
            return;
        }
        // Only one request can wait: an earlier unanswered one is denied before this one takes its
        // place.
        pendingAnswer?.TrySetResult(DenyAnswer(""));
        var tool = Transcripts.Str(request, Module.ʘ(1459));
        var shown = Transcripts.Str(request, Module.ʘ(1504)) is { Length: > 0 } display ? display : tool;
        var description = Transcripts.Str(request, Module.ʘ(842));
        var reason = Transcripts.Str(request, Module.ʘ(1505));
        // The input is cloned so it stays readable after the request's JSON document is gone;
        // ApprovePlan and the allow buttons use it later.
        permitInput = request.TryGetProperty(Module.ʘ(61), out var input) ? input.Clone() : default;
        // One particular tool name is a plan asking for approval, and it gets the plan panel
        // instead.
        if (tool == Module.ʘ(1460))
        {
            ShowPlan(request, answer);
            return;
        }
        // Permission suggestions that came with the request are kept only when their type matches
        // one particular value, and each is cloned for later use.
        var suggestions = request.TryGetProperty(Module.ʘ(1506), out var list) && list.ValueKind == JsonValueKind.Array
            ? list.EnumerateArray()
                .Where(s => Transcripts.Str(s, Module.ʘ(52)) == Module.ʘ(1509))
                .Select(s => s.Clone())
                .ToList()
            : new List<JsonElement>();
        string rules;
        // When such suggestions exist, they are sent back as they are, and the label lists their
        // rules, each with its content in brackets where present.
        if (suggestions.Count > 0)
        {
            alwaysRules = suggestions.Cast<object>().ToArray();
            rules = string.Join(Module.ʘ(233), suggestions
                .SelectMany(s => s.TryGetProperty(Module.ʘ(1607), out var ruleList)
                    ? (IEnumerable<JsonElement>)ruleList.EnumerateArray()
                    : Enumerable.Empty<JsonElement>())
                .Select(r => Transcripts.Str(r, Module.ʘ(1608)) is { Length: > 0 } content
                    ? Transcripts.Str(r, Module.ʘ(1609)) + Module.ʘ(1610) + content + Module.ʘ(317)
                    : Transcripts.Str(r, Module.ʘ(1609))));
        }
        else if (tool != Module.ʘ(1507) && tool != Module.ʘ(1508) && tool.Length > 0)
        {
            // With no suggestions, a single rule for the tool itself is built, except for two tool
            // names and an empty one, which get no Always option.
            alwaysRules = new object[]
            {
                new
                {
                    type = Module.ʘ(1509),
                    rules = new[] { new { toolName = tool } },
                    behavior = Module.ʘ(1283),
                    destination = Module.ʘ(1510),
                },
            };
            rules = tool;
        }
        else
        {
            // Without rules, Always allow is disabled and the label ends in its other form.
            alwaysRules = null;
            rules = "";
        }
        alwaysButton.Enabled = alwaysRules != null;
        // The label shows the display name (or the tool name), the description, the reason when
        // there is one, and what Always would allow.
        permitLabel.Text = Module.ʘ(1511) + shown
            + (description.Length > 0 ? "\\" + description : "")
            + (reason.Length > 0 ? Module.ʘ(1512) + reason : "")
            + (alwaysRules != null ? Module.ʘ(1514) + rules + Module.ʘ(1515) : Module.ʘ(1513));
        denyReason.Text = "";
        var toolId = Transcripts.Str(request, Module.ʘ(54));
        // The tool entry whose Tag matches the request's tool id is expanded, searching from the
        // newest entry back, so the user sees the call being asked about.
        for (var i = conversation.Entries.Count - 1; i >= 0; i--)
        {
            if (conversation.Entries[i].Kind == StratumConversationKind.Tool && object.Equals(conversation.Entries[i].Tag, toolId))
            {
                conversation.SetExpanded(i, true);
                break;
            }
        }
        conversation.ScrollToEnd();
        pendingAnswer = answer;
        permitPanel.Visible = true;
        allowOnceButton.Focus();
        TitleChanged?.Invoke(this, EventArgs.Empty);
        var what = shown + (description.Length > 0 ? Module.ʘ(885) + description : "");
        host.Status(Module.ʘ(1516) + what);
        host.Waiting(this, what);
        // Flashes the window only when another window is active, to draw attention to the waiting
        // prompt.
        if (FindForm() is { } form && Form.ActiveForm != form) Flash(form);
    }

    // A plan waiting for approval: shown editable, approved under a mode or sent back.
    private void ShowPlan(JsonElement request, TaskCompletionSource<object> answer)
    {
        // The plan comes from the input cloned in ShowPermit. It is stored after one replacement
        // and shown after the reverse, so the box and the stored copy differ only by that.
        planOriginal = Transcripts.Str(permitInput, Module.ʘ(796)).Replace(Module.ʘ(64), Module.ʘ(65));
        planBox.Text = planOriginal.Replace(Module.ʘ(65), Module.ʘ(64));
        planFeedback.Text = "";
        // The plan panel takes half the page but at least 220 logical units.
        planPanel.Height = Math.Max(LogicalToDeviceUnits(220), ClientSize.Height / 2);
        UpdatePlanLabel();
        pendingAnswer = answer;
        planPanel.Visible = true;
        conversation.ScrollToEnd();
        approveFirstButton.Focus();
        TitleChanged?.Invoke(this, EventArgs.Empty);
        host.Status(Module.ʘ(1517));
        host.Waiting(this, Module.ʘ(1518));
        if (FindForm() is { } form && Form.ActiveForm != form) Flash(form);
    }

    /// <summary>
    /// Compares the box, after the same replacement, with the stored plan while ignoring trailing
    /// whitespace, so an added blank line at the end doesn't count as an edit.
    /// </summary>
    private bool PlanEdited => planBox.Text.Replace(Module.ʘ(64), Module.ʘ(65)).TrimEnd() != planOriginal.TrimEnd();

    private void UpdatePlanLabel()
    {
        planLabel.Text = Module.ʘ(1519) + (PlanEdited ? Module.ʘ(1521) : Module.ʘ(1520));
    }

    // Approve the plan (with the user's edits, if any) and switch to the given mode.
    private void ApprovePlan(string mode)
    {
        // The approved input starts as a copy of every property the request sent.
        var input = new Dictionary<string, object>();
        if (permitInput.ValueKind == JsonValueKind.Object)
            foreach (var property in permitInput.EnumerateObject())
                input[property.Name] = property.Value.Clone();
        var edited = PlanEdited;
        // Only a changed plan replaces the plan field; otherwise the original goes back untouched.
        if (edited) input[Module.ʘ(796)] = planBox.Text.Replace(Module.ʘ(64), Module.ʘ(65));
        // The page switches the host's mode itself, and also asks the agent for it through
        // updatedPermissions.
        host.SetMode(mode);
        var label = ClaudeRunner.Modes.FirstOrDefault(m => m.Id == mode).Label ?? mode;
        AddInfo(Module.ʘ(1522) + (edited ? Module.ʘ(1523) : "") + Module.ʘ(1524) + label + Module.ʘ(146));
        // The answer allows the plan, carries the possibly edited input, and asks for a mode
        // change.
        Answer(new
        {
            behavior = Module.ʘ(1283),
            updatedInput = input,
            updatedPermissions = new object[] { new { type = Module.ʘ(1525), mode, destination = Module.ʘ(1526) } },
        });
    }

    /// <summary>
    /// Same shape as DenyAnswer: a refusal whose message carries the trimmed feedback, or a default
    /// message when the feedback is blank.
    /// </summary>
    private static object KeepPlanningAnswer(string feedback) => new
    {
        behavior = Module.ʘ(832),
        message = feedback.Trim().Length > 0 ? Module.ʘ(1528) + feedback.Trim() : Module.ʘ(1527),
    };

    internal bool PlanShowing => planPanel.Visible;

    internal string PlanText
    {
        get => planBox.Text;
        set => planBox.Text = value;
    }

    internal void PressApprove(string mode) => ApprovePlan(mode);

    internal void PressKeepPlanning(string feedback)
    {
        planFeedback.Text = feedback;
        Answer(KeepPlanningAnswer(feedback));
    }

    internal TaskList Tasks => tasks;

    internal TaskStrip TaskStrip => taskStrip;

    // Hand the waiting permit or plan its answer and put the prompts away.
    private void Answer(object response)
    {
        // pendingAnswer is cleared before the result is set, so a second call, such as Enter and a
        // click together, finds nothing to answer.
        var waiting = pendingAnswer;
        pendingAnswer = null;
        permitPanel.Visible = false;
        planPanel.Visible = false;
        denyReason.Text = "";
        if (!IsDisposed)
        {
            TitleChanged?.Invoke(this, EventArgs.Empty);
            if (waiting != null) host.Status(Module.ʘ(1529));
        }
        // The result is handed over last, after the panels are gone; the runner's continuation
        // runs asynchronously, so it doesn't run in the middle of this method.
        waiting?.TrySetResult(response);
        if (waiting != null && !IsDisposed) prompt.Focus();
    }

    /// <summary>
    /// A reason that is empty or only whitespace gives the default denial message.
    /// </summary>
    private static object DenyAnswer(string reason) => new
    {
        behavior = Module.ʘ(832),
        message = reason.Trim().Length > 0 ? Module.ʘ(1531) + reason.Trim() : Module.ʘ(1530),
    };

    /// <summary>
    /// Win32 FlashWindowEx, used by Flash to draw attention while a prompt waits.
    /// </summary>
    [DllImport("user32.dll")] private static extern bool FlashWindowEx(ref FLASHWINFO info);

    /// <summary>
    /// Layout of the Win32 FLASHWINFO structure; cbSize has to be filled in with its marshalled
    /// size before the call.
    /// </summary>
    private struct FLASHWINFO
    {
        public uint cbSize;
        public nint hwnd;
        public uint dwFlags;
        public uint uCount;
        public uint dwTimeout;
    }

    // Flash the caption and taskbar button until the window comes to the front.
    internal static void Flash(Form form)
    {
        // 15 combines the flags for flashing both caption and taskbar button with flashing until
        // the window comes to the foreground; a zero count and timeout use the system's defaults.
        var info = new FLASHWINFO { hwnd = form.Handle, dwFlags = 15u, uCount = 0u, dwTimeout = 0u };
        info.cbSize = (uint)Marshal.SizeOf(info);
        FlashWindowEx(ref info);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // StratumTheme.Changed is static; unsubscribing stops it from calling into, and holding on
            // to, a disposed page.
            StratumTheme.Changed -= ApplyTheme;
            // Cancelling ends a running turn, and SendAsync's tail checks IsDisposed before
            // touching the page again.
            runCts?.Cancel();
            suggestCts?.Cancel();
            foreach (var image in pictures) image.Dispose();
            tips.Dispose();
        }
        base.Dispose(disposing);
    }

    public string TabTitle
    {
        get
        {
            // The waiting mark takes priority over the running mark; the title itself is shortened
            // to 40 characters.
            var mark = pendingAnswer != null ? Module.ʘ(1533) : Running ? Module.ʘ(1532) : "";
            return mark + Target switch
            {
                SessionInfo s => Transcripts.Shorten(s.Title, 40),
                WorkThread t => Transcripts.Shorten(t.Name, 40),
                _ => Module.ʘ(1534),
            };
        }
    }

    /// <summary>
    /// The tooltip text: the full title and folder for a session, the thread's name for a thread,
    /// or a default.
    /// </summary>
    public string TabHint => Target switch
    {
        SessionInfo s => s.Title + Module.ʘ(65) + s.FolderName,
        WorkThread t => Module.ʘ(1535) + t.Name,
        _ => Module.ʘ(1536),
    };

    public void FocusPrompt() => prompt.Focus();

    internal string HeaderText => header.Text;

    internal int EntryCount => conversation.Entries.Count(e => e.Kind != StratumConversationKind.Info);

    internal Task TestSend(string text)
    {
        prompt.Text = text;
        return SendAsync();
    }

    /// <summary>Whether the prompt takes attachments now (pictures dropped on it).</summary>
    internal bool AttachEnabled => prompt.Enabled && prompt.AllowDrop;
    /// <summary>
    /// A draft counts when the prompt has non-blank text or any picture attached.
    /// </summary>
    internal bool HasDraft => prompt.Text.Trim().Length > 0 || pictures.Count > 0;

    internal Task SendFromHost(string text)
    {
        prompt.Text = text;
        return SendAsync();
    }

    internal bool PermitShowing => permitPanel.Visible && pendingAnswer != null;

    internal string PermitText => permitLabel.Text;

    internal bool AlwaysOffered => alwaysButton.Enabled;

    internal void PressAllowOnce() => allowOnceButton.PerformClick();

    internal void PressAlways() => alwaysButton.PerformClick();

    /// <summary>
    /// Fills in the reason and goes through the Deny button, the same path a click takes.
    /// </summary>
    internal void DenyWith(string reason)
    {
        denyReason.Text = reason;
        denyReason.Focus();
        denyButton.PerformClick();
    }

    internal IReadOnlyList<StratumConversationEntry> AllEntries => conversation.Entries;

    internal string FindBarText => findBar.Visible ? findBox.Text : "";

    internal StratumConversation Conversation => conversation;

    internal StratumConversationEntry? LastTool => conversation.Entries.LastOrDefault(e => e.Kind == StratumConversationKind.Tool);

    // Stop the running turn, denying a permit that's still waiting.
    public void Stop()
    {
        // A permit still waiting is denied first, because a turn blocked on it would otherwise
        // hold up the cancellation.
        if (pendingAnswer != null) Answer(DenyAnswer(""));
        runCts?.Cancel();
    }

    /// <summary>
    /// The find state is stored beside the draft, under the same key with a prefix; a pinned page
    /// without a session has no key and stores nothing.
    /// </summary>
    private string? FindKey => DraftKey is { } k ? "find:" + k : null;

    internal string? ChromeState => chromeState;

    // Open the find bar on the given words.
    public void FindInConversation(string words)
    {
        // Starts without match-case so the given words are found in any case.
        matchCaseButton.Checked = false;
        findBox.Text = words;
        findBar.Visible = true;
        conversation.FindText = words;
        FindChanged();
    }

    // Open the find bar on what the box holds, selected, and put the cursor in it.
    public void OpenFind()
    {
        // Opening re-applies whatever the box already holds and selects it, so typing replaces the
        // old search.
        findBar.Visible = true;
        conversation.FindText = findBox.Text;
        findBox.Focus();
        findBox.Inner.SelectAll();
        FindChanged();
    }

    // F3 and shift+F3: the next or previous match, only while the bar is showing.
    public bool FindStep(int direction)
    {
        // Returns whether the key was used, which tells ProcessCmdKey whether to swallow it.
        if (!findBar.Visible) return false;
        conversation.FindNext(direction);
        return true;
    }

    // Go to the tool calls that wrote a file, newest first; each call on the same file
    // steps to the next one. Returns which one of how many, (0, 0) when none.
    public (int Index, int Count) ShowEditOf(string path)
    {
        // Matches by file name only, ignoring case, against tool entries whose label before a
        // separator is one of four particular names.
        var name = Path.GetFileName(path);
        var edits = new List<int>();
        var entries = conversation.Entries;
        for (var i = entries.Count - 1; i >= 0; i--)
        {
            var e = entries[i];
            if (e.Kind != StratumConversationKind.Tool) continue;
            // Entries without the separator are skipped; the file name is taken from two
            // characters past the separator onward and trimmed.
            var split = e.Text.IndexOf(Module.ʘ(323), StringComparison.Ordinal);
            if (split < 0) continue;
            var label = e.Text[..split];
            // Only these four labels count as a call that writes a file.
            if (label != Module.ʘ(59) && label != Module.ʘ(58) && label != Module.ʘ(60) && label != Module.ʘ(428)) continue;
            if (string.Equals(e.Text[(split + 2)..].Trim(), name, StringComparison.OrdinalIgnoreCase))
                edits.Add(i);
        }
        if (edits.Count == 0) return (0, 0);
        // Repeat calls on the same path cycle through the list: with 3 edits, the calls land on
        // indexes 0, 1, 2, then (2 + 1) % 3 = 0 again. A different path restarts at the newest
        // edit.
        var index = lastEdited == path && lastEditIndex >= 0 ? (lastEditIndex + 1) % edits.Count : 0;
        lastEdited = path;
        lastEditIndex = index;
        conversation.ShowEntry(edits[index]);
        conversation.SetExpanded(edits[index], true);
        return (index + 1, edits.Count);
    }

    public string? Folder => (Target as SessionInfo)?.Cwd;

    // Fold the find bar away and put focus back in the prompt.
    private void CloseFind()
    {
        // Clearing FindText removes the highlights; the bar's closed state is then persisted by
        // FindChanged.
        findBar.Visible = false;
        conversation.FindText = "";
        FindChanged();
        prompt.Focus();
    }

    // The match count beside the box, and whether the two steps have anywhere to go.
    private void UpdateFindState()
    {
        var n = conversation.MatchCount;
        var at = conversation.CurrentMatch;
        // For example, 5 matches with the current one at index 2 show 3 of 5; with no current
        // match they show 5 found; an empty search shows nothing.
        findCount.Text = conversation.FindText.Length == 0 ? "" : n == 0 ? "no matches" : at >= 0 ? (at + 1) + " of " + n : n + " found";
        findPrevButton.Enabled = findNextButton.Enabled = n > 0;
    }

    // Remember which match the session's find landed on.
    private void KeepFindMatch()
    {
        // Stored as the match index, the match-case flag and the search words. An empty value is
        // written when there is no current match or search, which clears what was kept.
        if (placeId == null || IsDisposed) return;
        var at = conversation.CurrentMatch;
        Drafts.Set(Module.ʘ(1537) + placeId,
            at >= 0 && conversation.FindText.Length != 0
                ? at + Module.ʘ(116) + (conversation.MatchCase ? "on" : Module.ʘ(313)) + Module.ʘ(116) + conversation.FindText
                : "");
    }

    // Persist the find box, whether the bar is open, and match-case.
    private void FindChanged()
    {
        // Nothing is written before the first restore or without a key; the box text, the bar's
        // visibility and match-case are each stored under their own prefix.
        if (!findRestored || IsDisposed || FindKey is not { } key) return;
        Drafts.Set(key, findBox.Text);
        Drafts.Set("find_showing:" + key, findBar.Visible ? "on" : "");
        Drafts.Set("find_case:" + key, matchCaseButton.Checked ? "on" : "");
    }

    // Persist the prompt text.
    public void KeepDraft()
    {
        // Stopping the timer first keeps a pending tick from writing again after this call.
        draftTimer.Stop();
        if (!draftRestored || IsDisposed) return;
        if (DraftKey is { } key) Drafts.Set(key, prompt.Text);
    }

    // Remember how far this session's conversation was scrolled.
    public void KeepPlace()
    {
        // The conversation's place is written only when it differs from the last one written; the
        // scroll handler's timer calls this half a second after scrolling stops.
        placeTimer.Stop();
        if (placeId == null || IsDisposed) return;
        var place = conversation.Place;
        // Unchanged places are skipped, so an idle page doesn't keep writing.
        if (place == lastPlace) return;
        Places.Set(placeId, place);
        lastPlace = place;
    }

    // Show this page for a session or a thread. A session's transcript is read
    // off-thread; a page switched away from by then paints nothing.
    public async Task ShowAsync(object target)
    {
        // A running turn keeps its page; switching is refused until it ends.
        if (Running) return;
        // The old session's place is saved before placeId is cleared. A thread target also gets
        // this page recorded on it, and SideOfId comes from the index for sessions only.
        KeepPlace();
        placeId = null;
        Target = target;
        (target as WorkThread)?.Page = this;
        SideOfId = target is SessionInfo session && host.Index.SideOf.TryGetValue(session.Id, out var sideOf) ? sideOf : null;
        ForkNext = false;
        // The draft is restored only once, and only into an empty box, so text typed before the
        // first target appears is kept. Stored pictures are added only when none are attached.
        if (!draftRestored && DraftKey is { } draftKey)
        {
            if (Drafts.Of(draftKey) is { } draft && prompt.Text.Length == 0)
            {
                prompt.Text = draft;
                prompt.SelectionStart = draft.Length;
            }
            if (pictures.Count == 0)
                foreach (var p in Drafts.PicturesOf(draftKey))
                    AddPicture(p);
            draftRestored = true;
        }
        // Find state is restored once. An open bar also re-applies its search to the conversation.
        if (!findRestored && FindKey is { } findKey)
        {
            findBox.Text = Drafts.Of(findKey) ?? "";
            matchCaseButton.Checked = Drafts.Of("find_case:" + findKey) == "on";
            if (Drafts.Of("find_showing:" + findKey) == "on") { findBar.Visible = true; conversation.FindText = findBox.Text; }
            findRestored = true;
        }
        // Tasks, recap and suggestion belong to the previous target and are reset before anything
        // new shows.
        tasks.Clear();
        ShowRecap(null);
        recapCts?.Cancel();
        // The task strip's fold is stored per draft key, like the draft.
        if (DraftKey is { } taskDraftKey) taskStrip.Folded = Drafts.Of("tasks_folded:" + taskDraftKey) == "on";
        taskStrip.Show(tasks);
        // Captured here; each await below compares against it to see whether another ShowAsync has
        // run since.
        var showing = ++generation;
        suggestCts?.Cancel();
        SetSuggestion(null);
        TitleChanged?.Invoke(this, EventArgs.Empty);

        switch (target)
        {
            case SessionInfo info:
                RefreshHeader();
                conversation.Clear();
                // A placeholder info line stays visible while the transcript loads.
                AddInfo(Module.ʘ(1645));
                try
                {
                    // Reading the transcript (up to 600 turns, going by the argument) and its last
                    // context size happens off the UI thread.
                    var (turns, context) = await Task.Run(() =>
                        (Transcripts.ReadConversation(info.Path, 600), Transcripts.LastContext(info.Path)));
                    // A later switch makes this result stale, and it is dropped without touching
                    // the page.
                    if (showing != generation) return;
                    conversation.SetEntries(EntriesOf(turns));
                    // Tasks are rebuilt from every turn of the transcript, in order.
                    foreach (var t in turns) tasks.Take(t);
                    taskStrip.Show(tasks);
                    foreach (var model in turns.Select(t => t.Model).OfType<string>().Distinct())
                        host.RememberModel(model);
                    // Scroll place and selection come back from their stores before placeId is
                    // set, so restoring them doesn't write straight back.
                    lastPlace = Places.Of(info.Id);
                    conversation.GoTo(lastPlace);
                    conversation.Select(Selections.Of(info.Id));
                    // The kept match is split on '|' into at most three parts, so search words may
                    // themselves contain '|'. It is restored only when its words and match-case
                    // agree with the find now active.
                    if (Drafts.Of(Module.ʘ(1537) + info.Id) is { } kept
                        && kept.Split('|', 3) is [var at, var matchCase, var words]
                        && words == conversation.FindText
                        && (matchCase == "on") == conversation.MatchCase
                        && int.TryParse(at, out var current))
                        conversation.CurrentMatch = current;
                    // Setting placeId last switches on the scroll, selection and match handlers
                    // for this session.
                    placeId = info.Id;
                    SetContext(context?.Tokens ?? 0, context?.Model ?? "");
                }
                catch (Exception ex)
                {
                    // Errors are shown only if the page still shows this target.
                    if (showing == generation)
                    {
                        conversation.Clear();
                        AddInfo(Module.ʘ(1646) + ex.Message);
                    }
                }
                break;

            case WorkThread thread:
                SetContext(0, "");
                // The thread's sessions that the host knows, newest first; unknown ids are
                // dropped.
                var sessions = thread.Sessions
                    .Select(host.SessionById)
                    .OfType<SessionInfo>()
                    .OrderByDescending(x => x.LastWrite)
                    .ToList();
                var threadFolder = host.FolderFor(thread);
                var where = threadFolder != null ? Transcripts.FriendlyFolder(threadFolder) : Module.ʘ(1647);
                // A thread with no sessions shows only a header and focuses the prompt, so the
                // first send starts one.
                if (sessions.Count == 0)
                {
                    header.Text = Module.ʘ(1648) + thread.Name + Module.ʘ(1649) + thread.Name
                        + Module.ʘ(1650) + where + Module.ʘ(146);
                    conversation.Clear();
                    // BeginInvoke delays the focus until the current message has been handled.
                    if (IsHandleCreated) BeginInvoke(new Action(FocusPrompt));
                    break;
                }
                // The header shows the thread's state marker, name, session count and folder.
                header.Text = WorkForm.Marker(thread.State) + " " + thread.Name + Module.ʘ(64)
                    + sessions.Count + Module.ʘ(1651) + where + Module.ʘ(146);
                // The thread view is one info line per session, with its last write time and
                // title.
                conversation.SetEntries(sessions.Select(x =>
                    (StratumConversationKind.Info, $"{x.LastWrite:yyyy-MM-dd HH:mm} | {x.Title}")));
                break;

            default:
                header.Text = "";
                conversation.Clear();
                SetContext(0, "");
                break;
        }
    }

    // Bring in what another writer added to this session's file, keeping the scroll place.
    internal async Task FollowAsync(SessionInfo fresh)
    {
        // Only for the session on screen, and never while a turn runs, since that turn is already
        // writing the conversation.
        if (Running || Target is not SessionInfo shown || shown.Id != fresh.Id) return;
        Target = fresh;
        RefreshHeader();
        var showing = generation;
        // The scroll place is kept across the reload and restored after it.
        var place = conversation.Place;
        var (turns, context) = await Task.Run(() =>
            (Transcripts.ReadConversation(fresh.Path, 600), Transcripts.LastContext(fresh.Path)));
        // Dropped when the page switched, or a turn started, during the read.
        if (showing != generation || Running) return;
        conversation.SetEntries(EntriesOf(turns));
        tasks.Clear();
        foreach (var t in turns) tasks.Take(t);
        taskStrip.Show(tasks);
        conversation.GoTo(place);
        SetContext(context?.Tokens ?? 0, context?.Model ?? "");
    }

    public void Refresh(SessionInfo fresh)
    {
        // A lighter update than FollowAsync: new session data for the header and tab title only,
        // without re-reading the transcript.
        if (Target is SessionInfo shown && shown.Id == fresh.Id)
        {
            Target = fresh;
            RefreshHeader();
            TitleChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    // The header line: title, where the session is filed, its folder, branch and dates,
    // and what it's doing elsewhere.
    private void RefreshHeader()
    {
        if (Target is not SessionInfo info) return;

        // Where the session is filed: area / product / thread when the index places it, otherwise
        // a fixed text.
        var filed = host.Index.ThreadOf(info.Id) is { } t && host.Index.Owner(t) is (var area, var product)
            ? $"{area.Name} / {product.Name} / {t.Name}"
            : "session folder";
        var text = info.Title + Module.ʘ(64) + filed + "    " + info.FolderName
            + (info.Branch.Length > 0 ? "    " + info.Branch : "")
            + "    " + $"{info.Started:yyyy-MM-dd HH:mm}" + Module.ʘ(492) + $"{info.LastWrite:yyyy-MM-dd HH:mm}";
        // The tail names at most one of, in this order: a background job, the session being open
        // in another application, or a recent write by someone else. Sessions in host.Ours skip
        // the last two.
        header.Text = text + (host.BackgroundOf(info.Id) is { } bg
            ? "    " + bg.Mark + " " + bg.StateText + Module.ʘ(1546)
            : host.IsOpenElsewhere(info.Id) && !host.Ours.Contains(info.Id)
                ? "    open in another application - sending moves it to this page, "
                  + "taking its job numbering and its folder's livelist with it"
                : info.RecentlyWritten && !host.Ours.Contains(info.Id)
                    ? "    file changed recently - the answer may be live elsewhere"
                    : "");
    }

    private void AddInfo(string text)
        => conversation.Add(StratumConversationKind.Info, text);

    internal void AddNote(string text)
    {
        AddInfo(text);
        conversation.ScrollToEnd();
    }

    // The session this one answers on the side of, if any.
    internal string? SideOfId { get; set; }

    // Send the next turn as a fork of the session rather than resuming it.
    internal bool ForkNext { get; set; }

    // The folder a new session starts in when the page has no target.
    internal string? FolderOverride { get; set; }

    internal Task SendNowAsync() => SendAsync();

    private static IEnumerable<StratumConversationEntry> EntriesOf(IEnumerable<Turn> turns)
    {
        // A model caption goes only on answers where the model changes and isn't one excluded
        // value. Answers from models A, A, B get captions on the first and third.
        string? lastModel = null;
        foreach (var t in turns)
        {
            // Turns are sorted by their Who value: one value makes an Ask, one an Answer, one a
            // Tool tagged with its id, and anything else an Info line.
            if (t.Who == Module.ʘ(1185))
            {
                yield return new StratumConversationEntry(StratumConversationKind.Ask, t.Text, null, null);
            }
            else if (t.Who == Module.ʘ(28))
            {
                string? caption = null;
                if (t.Model is { Length: > 0 } model && model != Module.ʘ(1573) && model != lastModel)
                {
                    caption = ShortModel(model);
                    lastModel = model;
                }
                yield return new StratumConversationEntry(StratumConversationKind.Answer, t.Text, null, caption);
            }
            else if (t.Who == Module.ʘ(1183))
            {
                yield return new StratumConversationEntry(StratumConversationKind.Tool, t.Text, NullIfEmpty(t.Detail), null) { Tag = t.Id };
            }
            else
            {
                yield return new StratumConversationEntry(StratumConversationKind.Info, t.Text, null, null);
            }
        }
    }

    private static string? NullIfEmpty(string? text) => string.IsNullOrEmpty(text) ? null : text;

    // A model id shortened for captions: its family capitalized and its version.
    internal static string ShortModel(string model)
    {
        // Group 1 is capitalised as the family and group 2 follows after a space. Group 3 is
        // added, joined by a separator, only when it matched and is at most two characters long;
        // without a match the id is returned unchanged.
        var match = Regex.Match(model, Module.ʘ(1547));
        if (!match.Success) return model;
        var family = char.ToUpperInvariant(match.Groups[1].Value[0]) + match.Groups[1].Value[1..];
        if (!match.Groups[3].Success || match.Groups[3].Value.Length > 2)
            return family + " " + match.Groups[2].Value;
        return family + " " + match.Groups[2].Value + Module.ʘ(146) + match.Groups[3].Value;
    }

    // ── pictures ────────────────────────────────────────────────────────────

    private static IEnumerable<string> PictureFiles(IDataObject? data)
    {
        // Keeps dropped or pasted file names that have a picture extension and exist as files;
        // data without a file list gives an empty list.
        if (data?.GetData(DataFormats.FileDrop) is not string[] files) return Enumerable.Empty<string>();
        return files.Where(f => PictureExtensions.Contains(Path.GetExtension(f).ToLowerInvariant()) && File.Exists(f));
    }

    // Paste picture files or a picture from the clipboard; false when there's none.
    private bool PastePictures()
    {
        try
        {
            // Picture files on the clipboard win over a clipboard image; either way the key press
            // is then handled here.
            var files = PictureFiles(Clipboard.GetDataObject()).ToList();
            if (files.Count > 0)
            {
                foreach (var file in files) AddPictureFile(file);
                return true;
            }
            // Clipboard errors are reported on the status line and count as nothing pasted,
            // leaving the normal text paste to happen.
            if (Clipboard.ContainsImage() && Clipboard.GetImage() is { } image)
            {
                AddPicture(image);
                return true;
            }
        }
        catch (Exception ex)
        {
            host.Status(Module.ʘ(1548) + ex.Message);
        }
        return false;
    }

    private void AddPictureFile(string path)
    {
        try
        {
            // Image.FromStream needs its stream for the image's lifetime, so a Bitmap copy is made
            // and both the stream and the decoded image are disposed.
            using var stream = File.OpenRead(path);
            using var image = Image.FromStream(stream);
            AddPicture(new Bitmap(image));
        }
        catch (Exception ex)
        {
            host.Status(Path.GetFileName(path) + Module.ʘ(1549) + ex.Message);
        }
    }

    internal void AddPictureFromPreview(Image img, string? address)
    {
        AddPicture(img);
        // The address is inserted only when the prompt doesn't already mention it, so adding
        // several pictures from one page mentions it once.
        if (address is { Length: > 0 } && !prompt.Text.Contains(address))
            InsertAtCursor(Module.ʘ(1550) + address + ". ");
        host.ActivatePage(this);
    }

    // A thumbnail above the prompt; clicking it removes the picture.
    private void AddPicture(Image image)
    {
        // The thumbnail shares the image object itself, not a copy, so disposing the image is left
        // to its click handler or ClearPictures.
        pictures.Add(image);
        var size = LogicalToDeviceUnits(64);
        var box = new PictureBox
        {
            Image = image,
            SizeMode = PictureBoxSizeMode.Zoom,
            Size = new Size(size, size),
            Margin = new Padding(0, 0, LogicalToDeviceUnits(6), 0),
            Cursor = Cursors.Hand,
            BackColor = StratumTheme.EditorBack,
            BorderStyle = BorderStyle.FixedSingle,
        };
        // Draws a small cross on a half-transparent square in the top-right corner, sized in
        // logical units, as the remove mark.
        box.Paint += (_, e) =>
        {
            var side = LogicalToDeviceUnits(14);
            var mark = new Rectangle(box.ClientSize.Width - side - 2, 2, side, side);
            using var back = new SolidBrush(Color.FromArgb(200, StratumTheme.EditorBack));
            e.Graphics.FillRectangle(back, mark);
            using var pen = new Pen(StratumTheme.Text, 1.5f * DeviceDpi / 96f);
            e.Graphics.DrawLine(pen, mark.Left + 3, mark.Top + 3, mark.Right - 3, mark.Bottom - 3);
            e.Graphics.DrawLine(pen, mark.Right - 3, mark.Top + 3, mark.Left + 3, mark.Bottom - 3);
        };
        // A click removes the picture from the list and the panel and disposes both, then
        // relayouts.
        box.Click += (_, _) =>
        {
            pictures.Remove(image);
            picturesPanel.Controls.Remove(box);
            box.Dispose();
            image.Dispose();
            PicturesChanged();
        };
        // The tooltip gives the picture's pixel size.
        tips.SetToolTip(box, image.Width + Module.ʘ(1251) + image.Height + Module.ʘ(1552));
        picturesPanel.Controls.Add(box);
        PicturesChanged();
    }

    private void PicturesChanged()
    {
        // The thumbnail row is 72 logical units high while any picture is attached and hidden
        // otherwise; the ask panel is resized to match.
        var height = pictures.Count == 0 ? 0 : LogicalToDeviceUnits(72);
        picturesPanel.Visible = height > 0;
        picturesPanel.Height = height;
        SizeAskPanel();
        UpdatePlaceholder();
        host.Status(pictures.Count != 0
            ? pictures.Count + Module.ʘ(1553) + (pictures.Count == 1 ? "" : Module.ʘ(120)) + Module.ʘ(1554)
            : "");
        // Pictures are persisted with the draft once drafts are restored, so they come back with
        // the prompt text.
        if (draftRestored && DraftKey is { } key) Drafts.SetPictures(key, pictures);
    }

    private void ClearPictures()
    {
        // The thumbnails and then the images are disposed; callers that still need the pictures
        // copy them first.
        foreach (var control in picturesPanel.Controls.Cast<Control>().ToList()) control.Dispose();
        picturesPanel.Controls.Clear();
        foreach (var image in pictures) image.Dispose();
        pictures.Clear();
        PicturesChanged();
    }

    // The prompt's placeholder: a suggested reply, the pictures waiting, or the default.
    private void UpdatePlaceholder()
    {
        // A suggestion takes precedence over the picture count, which takes precedence over the
        // default text.
        prompt.PlaceholderText = suggestion != null
            ? suggestion + Module.ʘ(1559)
            : pictures.Count != 0
                ? Module.ʘ(1555) + (pictures.Count != 1 ? pictures.Count + Module.ʘ(1556) : Module.ʘ(1557)) + Module.ʘ(1558)
                : Module.ʘ(1478);
    }

    private void SetSuggestion(string? text)
    {
        suggestion = text;
        UpdatePlaceholder();
    }

    // ── after a turn ────────────────────────────────────────────────────────

    // A suggested next prompt, offered in the empty prompt; Tab takes it.
    private async Task SuggestAsync(string yourTurn, string answer)
    {
        // Nothing is suggested for an empty answer or without the Claude executable; an older
        // request is cancelled first.
        if (string.IsNullOrWhiteSpace(answer) || host.Cli.ExePath == null) return;
        suggestCts?.Cancel();
        var cts = suggestCts = new CancellationTokenSource();
        var showing = generation;
        var suggested = await host.Cli.SuggestAsync(yourTurn, answer, cts.Token);
        // A newer request replaced this one while it waited, so this result is dropped.
        if (cts != suggestCts) return;
        suggestCts = null;
        // The suggestion is shown only if nothing changed meanwhile: no cancel, same target, no
        // turn running, nothing typed, page still alive.
        if (cts.IsCancellationRequested || showing != generation || Running || prompt.Text.Length > 0 || IsDisposed) return;
        SetSuggestion(suggested);
    }

    // A recap of a long or questioning answer, with replies to choose from.
    private async Task RecapAsync(string yourTurn)
    {
        if (!host.RecapOn || host.Cli.ExePath == null) return;
        // Works on this turn's entries only, joining their answer texts.
        var entries = conversation.Entries.Skip(turnStart).ToList();
        var said = string.Join(Module.ʘ(642), entries
            .Where(e => e.Kind == StratumConversationKind.Answer)
            .Select(e => e.Text));
        // Short, plain answers get no recap: a 120-character answer without a question mark and
        // without tool calls is skipped, but the same answer with a '?' or any tool call gets one.
        if (said.Trim().Length == 0
            || said.Length < 300 && !said.Contains('?') && !entries.Any(e => e.Kind == StratumConversationKind.Tool))
            return;
        recapCts?.Cancel();
        var cts = recapCts = new CancellationTokenSource();
        var showing = generation;
        var recap = await host.Cli.RecapAsync(yourTurn, said, cts.Token);
        // Superseded by a newer recap request; this result is dropped.
        if (cts != recapCts) return;
        recapCts = null;
        // The recap is shown only when one came back and the page is still on the same target with
        // no turn running.
        if (recap == null || cts.IsCancellationRequested || showing != generation || Running || IsDisposed) return;
        ShowRecap(recap);
    }

    internal void ShowRecap(ClaudeRunner.Recap? recap)
    {
        // The old reply buttons are removed and disposed each time, whether a recap is shown or
        // hidden.
        recapShown = recap;
        foreach (var control in recapButtons.Controls.Cast<Control>().ToList())
        {
            recapButtons.Controls.Remove(control);
            control.Dispose();
        }
        // Null hides the panel.
        if (recap == null)
        {
            recapPanel.Visible = false;
            return;
        }
        foreach (var reply in recap.Replies)
        {
            var button = new StratumButton { Text = reply, AutoSize = true, Height = 28, Margin = new Padding(4, 0, 0, 0) };
            tips.SetToolTip(button, Module.ʘ(1560) + reply + "\"");
            // A reply button hides the recap, puts its text in the prompt and sends it like a
            // typed turn.
            button.Click += async (_, _) =>
            {
                ShowRecap(null);
                prompt.Text = reply;
                await SendAsync();
            };
            recapButtons.Controls.Add(button);
        }
        var close = new StratumButton { Text = Module.ʘ(981), Width = 30, Height = 28, Margin = new Padding(6, 0, 0, 0) };
        tips.SetToolTip(close, Module.ʘ(1561));
        close.Click += (_, _) => ShowRecap(null);
        recapButtons.Controls.Add(close);
        recapLabel.Text = recap.Text + (recap.Ask.Length > 0 ? Module.ʘ(64) + recap.Ask : "");
        recapPanel.BackColor = StratumTheme.Mix(StratumTheme.EditorBack, StratumTheme.Accent, StratumTheme.Current.IsDark ? 0.18 : 0.1);
        // The label's width is the page minus the buttons and padding, but at least 200; its
        // word-wrapped height sets the panel's height.
        var width = Math.Max(200, ClientSize.Width - recapButtons.PreferredSize.Width - recapPanel.Padding.Horizontal - 10);
        var height = TextRenderer.MeasureText(recapLabel.Text, recapLabel.Font, new Size(width, 0), TextFormatFlags.WordBreak).Height;
        // The panel is kept between 44 and 140 logical units high.
        recapPanel.Height = Math.Clamp(height + recapPanel.Padding.Vertical + 6, LogicalToDeviceUnits(44), LogicalToDeviceUnits(140));
        recapPanel.Visible = true;
    }

    internal bool RecapShowing => recapPanel.Visible;

    internal ClaudeRunner.Recap? RecapShown => recapShown;

    internal IReadOnlyList<string> RecapButtons => recapButtons.Controls.Cast<Control>().Select(c => c.Text).ToList();

    // ── sending ─────────────────────────────────────────────────────────────

    // Send the prompt: queue it while a turn runs, continue a background session,
    // or run a turn in the session's, the thread's or a chosen folder.
    private async Task SendAsync()
    {
        // Sends are decided in this order: empty prompt, running turn, missing executable,
        // licence, then the target.
        var text = prompt.Text.Trim();
        if (text.Length == 0 && pictures.Count == 0)
        {
            // An empty prompt with a queue and no turn running sends the next queued turn instead.
            if (!Running && queue.Count > 0)
                await SendNextQueuedAsync();
            return;
        }
        if (Running)
        {
            // While a turn runs the prompt joins the queue, with copied pictures since
            // ClearPictures disposes the originals.
            queue.Add((text, pictures.Select(p => (Image)new Bitmap(p)).ToList()));
            prompt.Text = "";
            ClearPictures();
            RefreshQueue();
            host.Status(Module.ʘ(1611) + queue.Count + Module.ʘ(1612));
            return;
        }
        // Without the Claude executable nothing can run; the prompt is left as it is.
        if (host.Cli.ExePath == null)
        {
            host.Status(Module.ʘ(953));
            return;
        }
        // An unlicensed send leaves the prompt as it is.
        if (!host.Licensed(Module.ʘ(1613))) return;

        string? resumeId = null;
        var fork = false;
        WorkThread? thread = null;
        string folder;
        switch (Target)
        {
            case SessionInfo session:
                // A session whose folder is gone can't be resumed; the status line says so.
                if (!Directory.Exists(session.Cwd))
                {
                    host.Status(Module.ʘ(1614) + session.Cwd + Module.ʘ(1615));
                    return;
                }
                // A session with a background job is continued through it instead, unless a fork
                // was asked for. Pictures can't go that way, and a job that can't continue
                // refuses.
                if (!ForkNext && host.BackgroundOf(session.Id) is { } background)
                {
                    // The prompt is left as it is, pictures included.
                    if (pictures.Count > 0)
                    {
                        host.Status(Module.ʘ(1616));
                        return;
                    }
                    if (!background.CanContinue)
                    {
                        host.Status(background.Working ? Module.ʘ(1618) : Module.ʘ(1617));
                        return;
                    }
                    // The prompt is cleared before awaiting and its text put back if the
                    // continuation failed.
                    prompt.Text = "";
                    var (continued, error) = await Background.ContinueAsync(host.Cli.ExePath, background, text);
                    if (continued)
                    {
                        AddInfo(Module.ʘ(1619));
                    }
                    else
                    {
                        prompt.Text = text;
                        AddInfo(Module.ʘ(258) + error);
                    }
                    conversation.ScrollToEnd();
                    // The host is told which session changed, or null when nothing did.
                    host.BackgroundChanged(continued ? session.Id : null);
                    return;
                }
                // A fork runs once: the flag is cleared here and the new session joins the
                // source's thread.
                if (ForkNext)
                {
                    ForkNext = false;
                    fork = true;
                    thread = host.Index.ThreadOf(session.Id);
                }
                else if (!host.Ours.Contains(session.Id) && ClaudeRunner.OpenSessions(host.Sessions).Contains(session.Id))
                {
                    // A session open elsewhere and not ours is forked after the user agrees,
                    // rather than resumed under the other application.
                    if (StratumMessageBox.Show(this, "\"" + session.Title + Module.ʘ(1620), Module.ʘ(143),
                            MessageBoxButtons.YesNo, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1) != DialogResult.Yes)
                        return;
                    fork = true;
                    thread = host.Index.ThreadOf(session.Id);
                }
                else if (session.RecentlyWritten && !host.Ours.Contains(session.Id))
                {
                    // A session written recently by someone else is resumed only after the user
                    // confirms.
                    var question = "\"" + session.Title + Module.ʘ(1621) + session.LastWrite.ToString(Module.ʘ(1622))
                        + Module.ʘ(1623) + Module.ʘ(1624);
                    if (StratumMessageBox.Show(this, question, Module.ʘ(143),
                            MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1) != DialogResult.Yes)
                        return;
                }
                // Resuming runs in the session's own folder under its id.
                folder = session.Cwd;
                resumeId = session.Id;
                break;

            case WorkThread workThread:
                thread = workThread;
                // A thread runs in its resolved folder when that exists; otherwise the user picks
                // one, which is saved on the thread.
                if (host.FolderFor(workThread) is { } threadFolder && Directory.Exists(threadFolder))
                {
                    folder = threadFolder;
                }
                else if (PickFolder(Module.ʘ(1625) + workThread.Name + Module.ʘ(1626)) is { } picked)
                {
                    // The chosen folder becomes the thread's folder and the index is saved.
                    folder = picked;
                    workThread.Folder = picked;
                    host.SaveIndex();
                }
                else
                {
                    return;
                }
                break;

            default:
                // Without a target, the override folder is used when it exists, otherwise the user
                // picks one; cancelling the picker cancels the send.
                if (FolderOverride is { } chosen && Directory.Exists(chosen))
                    folder = chosen;
                else if (PickFolder(Module.ʘ(1627)) is { } pickedFolder)
                    folder = pickedFolder;
                else
                    return;
                break;
        }

        // A worktree is asked for only for a brand-new session, not for a resume or a fork.
        var worktree = resumeId == null && !fork ? host.WorktreeName(Target, folder, text) : null;
        List<(string, byte[])> images;
        try
        {
            // Pictures are prepared before anything is cleared, so a failure leaves the prompt and
            // pictures in place.
            images = pictures.Select<Image, (string, byte[])>(ClaudeRunner.Prepare).ToList();
        }
        catch (Exception ex)
        {
            host.Status(Module.ʘ(1628) + ex.Message);
            return;
        }
        // One picture and several pictures get different prefixes on the Ask entry; with no text,
        // the prefix alone is shown.
        var attached = images.Count switch
        {
            0 => "",
            1 => Module.ʘ(1256),
            var count => Module.ʘ(1629) + count + Module.ʘ(1630),
        };
        prompt.Text = "";
        suggestCts?.Cancel();
        SetSuggestion(null);
        ClearPictures();
        // A new session starts on an empty conversation; a resume or a fork adds to the one shown.
        if (resumeId == null) conversation.Clear();
        conversation.Add(StratumConversationKind.Ask,
            attached.Length == 0 ? text : text.Length == 0 ? attached : attached + Module.ʘ(65) + text);
        conversation.ScrollToEnd();
        // From here Running is true; runCts and turn are cleared again after the run, in the lines
        // following the try block.
        var cts = runCts = new CancellationTokenSource();
        var current = turn = new ClaudeRunner.Turn();
        cancelledForQueue = false;
        RefreshQueue();
        TitleChanged?.Invoke(this, EventArgs.Empty);
        host.RunningChanged();
        // A fork starts without an id; OnEvent fills it in from the init event by ref.
        string? sessionId = fork ? null : resumeId;
        var denied = new List<string>();
        var started = TurnStarted = DateTime.Now;
        choice = host.ChoiceFor(Target);
        turnModel = null;
        chromeState = null;
        chromeCalls = 0;
        ShowRecap(null);
        recapCts?.Cancel();
        // Recorded after the Ask entry, so the turn's own entries, including the info lines added
        // next, start here.
        turnStart = conversation.Entries.Count;
        host.Status(fork
            ? Module.ʘ(1633)
            : resumeId != null
                ? Module.ʘ(1632)
                : Module.ʘ(1631) + Transcripts.FriendlyFolder(folder) + Module.ʘ(740));
        if (fork) AddInfo(Module.ʘ(1634));
        if (worktree != null) AddInfo(Module.ʘ(1635) + worktree + Module.ʘ(1636) + worktree + Module.ʘ(1637));

        try
        {
            // The choice's arguments, plus a flag and the worktree name when one is used.
            IEnumerable<string> arguments = worktree != null
                ? Choices.Arguments(choice).Concat(new[] { Module.ʘ(215), worktree })
                : Choices.Arguments(choice);
            // AskAsync calls back from other threads. Events and notes are marshalled onto the UI
            // thread with BeginInvoke, and OnEvent updates the captured sessionId by ref, which
            // the rename callback and the tail below then see.
            await host.Cli.AskAsync(folder, text, resumeId, host.Mode,
                e => BeginInvoke(new Action(() => OnEvent(e, ref sessionId, denied))),
                note => BeginInvoke(new Action(() => AddInfo(note))),
                cts.Token, fork, images, arguments,
                AskPermitAsync,
                (id, title) => TitleSessionAsync(sessionId, id, title),
                current);
            // A cancelled run is noted in the conversation; the elapsed time and any denied tools
            // are reported on the status line.
            if (cts.IsCancellationRequested) AddInfo(Module.ʘ(1189));
            host.Status(Module.ʘ(1638) + (DateTime.Now - started).TotalSeconds.ToString(Module.ʘ(313)) + Module.ʘ(1208)
                + (denied.Count > 0
                    ? Module.ʘ(1639) + string.Join(Module.ʘ(233), denied.Distinct()) + Module.ʘ(1640)
                    : Module.ʘ(146)));
        }
        catch (Exception ex)
        {
            host.Status(Module.ʘ(1641) + ex.Message);
        }

        // Clean-up runs after success and failure alike: a permit still waiting is denied and the
        // run state cleared.
        if (pendingAnswer != null) Answer(DenyAnswer(""));
        var cancelled = cts.IsCancellationRequested;
        cts.Dispose();
        runCts = null;
        turn = null;
        // Read and reset together, so the next run starts with the flag off.
        var moveOn = cancelledForQueue;
        cancelledForQueue = false;
        // A page disposed during the run stops here, before any UI work.
        if (IsDisposed) return;
        RefreshQueue();
        TitleChanged?.Invoke(this, EventArgs.Empty);
        host.RunningChanged();
        // The answer is this turn's last answer entry, or null when the turn was cancelled or gave
        // none.
        var answer = cancelled
            ? null
            : conversation.Entries.Skip(turnStart).LastOrDefault(e => e.Kind == StratumConversationKind.Answer)?.Text;

        // With an id, the session is marked ours, filed in its thread and tied to its side
        // session.
        if (sessionId != null)
        {
            host.Ours.Add(sessionId);
            if (thread != null) host.Index.Assign(sessionId, thread);
            // A side session is recorded only when it differs from the new one, and the index is
            // saved only when something was filed.
            if (SideOfId != null && SideOfId != sessionId) host.Index.SideOf[sessionId] = SideOfId;
            if (thread != null || SideOfId != null) host.SaveIndex();
            // New means a fresh session or a fork. A new session on an unpinned page is passed to
            // the host differently.
            var isNew = resumeId == null | fork;
            await host.AfterSendAsync(sessionId, isNew && !Pinned);
            if (host.SessionById(sessionId) is { } saved)
            {
                // A new session becomes the page's target; a resumed one only has its header
                // refreshed.
                if (isNew)
                {
                    Target = saved;
                    RefreshHeader();
                    TitleChanged?.Invoke(this, EventArgs.Empty);
                }
                else
                {
                    Refresh(saved);
                }
            }
        }

        // Queued turns follow a finished turn, or one cancelled for the queue. With two queued
        // after Stop, cancelled is true and moveOn false, so nothing is sent and the status
        // reports the two. After Send now both are true and the first queued turn goes out.
        if ((!cancelled | moveOn) && queue.Count > 0 && !IsDisposed)
        {
            await SendNextQueuedAsync();
            return;
        }
        // A stopped run leaves its queue waiting and says how many turns are in it.
        if (cancelled && queue.Count > 0)
            host.Status(Module.ʘ(1642) + queue.Count + Module.ʘ(1643));
        // When the queue took over, these notifications were skipped; the next turn's own tail
        // sends them.
        if (!IsDisposed) host.AnswerEnded(this, answer, cancelled);
        if (SideOfId != null && !IsDisposed) host.SideAnswered(this, cancelled ? null : answer);
        if (answer == null || IsDisposed) return;
        // Recap and suggestion run side by side: the recap starts, the suggestion is awaited, then
        // the recap.
        var recapping = RecapAsync(text);
        await SuggestAsync(text, answer);
        await recapping;
    }

    // Send the first queued turn; what was being typed stays in the prompt.
    private async Task SendNextQueuedAsync()
    {
        // The queued turn leaves the queue and goes through the prompt, so SendAsync sees it
        // exactly as if it were typed.
        var (text, queuedPictures) = queue[0];
        queue.RemoveAt(0);
        var draft = prompt.Text;
        // The draft's pictures are copied because ClearPictures disposes them before the queued
        // pictures go in.
        var draftPictures = pictures.Select(p => (Image)new Bitmap(p)).ToList();
        ClearPictures();
        prompt.Text = text;
        foreach (var picture in queuedPictures) AddPicture(picture);
        // SendAsync runs synchronously until its first await, by which point a send that got going
        // has cleared the prompt. If the prompt still holds the queued text, the send gave up, and
        // that text is kept in front of the draft so it isn't lost.
        var sending = SendAsync();
        if (prompt.Text.Trim() == text.Trim())
            draft = draft.Length > 0 ? text + Environment.NewLine + draft : text;
        prompt.Text = draft;
        prompt.SelectionStart = draft.Length;
        foreach (var picture in draftPictures) AddPicture(picture);
        RefreshQueue();
        await sending;
    }

    // One event from the running turn.
    private void OnEvent(JsonElement e, ref string? sessionId, List<string> denied)
    {
        // Each stream event is dispatched on its type field; the branches below handle init,
        // stream deltas, whole messages, tool results, usage and the final result.
        var type = Transcripts.Str(e, Module.ʘ(52));
        // The init event: it is taken only for one subtype, and supplies the session id and the
        // listed servers.
        if (type == Module.ʘ(1288))
        {
            if (Transcripts.Str(e, Module.ʘ(825)) != Module.ʘ(1289)) return;
            sessionId = Transcripts.Str(e, Module.ʘ(1290));
            host.Ours.Add(sessionId);
            // Only the one server with a particular name sets chromeState; without it chromeState
            // stays null.
            if (e.TryGetProperty(Module.ʘ(1565), out var servers) && servers.ValueKind == JsonValueKind.Array)
                foreach (var server in servers.EnumerateArray())
                    if (Transcripts.Str(server, Module.ʘ(57)) == Module.ʘ(1566))
                        chromeState = Transcripts.Str(server, Module.ʘ(193));
        }
        else if (type == Module.ʘ(1562))
        {
            // A stream event wraps an inner event, which either starts a block or carries a delta.
            if (!e.TryGetProperty(Module.ʘ(1567), out var inner)) return;
            var innerType = Transcripts.Str(inner, Module.ʘ(52));
            if (innerType == Module.ʘ(1568))
            {
                // A new block means the next text opens a new entry.
                newTextBlock = true;
                streamed = false;
            }
            else if (innerType == Module.ʘ(1569)
                     && inner.TryGetProperty(Module.ʘ(1570), out var delta)
                     && Transcripts.Str(delta, Module.ʘ(52)) == Module.ʘ(1571))
            {
                var piece = Transcripts.Str(delta, Module.ʘ(336));
                // The first piece of a block opens a new Answer entry, trimmed at its start; later
                // pieces append.
                if (newTextBlock)
                {
                    conversation.Add(StratumConversationKind.Answer, piece.TrimStart());
                    newTextBlock = false;
                }
                else
                {
                    conversation.Append(StratumConversationKind.Answer, piece);
                }
                streamed = true;
            }
        }
        else if (type == Module.ʘ(1563))
        {
            // The context size is taken from messages with an empty value in the field both
            // conditions check, and only when it is above zero.
            if (e.TryGetProperty(Module.ʘ(49), out var message) && Transcripts.Str(e, Module.ʘ(1572)).Length == 0
                && Transcripts.ContextOf(message) is { } used && used > 0)
                SetContext(used, Transcripts.Str(message, Module.ʘ(1456)));
            if (Transcripts.Str(e, Module.ʘ(1572)).Length == 0 && e.TryGetProperty(Module.ʘ(49), out var sent)
                && Transcripts.Str(sent, Module.ʘ(1456)) is { Length: > 0 } model && model != Module.ʘ(1573))
                turnModel = model;
            // The turns of a whole message: tool calls are always added, while text only when it
            // didn't already arrive as deltas.
            foreach (var t in Transcripts.TurnsOf(e))
            {
                // Calls whose name starts with one particular prefix are counted for the caption.
                if (t.Who == Module.ʘ(1183) && (t.Name?.StartsWith(Module.ʘ(1574), StringComparison.Ordinal) ?? false))
                    chromeCalls++;
                // A tool call feeds the task list and becomes a Tool entry tagged with its id, so
                // permits, results and tasks can find it later.
                if (t.Who == Module.ʘ(1183))
                {
                    if (tasks.Take(t)) taskStrip.Show(tasks);
                    var entry = conversation.Add(StratumConversationKind.Tool, t.Text);
                    entry.Tag = t.Id;
                    if (NullIfEmpty(t.Detail) is { } detail) conversation.SetDetail(entry, detail);
                }
                else if (!streamed)
                {
                    // Text shown already by streaming is skipped; otherwise the message's text is
                    // added whole.
                    conversation.Add(StratumConversationKind.Answer, t.Text);
                }
            }
        }
        else if (type == Module.ʘ(779))
        {
            // Tool results: a result with an id appends its text to the detail of the newest Tool
            // entry with that id.
            foreach (var t in Transcripts.TurnsOf(e))
            {
                if (tasks.Take(t)) taskStrip.Show(tasks);
                if (t.Who == Module.ʘ(1575) && t.Id is { Length: > 0 } id
                    && conversation.Entries.LastOrDefault(x => x.Kind == StratumConversationKind.Tool && object.Equals(x.Tag, id)) is { } tool)
                    conversation.SetDetail(tool, tool.Detail + t.Text);
            }
        }
        else if (type == Module.ʘ(1564))
        {
            // Usage reports go straight to the host.
            if (Usage.From(e) is { } usage) host.ShowUsage(usage);
        }
        else if (type == Module.ʘ(835))
        {
            // The final result: each model's context window is remembered when the event gives one
            // above zero.
            if (e.TryGetProperty(Module.ʘ(1576), out var models) && models.ValueKind == JsonValueKind.Object)
                foreach (var entry in models.EnumerateObject())
                    if (entry.Value.TryGetProperty(Module.ʘ(1577), out var window) && window.TryGetInt64(out var size) && size > 0)
                        host.RememberWindow(entry.Name, size);
            // The host is told so it can recompute the context shown against the newly known
            // window.
            host.ContextChanged(this);
            // One of three follows: a note for one subtype with an empty result, an info line for
            // a result of one particular kind, or the result as an answer when the turn produced
            // none.
            if (Transcripts.Str(e, Module.ʘ(825)) == Module.ʘ(1210) && Transcripts.Str(e, Module.ʘ(835)).Length == 0)
                AddInfo(Module.ʘ(1578));
            else if (Transcripts.Str(e, Module.ʘ(55)) == Module.ʘ(33))
                AddInfo(Transcripts.Str(e, Module.ʘ(835)));
            else if (Transcripts.Str(e, Module.ʘ(835)) is { Length: > 0 } result
                     && !conversation.Entries.Skip(turnStart).Any(x => x.Kind == StratumConversationKind.Answer))
                conversation.Add(StratumConversationKind.Answer, result);
            // The caption goes on after any fallback answer, so that answer can carry it.
            CaptionTurn(e);
            // Denied tools are collected; SendAsync lists each one once on the status line.
            if (e.TryGetProperty(Module.ʘ(1579), out var denials) && denials.ValueKind == JsonValueKind.Array)
                foreach (var denial in denials.EnumerateArray())
                    denied.Add(Transcripts.Str(denial, Module.ʘ(1459)));
        }
    }

    // The finished turn's caption (model, effort, speed, cost, time) and notes about
    // settings that didn't take.
    private void CaptionTurn(JsonElement e)
    {
        // Parts are added in a fixed order and joined with four spaces; with none, no caption is
        // set.
        var parts = new List<string>();
        if (turnModel is { Length: > 0 } model) parts.Add(ShortModel(model));
        if (choice.Effort.Length > 0)
            parts.Add(Choices.LabelOf(Choices.Efforts, choice.Effort).ToLowerInvariant() + Module.ʘ(1580));
        // The reported speed decides both the fast part of the caption and the note at the end.
        var speed = Transcripts.Str(e, Module.ʘ(1581));
        if (speed == Module.ʘ(1107)) parts.Add(Module.ʘ(1458));
        // With chrome on, the caption tells whether any counted calls were made, and how many.
        if (choice.Chrome == "on")
            parts.Add(chromeCalls <= 0 ? Module.ʘ(1582) : Module.ʘ(1583) + chromeCalls + Module.ʘ(317));
        // Costs above zero are shown with one of two formats, the finer one below 0.01.
        if (e.TryGetProperty(Module.ʘ(1584), out var costElement) && costElement.TryGetDouble(out var cost) && cost > 0)
            parts.Add(cost.ToString(cost < 0.01 ? Module.ʘ(1586) : Module.ʘ(1585), CultureInfo.InvariantCulture));
        // Under a minute, seconds alone; from a minute on, whole minutes plus the remainder.
        // 125000 ms gives 2 minutes and 125 % 60 = 5 seconds.
        if (e.TryGetProperty(Module.ʘ(1587), out var durationElement) && durationElement.TryGetDouble(out var ms))
            parts.Add(ms < 60000
                ? (ms / 1000).ToString(Module.ʘ(313)) + Module.ʘ(1208)
                : Math.Floor(ms / 60000).ToString(Module.ʘ(313)) + Module.ʘ(1588) + (ms / 1000 % 60).ToString(Module.ʘ(313)) + Module.ʘ(1208));
        // The caption goes on this turn's last answer entry only.
        if (parts.Count > 0
            && conversation.Entries.Skip(turnStart).LastOrDefault(x => x.Kind == StratumConversationKind.Answer) is { } last)
            conversation.SetCaption(last, string.Join("    ", parts));
        // Notes that fast mode was asked for but the reported speed shows it wasn't used, with the
        // reason given.
        if (choice.Fast == "on" && speed != Module.ʘ(1107))
            AddInfo(Module.ʘ(1589) + Choices.FastReason(Transcripts.Str(e, Module.ʘ(1590))) + Module.ʘ(146));
        // Notes when the chosen model is one of the known aliases but the turn ran on another
        // family, with an extra hint in one particular mode.
        if (choice.Model.Length > 0 && turnModel is { Length: > 0 } usedModel
            && Choices.Parse(usedModel) is { } parsed
            && Choices.Models.Any(IsChosenModel) && parsed.Family != choice.Model)
            AddInfo(Choices.LabelOf(Choices.Models, choice.Model) + Module.ʘ(1591) + ShortModel(usedModel) + Module.ʘ(1592)
                + (host.Mode == Module.ʘ(796) ? Module.ʘ(1593) : Module.ʘ(146)));
        // Notes when chrome was asked for but its server didn't report the expected status.
        if (choice.Chrome == "on" && chromeState != Module.ʘ(1594))
            AddInfo(chromeState == null ? Module.ʘ(1597) : Module.ʘ(1595) + chromeState + Module.ʘ(1596));
    }

    /// <summary>
    /// Matches an entry of Choices.Models by the alias stored in the choice.
    /// </summary>
    private bool IsChosenModel((string Label, string Alias) model) => model.Alias == choice.Model;

    private string? PickFolder(string description)
    {
        using var dialog = new FolderBrowserDialog { Description = description, UseDescriptionForTitle = true };
        // Null when the dialog is cancelled, which callers treat as cancelling the send.
        return dialog.ShowDialog(this) == DialogResult.OK ? dialog.SelectedPath : null;
    }

    // ── event handlers ──────────────────────────────────────────────────────

    private void ConversationZoomChanged(object? sender, EventArgs e)
    {
        ZoomChanged?.Invoke(this, EventArgs.Empty);
    }

    private void ChaptersSplitterMoved(object? sender, SplitterEventArgs e)
    {
        // Stored in logical units: a 300-pixel panel at 144 DPI is saved as 200.
        host.ChaptersWidth = (int)Math.Round(chapters.Width * 96d / DeviceDpi);
    }

    private void FindBoxTextChanged(object? sender, EventArgs e)
    {
        // The search only reaches the conversation while the bar is showing; the box text is
        // persisted either way.
        if (findBar.Visible) conversation.FindText = findBox.Text;
        FindChanged();
    }

    // Enter steps (shift backwards), Escape closes, alt+C toggles match-case.
    private void FindBoxKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Enter)
        {
            conversation.FindNext(e.Shift ? -1 : 1);
            e.Handled = e.SuppressKeyPress = true;
            return;
        }
        if (e.KeyCode == Keys.Escape)
        {
            CloseFind();
            e.Handled = e.SuppressKeyPress = true;
            return;
        }
        // Alt+C flips the button, whose change handler applies and saves match-case.
        if (e.KeyCode == Keys.C && e.Alt)
        {
            matchCaseButton.Checked = !matchCaseButton.Checked;
            e.Handled = e.SuppressKeyPress = true;
        }
    }

    private void FindPrevClick(object? sender, EventArgs e) => conversation.FindNext(-1);

    private void FindNextClick(object? sender, EventArgs e) => conversation.FindNext(1);

    private void FindCloseClick(object? sender, EventArgs e) => CloseFind();

    private void MatchCaseChanged(object? sender, EventArgs e)
    {
        conversation.MatchCase = matchCaseButton.Checked;
        FindChanged();
    }

    private void MatchesChanged(object? sender, EventArgs e)
    {
        UpdateFindState();
        KeepFindMatch();
    }

    private void AllowOnceClick(object? sender, EventArgs e)
    {
        // Allowing once sends the input back as it came.
        Answer(new { behavior = Module.ʘ(1283), updatedInput = permitInput });
    }

    private void AlwaysClick(object? sender, EventArgs e)
    {
        // Always also carries the rules worked out in ShowPermit.
        Answer(new { behavior = Module.ʘ(1283), updatedInput = permitInput, updatedPermissions = alwaysRules });
    }

    private void DenyClick(object? sender, EventArgs e) => Answer(DenyAnswer(denyReason.Text));

    private void DenyReasonKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Enter)
        {
            e.Handled = e.SuppressKeyPress = true;
            Answer(DenyAnswer(denyReason.Text));
        }
    }

    // A task in the strip: scroll to the tool call that made it.
    private void TaskClicked(object? sender, string id)
    {
        // The newest Tool entry with that id is shown.
        for (var i = conversation.Entries.Count - 1; i >= 0; i--)
        {
            if (conversation.Entries[i].Kind == StratumConversationKind.Tool && object.Equals(conversation.Entries[i].Tag, id))
            {
                conversation.ShowEntry(i);
                return;
            }
        }
    }

    private void TaskStripFoldedChanged(object? sender, EventArgs e)
    {
        // Saved under the draft key, so ShowAsync restores it for the same session or the shared
        // page.
        if (DraftKey is { } key) Drafts.Set("tasks_folded:" + key, taskStrip.Folded ? "on" : "");
    }

    private void ApproveFirstClick(object? sender, EventArgs e) => ApprovePlan(Module.ʘ(790));

    private void ApproveSecondClick(object? sender, EventArgs e) => ApprovePlan(Module.ʘ(787));

    private void ApproveThirdClick(object? sender, EventArgs e) => ApprovePlan(Module.ʘ(793));

    private void KeepPlanningClick(object? sender, EventArgs e) => Answer(KeepPlanningAnswer(planFeedback.Text));

    private void PlanFeedbackKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Enter)
        {
            e.Handled = e.SuppressKeyPress = true;
            Answer(KeepPlanningAnswer(planFeedback.Text));
        }
    }

    private void PlanBoxTextChanged(object? sender, EventArgs e) => UpdatePlanLabel();

    /// <summary>
    /// Event handlers are async void; the work itself lives in the Task-returning method.
    /// </summary>
    private async void SendNowClick(object? sender, EventArgs e) => await SendQueuedNowAsync();

    private void EditQueuedClick(object? sender, EventArgs e) => EditLastQueued();

    private void ClearQueueClick(object? sender, EventArgs e)
    {
        // Queued pictures are copies the queue owns, so clearing disposes them.
        foreach (var (_, queuedPictures) in queue)
            foreach (var picture in queuedPictures)
                picture.Dispose();
        queue.Clear();
        RefreshQueue();
    }

    // Dragging the prompt's splitter sets how many lines the box shows.
    private void AskSplitterMoved(object? sender, SplitterEventArgs e)
    {
        // Converts the dragged height back to lines: a 200-pixel panel with chrome 10, a zero-line
        // height of 8 and 20-pixel lines gives round(182 / 20) = 9 lines.
        var lines = Math.Clamp(
            (int)Math.Round((double)(askPanel.Height - AskChrome - prompt.HeightForLines(0)) / Math.Max(1, prompt.LineSpacing)),
            1, 30);
        var changed = lines != boxLines;
        boxLines = lines;
        SizeAskPanel();
        // Only a real change is reported, so the host doesn't save the same value again.
        if (changed) BoxLinesChanged?.Invoke(this, EventArgs.Empty);
    }

    private void PageResized(object? sender, EventArgs e) => SizeAskPanel();

    private void PromptLinesChanged(object? sender, EventArgs e) => SizeAskPanel();

    private void ConversationScrolled(object? sender, EventArgs e)
    {
        if (placeId != null)
        {
            // Restarting the timer on each scroll debounces the save until scrolling rests for
            // half a second.
            placeTimer.Stop();
            placeTimer.Start();
        }
    }

    private void PlaceTimerTick(object? sender, EventArgs e) => KeepPlace();

    private void ConversationSelectionChanged(object? sender, EventArgs e)
    {
        // Selections are saved immediately, without a timer, and only once a session's place is
        // set.
        if (placeId != null) Selections.Set(placeId, conversation.Selection);
    }

    private void LinkClicked(object? sender, StratumLinkEventArgs e)
    {
        // Unhandled links fall through to the conversation's default handling.
        e.Handled = OpenLink(e.Target);
    }

    private void PromptTextChanged(object? sender, EventArgs e)
    {
        // Each change restarts the half-second timer; before the draft is restored, typing isn't
        // persisted.
        if (draftRestored)
        {
            draftTimer.Stop();
            draftTimer.Start();
        }
    }

    private void DraftTimerTick(object? sender, EventArgs e) => KeepDraft();

    private async void SendClick(object? sender, EventArgs e) => await SendAsync();

    // ctrl+enter sends, ctrl+shift+enter sends now; Tab takes the suggestion into an
    // empty prompt; ctrl+V and shift+Insert paste pictures.
    private async void PromptKeyDown(object? sender, KeyEventArgs e)
    {
        // Ctrl+Shift+Enter is checked first, because the Ctrl+Enter test would also match it.
        if (e.KeyCode == Keys.Enter && e.Control && e.Shift)
        {
            e.SuppressKeyPress = true;
            await SendQueuedNowAsync();
        }
        else if (e.KeyCode == Keys.Enter && e.Control)
        {
            e.SuppressKeyPress = true;
            await SendAsync();
        }
        else if (e.KeyCode == Keys.Tab && e.Modifiers == Keys.None && suggestion != null && prompt.Text.Length == 0)
        {
            // Tab with an empty prompt copies the suggestion in and clears the placeholder.
            e.SuppressKeyPress = true;
            prompt.Text = suggestion;
            prompt.SelectionStart = suggestion.Length;
            SetSuggestion(null);
        }
        else if ((e.KeyCode == Keys.V && e.Control || e.KeyCode == Keys.Insert && e.Shift) && PastePictures())
        {
            // The key is swallowed only when pictures were pasted; otherwise the normal text paste
            // goes ahead.
            e.SuppressKeyPress = true;
        }
    }

    private void PromptPreviewKeyDown(object? sender, PreviewKeyDownEventArgs e)
    {
        // Marking Tab as an input key keeps it from moving focus, so PromptKeyDown gets to take
        // the suggestion.
        if (e.KeyCode == Keys.Tab && e.Modifiers == Keys.None && suggestion != null && prompt.Text.Length == 0)
            e.IsInputKey = true;
    }

    /// <summary>
    /// Entering the prompt starts fetching the folder's mention data ahead of completion.
    /// </summary>
    private void PromptEnter(object? sender, EventArgs e) => Mentions.Prefetch(PageFolder, host.Cli);

    private static void PromptDragEnter(object? sender, DragEventArgs e)
    {
        // Only file lists and bitmaps are accepted, and only as a copy.
        e.Effect = e.Data?.GetDataPresent(DataFormats.FileDrop) == true || e.Data?.GetDataPresent(DataFormats.Bitmap) == true
            ? DragDropEffects.Copy
            : DragDropEffects.None;
    }

    // Dropped pictures are attached (with alt held, mentioned instead); other files
    // are mentioned in the prompt.
    private void PromptDragDrop(object? sender, DragEventArgs e)
    {
        // Bitmap data is copied and attached even with Alt held.
        if (e.Data?.GetData(DataFormats.Bitmap) is Image image) AddPicture(new Bitmap(image));
        // With Alt held (key state 32), picture files aren't attached, so all dropped files become
        // mentions.
        var pictureFiles = (e.KeyState & 32) != 0 ? new List<string>() : PictureFiles(e.Data).ToList();
        foreach (var file in pictureFiles) AddPictureFile(file);
        if (e.Data?.GetData(DataFormats.FileDrop) is string[] dropped)
        {
            // Every dropped file not attached as a picture, including unreadable pictures that
            // failed to load, is mentioned.
            var others = dropped.Except(pictureFiles).ToList();
            if (others.Count > 0) InsertAtCursor(string.Join(" ", others.Select(MentionOf)) + " ");
        }
    }

    /// <summary>
    /// File completions relative to the page's folder.
    /// </summary>
    private IReadOnlyList<StratumCompletionItem> FileItems(string text) => Mentions.FileItems(PageFolder, text);

    private IReadOnlyList<StratumCompletionItem> CommandItems(string text) =>
        Mentions.CommandItems(PageFolder, text, host.Cli, CommandsArrived);

    /// <summary>
    /// Called when the command list arrives, possibly off the UI thread; the popup refreshes on the
    /// UI thread.
    /// </summary>
    private void CommandsArrived()
    {
        try
        {
            // A page without a handle can't be invoked; that exception is ignored because there is
            // nothing to refresh.
            BeginInvoke(new Action(() =>
            {
                if (!IsDisposed) completion.Refresh();
            }));
        }
        catch (InvalidOperationException)
        {
        }
    }
}
