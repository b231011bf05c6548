/*
 * A WinForms control that shows and drives one thread's remote state: whether a server runs for
 * the followed page's folder, and the thread's list of cloud links. The host calls Follow to point
 * it at a page, thread and thread path, and RefreshAll then rebuilds the title, the server text
 * and the link list from those fields. Host behaviour comes in through replaceable delegates, and
 * server and cloud work goes through Remote. Link changes raise IndexChanged, and server starts
 * and stops raise ServersChanged. A timer re-reads the server state every three seconds while the
 * control is visible.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Lorledor.UI;

namespace Lorledor.Work;

/// <summary>One thread's remote: the server it can start, phrased plainly (which project, since
/// when, whether a phone's order would spawn), the stop, and the thread's cloud links, each
/// linked, opened, teleported to, sent to and unlinked with one click.</summary>
internal sealed class RemotePanel : UserControl
{
    private readonly StratumLabel titleLabel;
    private readonly StratumLabel serverLabel;
    private readonly StratumButton startButton;
    private readonly StratumButton stopButton;
    private readonly StratumLabel cloudLabel;
    private readonly StratumList linkList;
    private readonly StratumTextBox linkBox;
    private readonly StratumButton linkButton;
    private readonly StratumButton newCloudButton;
    private readonly StratumButton openButton;
    private readonly StratumButton teleportButton;
    private readonly StratumButton unlinkButton;
    private readonly StratumLabel detailLabel;
    private readonly Panel sendPanel;
    private readonly StratumTextBox sendBox;
    private readonly StratumButton sendButton;
    /// <summary>
    /// This is the WinForms timer, so its ticks run on the UI thread and OnPollTick may touch
    /// controls directly.
    /// </summary>
    private readonly Timer pollTimer;

    private SessionPage? page;
    private WorkThread? thread;
    private string? folder;
    private string? threadPath;
    /// <summary>
    /// Replaces the friendly folder name in the title until Follow clears it; SetStatus,
    /// StartServer and the Stop handler set it.
    /// </summary>
    private string? status;
    /// <summary>
    /// Count of sends in flight. SendAsync refuses to start while it is above zero, and
    /// UpdateButtons keeps Send disabled, so only one send runs at a time.
    /// </summary>
    private int sending;

    /// <summary>
    /// Host-supplied hooks. The constructor gives each one a default (Licensed true, ChoiceFor
    /// Choice.None, MadeHere 0, WorktreeFor false), so the panel works before the host assigns
    /// them.
    /// </summary>
    public Func<string> Exe;
    public Func<string> Mode;
    public Func<string, bool> Licensed;
    public Func<object, Choice> ChoiceFor;
    public Func<string, int> MadeHere;
    public Func<object, bool> WorktreeFor;

    /// <summary>
    /// Filled in by LoadCliVersionAsync. versionAsked makes RefreshServer start that fetch only
    /// once, on the first refresh where Exe returns a string of nonzero length.
    /// </summary>
    private Version? cliVersion;
    private bool versionAsked;
    /// <summary>
    /// The prompt last used to start a new cloud session. Link uses it as a new link's note only
    /// while the prompt box still holds that same text.
    /// </summary>
    private string? lastCloudPrompt;

    public event Action? IndexChanged;
    public event Action? ServersChanged;

    public RemotePanel()
    {
        titleLabel = new StratumLabel { Dock = DockStyle.Top, AutoSize = false, Padding = new Padding(6, 4, 6, 2) };
        serverLabel = new StratumLabel { Dock = DockStyle.Top, AutoSize = false, Padding = new Padding(8, 4, 8, 2) };
        serverLabel.TextAlign = System.Drawing.ContentAlignment.TopLeft;
        startButton = new StratumButton { Text = Module.ʘ(1324), AutoSize = true };
        stopButton = new StratumButton { Text = Module.ʘ(218), AutoSize = true, Enabled = false };
        cloudLabel = new StratumLabel { Dock = DockStyle.Top, AutoSize = false, Padding = new Padding(6, 8, 6, 2) };
        linkList = new StratumList { Dock = DockStyle.Top };
        linkBox = new StratumTextBox { Width = 300, PlaceholderText = Module.ʘ(1325) };
        linkButton = new StratumButton { Text = Module.ʘ(1326), AutoSize = true, Enabled = false };
        newCloudButton = new StratumButton { Text = Module.ʘ(220), AutoSize = true };
        openButton = new StratumButton { Text = Module.ʘ(103), AutoSize = true, Enabled = false };
        teleportButton = new StratumButton { Text = Module.ʘ(1327), AutoSize = true, Enabled = false };
        unlinkButton = new StratumButton { Text = Module.ʘ(1328), AutoSize = true, Enabled = false };
        detailLabel = new StratumLabel { Dock = DockStyle.Fill, AutoSize = false, Padding = new Padding(8, 6, 8, 6) };
        detailLabel.TextAlign = System.Drawing.ContentAlignment.TopLeft;
        sendPanel = new Panel { Dock = DockStyle.Bottom, Height = 70, Padding = new Padding(6, 4, 6, 4) };
        sendBox = new StratumTextBox { Dock = DockStyle.Fill, Multiline = true, PlaceholderText = Module.ʘ(1329) };
        sendButton = new StratumButton { Text = Module.ʘ(222), AutoSize = true, Dock = DockStyle.Right, Enabled = false };
        pollTimer = new Timer { Interval = 3000 };

        Exe = () => Module.ʘ(74);
        Mode = () => Module.ʘ(793);
        Licensed = _ => true;
        ChoiceFor = _ => Choice.None;
        MadeHere = _ => 0;
        WorktreeFor = _ => false;

        var serverRow = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(4, 2, 4, 2), WrapContents = true };
        serverRow.Controls.AddRange(new Control[] { startButton, stopButton });
        var linkRow = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(4, 2, 4, 2), WrapContents = true };
        linkRow.Controls.AddRange(new Control[] { linkBox, linkButton, newCloudButton });
        var actionRow = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(4, 2, 4, 2), WrapContents = true };
        actionRow.Controls.AddRange(new Control[] { openButton, teleportButton, unlinkButton });
        sendPanel.Controls.Add(sendBox);
        sendPanel.Controls.Add(sendButton);

        // Heights are given in logical units and scaled to the current DPI.
        titleLabel.Height = LogicalToDeviceUnits(40);
        serverLabel.Height = LogicalToDeviceUnits(76);
        cloudLabel.Height = LogicalToDeviceUnits(40);
        linkList.Height = LogicalToDeviceUnits(120);

        // Docking is laid out from the last added control back to the first. So titleLabel, added
        // last, sits at the very top with the other top rows under it. The bottom send panel is
        // placed next, and the Fill detail label, added first, takes whatever space is left.
        Controls.Add(detailLabel);
        Controls.Add(sendPanel);
        Controls.Add(actionRow);
        Controls.Add(linkList);
        Controls.Add(linkRow);
        Controls.Add(cloudLabel);
        Controls.Add(serverRow);
        Controls.Add(serverLabel);
        Controls.Add(titleLabel);

        var tips = new ToolTip();
        tips.SetToolTip(startButton, Module.ʘ(1330));
        tips.SetToolTip(stopButton, Module.ʘ(1331));
        tips.SetToolTip(newCloudButton, Module.ʘ(1332));
        tips.SetToolTip(teleportButton, Module.ʘ(1333));

        startButton.Click += OnStartClick;
        stopButton.Click += OnStopClick;
        linkBox.TextChanged += OnLinkTextChanged;
        linkButton.Click += OnLinkClick;
        newCloudButton.Click += OnNewCloudClick;
        openButton.Click += OnOpenClick;
        teleportButton.Click += OnTeleportClick;
        unlinkButton.Click += OnUnlinkClick;
        linkList.SelectedIndexChanged += OnSelectedIndexChanged;
        linkList.DoubleClick += OnListDoubleClick;
        sendButton.Click += OnSendClick;
        sendBox.TextChanged += OnSendTextChanged;
        sendBox.KeyDown += OnSendKeyDown;
        pollTimer.Tick += OnPollTick;
        pollTimer.Start();

        // Changed is a static event, so it holds this panel until Dispose unsubscribes. The direct
        // call applies the current colours at once.
        StratumTheme.Changed += OnThemeChanged;
        OnThemeChanged(null, EventArgs.Empty);
        RefreshAll();
    }

    /// <summary>
    /// Maps the list's selected row to the thread's link at the same index, which works because
    /// RefreshCloud adds one row per link in list order. Returns null with no thread, no selection,
    /// or an index past the end of the list.
    /// </summary>
    private CloudLink? Selected
    {
        get
        {
            if (thread == null || linkList.SelectedIndex < 0 || linkList.SelectedIndex >= thread.Cloud.Count)
                return null;
            return thread.Cloud[linkList.SelectedIndex];
        }
    }

    /// <summary>
    /// Returns early when the page, the thread and the page's folder all match the current ones, so
    /// repeated calls keep the status and the selection. A call that changes only threadPath is
    /// also ignored by this check.
    /// </summary>
    public void Follow(SessionPage? page, WorkThread? thread, string? threadPath)
    {
        string? pageFolder = page?.PageFolder;
        if (page == this.page && thread == this.thread && pageFolder == folder)
            return;
        this.page = page;
        this.thread = thread;
        this.threadPath = threadPath;
        folder = pageFolder;
        // Clearing the status makes the title show the new folder's friendly name instead of a
        // message about the previous one.
        status = null;
        RefreshAll();
    }

    private void RefreshAll()
    {
        titleLabel.Text = folder == null
            ? Module.ʘ(1336)
            : Module.ʘ(1334) + (thread != null ? thread.Name : Module.ʘ(1335)) + Module.ʘ(65) + (status ?? Transcripts.FriendlyFolder(folder));
        RefreshServer();
        RefreshCloud();
    }

    private void RefreshServer()
    {
        // Reads the server for this folder from Remote on every refresh, because the poll timer
        // relies on this method to notice a server that exits on its own.
        Remote.Server? server = folder == null ? null : Remote.ServerFor(folder);
        bool running = server != null && server.Running;
        // A server that is not running and has no Ended value is handed to Remote.Ended, and
        // listeners are told through ServersChanged.
        if (server != null && !running && !server.Ended.HasValue)
        {
            Remote.Ended(server);
            ServersChanged?.Invoke();
        }
        int made = folder == null ? 0 : MadeHere(folder);
        if (!versionAsked && Exe().Length > 0)
        {
            versionAsked = true;
            _ = LoadCliVersionAsync();
        }
        // The worktree choice matters only while no server runs. It changes both the state line
        // and the Start button's caption.
        bool worktree = !running && WorktreeFor(page?.Target!);

        string text;
        if (folder != null)
        {
            string state;
            if (!running)
            {
                state = Module.ʘ(1337) + (worktree ? Module.ʘ(1338) : Module.ʘ(74));
            }
            else
            {
                // With no count the line is fixed. A count of 1 picks a different suffix from
                // larger counts, and server.Spawns adds one more part.
                string madeLine = made != 0
                    ? made + Module.ʘ(229) + (made == 1 ? Module.ʘ(74) : Module.ʘ(120)) + Module.ʘ(1342) + (server!.Spawns ? Module.ʘ(1343) : Module.ʘ(74)) + Module.ʘ(146)
                    : Module.ʘ(1344);
                state = Module.ʘ(1339) + server!.Since.ToString(Module.ʘ(616)) + Module.ʘ(1340)
                    + (server.Spawns ? Module.ʘ(1341) : Module.ʘ(74)) + Module.ʘ(640) + madeLine + Module.ʘ(1345);
            }
            text = state + Module.ʘ(65) + Remote.ProjectsLine(cliVersion);
        }
        else
        {
            text = Module.ʘ(1346);
        }
        serverLabel.Text = text;
        startButton.Text = worktree ? Module.ʘ(1347) : Module.ʘ(1324);
        // Start also needs the folder to exist on disk right now, so a deleted folder disables it
        // at the next poll.
        startButton.Enabled = folder != null && !running && Directory.Exists(folder);
        stopButton.Enabled = running;
    }

    /// <summary>
    /// The await resumes on the UI thread, so RefreshServer may update controls. The refresh is
    /// skipped if the panel was disposed while the version was being fetched.
    /// </summary>
    private async Task LoadCliVersionAsync()
    {
        cliVersion = await Remote.CliVersionAsync(Exe());
        if (!IsDisposed)
            RefreshServer();
    }

    /// <summary>
    /// Needs a folder and a passing license check. The server is named after the thread, or after
    /// the friendly folder name when the thread has no name or an empty one.
    /// </summary>
    private void StartServer()
    {
        if (folder == null)
            return;
        if (!Licensed(Module.ʘ(1348)))
            return;
        string? threadName = thread?.Name;
        string name = threadName != null && threadName.Length > 0 ? threadName : Transcripts.FriendlyFolder(folder);
        var (server, note) = Remote.StartServer(Exe(), folder, name, Mode(), ChoiceFor(page?.Target!).Chrome, threadPath ?? Module.ʘ(74), WorktreeFor(page?.Target!));
        // On failure the note is prefixed with a fixed text; on success the note alone becomes the
        // status.
        status = server == null ? Module.ʘ(1349) + note : note;
        RefreshAll();
        ServersChanged?.Invoke();
    }

    /// <summary>
    /// Rebuilds one row per link and restores the selection by link Id, not by index. For example,
    /// if the selected link sits at index 2 and link 0 is removed, FindIndex returns 1 and row 1 is
    /// selected again.
    /// </summary>
    private void RefreshCloud()
    {
        string? keep = Selected?.Id;
        linkList.Items.Clear();
        if (thread != null)
        {
            string count = thread.Cloud.Count != 0 ? thread.Cloud.Count + Module.ʘ(1351) : Module.ʘ(1352);
            cloudLabel.Text = Module.ʘ(1350) + thread.Name + Module.ʘ(65) + count;
        }
        else
        {
            cloudLabel.Text = Module.ʘ(1353);
        }
        if (thread != null)
        {
            foreach (CloudLink link in thread.Cloud)
            {
                string sent = link.SentAt is DateTime at ? Module.ʘ(1355) + at.ToString(Module.ʘ(122)) : Module.ʘ(74);
                linkList.Items.Add(Module.ʘ(1354) + (link.Note.Length > 0 ? link.Note : link.Id) + sent);
            }
        }
        int index = keep == null || thread == null ? -1 : thread.Cloud.FindIndex(c => c.Id == keep);
        // When no link is reselected, the detail text is reset here because nothing is shown for a
        // selection.
        if (index >= 0)
            linkList.SelectedIndex = index;
        else
            detailLabel.Text = thread?.Cloud.Count > 0 ? Module.ʘ(1356) : Module.ʘ(74);
        UpdateButtons();
    }

    /// <summary>
    /// Buttons are updated first so they follow the selection. With no link selected it returns,
    /// leaving the detail text as it was.
    /// </summary>
    private void ShowDetail()
    {
        UpdateButtons();
        CloudLink? link = Selected;
        if (link == null)
            return;
        string head = (link.Note.Length > 0 ? link.Note + Module.ʘ(65) : Module.ʘ(74))
            + link.Id + Module.ʘ(65) + link.Url + Module.ʘ(1357) + link.Added.ToString(Module.ʘ(122));
        // The last sent text has its newlines flattened and is shortened to 200 characters before
        // the result is appended.
        string sent = link.SentAt is DateTime at
            ? Module.ʘ(1358) + at.ToString(Module.ʘ(122)) + Module.ʘ(169) + Transcripts.Shorten(link.LastSent.Replace('\n', ' '), 200) + Module.ʘ(65) + link.LastResult
            : Module.ʘ(74);
        detailLabel.Text = head + sent + Module.ʘ(1359);
    }

    /// <summary>
    /// Returns the status text it set, so a caller sees the outcome. It refuses when there is no
    /// thread, when Remote.CloudId cannot read an Id from the paste, or when that Id is already
    /// linked to this thread.
    /// </summary>
    internal string Link(string pasted)
    {
        if (thread == null)
            return SetStatus(Module.ʘ(1360));
        string? id = Remote.CloudId(pasted);
        if (id == null)
            return SetStatus(Module.ʘ(1361));
        if (thread.Cloud.Any(c => c.Id == id))
            return SetStatus(Module.ʘ(1362));
        string? prompt = page?.PromptBox.Text.Trim();
        // For example, if the box holds the same prompt that started the last new cloud session,
        // the link's note is that prompt shortened to 80 characters.
        string note = prompt != null && prompt.Length > 0 && lastCloudPrompt == prompt
            ? Transcripts.Shorten(prompt.Replace('\n', ' '), 80)
            : Module.ʘ(74);
        thread.Cloud.Add(new CloudLink { Id = id, Note = note });
        linkBox.Text = Module.ʘ(74);
        IndexChanged?.Invoke();
        RefreshCloud();
        // After the rebuild the new link is the last row, so selecting it shows its detail.
        linkList.SelectedIndex = thread.Cloud.Count - 1;
        return SetStatus(Module.ʘ(1363) + id + Module.ʘ(492) + thread.Name + Module.ʘ(146));
    }

    /// <summary>
    /// The license is checked before anything else. An empty prompt is refused and focus moves to
    /// the prompt box so the user can type one.
    /// </summary>
    private void NewCloud()
    {
        if (!Licensed(Module.ʘ(1364)))
            return;
        if (folder == null || page == null)
            return;
        string prompt = page.PromptBox.Text.Trim();
        if (prompt.Length == 0)
        {
            SetStatus(Module.ʘ(1365));
            page.FocusPrompt();
            return;
        }
        // Remembered so a link pasted after this session starts can take the prompt as its note.
        lastCloudPrompt = prompt;
        Report(Remote.NewCloud(Exe(), folder, prompt), Module.ʘ(1366));
    }

    /// <summary>
    /// Asks for confirmation, and only a Yes answer removes the link.
    /// </summary>
    private void Unlink()
    {
        CloudLink? link = Selected;
        if (link == null || thread == null)
            return;
        string question = Module.ʘ(1367) + link.Id + Module.ʘ(1368) + thread.Name + Module.ʘ(1369);
        if (StratumMessageBox.Show(this, question, Module.ʘ(143), MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1) != DialogResult.Yes)
            return;
        UnlinkNow(link);
    }

    /// <summary>
    /// Removes the link without asking. With no thread nothing is removed, but listeners are still
    /// notified and the status still reports the Id.
    /// </summary>
    internal void UnlinkNow(CloudLink link)
    {
        thread?.Cloud.Remove(link);
        IndexChanged?.Invoke();
        SetStatus(Module.ʘ(1370) + link.Id + Module.ʘ(146));
        RefreshCloud();
    }

    /// <summary>
    /// Needs a selected link, non-blank text, no other send in flight and a passing license check.
    /// The counter goes up before the await and comes down in finally, so Send stays disabled for
    /// the whole call.
    /// </summary>
    private async Task SendAsync()
    {
        CloudLink? link = Selected;
        if (link == null || sendBox.Text.Trim().Length == 0 || sending > 0)
            return;
        if (!Licensed(Module.ʘ(1373)))
            return;
        string text = sendBox.Text.Trim();
        sending++;
        UpdateButtons();
        try
        {
            var (ok, error) = await Remote.SendAsync(Exe(), folder ?? Module.ʘ(74), link.Id, text);
            // The attempt is recorded on the link whether it succeeded or not, and IndexChanged
            // tells the host the link changed.
            link.LastSent = text;
            link.SentAt = DateTime.Now;
            link.LastResult = ok ? Module.ʘ(1374) : Module.ʘ(248) + error;
            IndexChanged?.Invoke();
            // The box is cleared only on success, so failed text stays ready to resend.
            if (ok)
                sendBox.Text = Module.ʘ(74);
            SetStatus(ok ? Module.ʘ(259) + link.Id + Module.ʘ(1375) : Module.ʘ(258) + error);
        }
        finally
        {
            sending--;
        }
        RefreshCloud();
        ShowDetail();
    }

    /// <summary>
    /// A null error means success and shows the ok text; otherwise the error is shown after a fixed
    /// prefix.
    /// </summary>
    private void Report(string? error, string ok)
    {
        SetStatus(error == null ? ok : Module.ʘ(930) + error);
    }

    /// <summary>
    /// Builds the title the same way RefreshAll does, but with the given text in place of the
    /// folder name.
    /// </summary>
    private string SetStatus(string text)
    {
        status = text;
        titleLabel.Text = Module.ʘ(1334) + (thread != null ? thread.Name : Module.ʘ(1335)) + Module.ʘ(65) + text;
        return text;
    }

    private void OpenUrl(string url)
    {
        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            // No handler for the address: the title says so rather than the click doing nothing.
            SetStatus("Could not open " + url + " - " + ex.Message);
        }
    }

    /// <summary>
    /// Link needs a thread and some pasted text, New needs a folder and a page, the link actions
    /// need a selection, and Send also needs no send in flight and non-blank text.
    /// </summary>
    private void UpdateButtons()
    {
        CloudLink? link = Selected;
        linkButton.Enabled = thread != null && linkBox.Text.Trim().Length > 0;
        newCloudButton.Enabled = folder != null && page != null;
        openButton.Enabled = teleportButton.Enabled = unlinkButton.Enabled = link != null;
        sendButton.Enabled = link != null && sending == 0 && sendBox.Text.Trim().Length > 0;
    }

    /// <summary>
    /// These members expose the shown text and the button states to other code in the assembly.
    /// </summary>
    internal string TitleText => titleLabel.Text;
    internal string ServerText => serverLabel.Text;
    internal string CloudText => cloudLabel.Text + Module.ʘ(65) + string.Join(Module.ʘ(65), linkList.Items.Cast<object>());
    internal string DetailText => detailLabel.Text;
    internal bool StartEnabled => startButton.Enabled;
    internal bool StopEnabled => stopButton.Enabled;

    internal void RefreshNow()
    {
        RefreshAll();
    }

    /// <summary>
    /// Runs the same path as the Send button and returns its task so the caller can await the
    /// result.
    /// </summary>
    internal Task PressSend(string text)
    {
        sendBox.Text = text;
        return SendAsync();
    }

    internal void Select(int i)
    {
        linkList.SelectedIndex = i;
    }

    /// <summary>
    /// Because the theme event is static, it can fire after this panel is disposed, so it returns
    /// early in that case.
    /// </summary>
    private void OnThemeChanged(object? sender, EventArgs e)
    {
        if (IsDisposed)
            return;
        BackColor = sendPanel.BackColor = StratumTheme.WindowBack;
        cloudLabel.ForeColor = detailLabel.ForeColor = StratumTheme.Text;
        titleLabel.ForeColor = serverLabel.ForeColor = StratumTheme.Text;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            StratumTheme.Changed -= OnThemeChanged;
            pollTimer.Dispose();
        }
        base.Dispose(disposing);
    }

    private void OnStartClick(object? sender, EventArgs e)
    {
        StartServer();
    }

    /// <summary>
    /// Stops the server, sets a status, refreshes, and tells listeners the set of servers changed.
    /// </summary>
    private void OnStopClick(object? sender, EventArgs e)
    {
        if (folder != null)
        {
            Remote.StopServer(folder);
            status = Module.ʘ(1371);
            RefreshAll();
            ServersChanged?.Invoke();
        }
    }

    private void OnLinkTextChanged(object? sender, EventArgs e)
    {
        UpdateButtons();
    }

    private void OnLinkClick(object? sender, EventArgs e)
    {
        Link(linkBox.Text);
    }

    private void OnNewCloudClick(object? sender, EventArgs e)
    {
        NewCloud();
    }

    private void OnOpenClick(object? sender, EventArgs e)
    {
        CloudLink? link = Selected;
        if (link != null)
            OpenUrl(link.Url);
    }

    /// <summary>
    /// Needs both a selected link and a folder. Remote.Teleport returns an error text or null, and
    /// Report turns that into the status.
    /// </summary>
    private void OnTeleportClick(object? sender, EventArgs e)
    {
        CloudLink? link = Selected;
        if (link != null && folder != null)
            Report(Remote.Teleport(Exe(), folder, link.Id), Module.ʘ(1372));
    }

    private void OnUnlinkClick(object? sender, EventArgs e)
    {
        Unlink();
    }

    private void OnSelectedIndexChanged(object? sender, EventArgs e)
    {
        ShowDetail();
    }

    private void OnListDoubleClick(object? sender, EventArgs e)
    {
        CloudLink? link = Selected;
        if (link != null)
            OpenUrl(link.Url);
    }

    /// <summary>
    /// Event handlers must be async void. Overlap with Ctrl+Enter is blocked by SendAsync's own
    /// check of the sending counter.
    /// </summary>
    private async void OnSendClick(object? sender, EventArgs e)
    {
        await SendAsync();
    }

    private void OnSendTextChanged(object? sender, EventArgs e)
    {
        UpdateButtons();
    }

    private async void OnSendKeyDown(object? sender, KeyEventArgs e)
    {
        // Ctrl+Enter sends, and SuppressKeyPress keeps the Enter key from adding a newline to the
        // multiline box.
        if (e.Control && e.KeyCode == Keys.Enter)
        {
            e.SuppressKeyPress = true;
            await SendAsync();
        }
    }

    /// <summary>
    /// Only the server part is refreshed here, so the link list and its selection are left alone
    /// between ticks.
    /// </summary>
    private void OnPollTick(object? sender, EventArgs e)
    {
        if (Visible)
            RefreshServer();
    }
}
