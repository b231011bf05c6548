/*
 * Lists the MCP connectors for the focused session's folder and lets the user act on them: sign
 * in, sign out, approve waiting servers, hide or show a project server, remove, add, and find
 * their tool calls in the conversation. Follow sets the page and folder and starts RefreshAsync.
 * RefreshAsync runs `claude mcp list`, merges in servers named in the folder's .mcp.json, sorts
 * them, counts their tool calls in the transcript and rebuilds the list. Selecting a row runs
 * LoadDetailAsync, which runs `claude mcp get` and records the scope line that Remove and the hide
 * toggle rely on. Changes run through RunAndRefreshAsync, which sets a note and reloads, while the
 * busy counter and the folder gate the buttons through UpdateButtons.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Lorledor.UI;

namespace Lorledor.Work;

// The Connectors page content
internal sealed class ConnectorsPanel : UserControl
{
    /// <summary>
    /// Shows the folder on its first line and, on the second, either the note or the counts built
    /// by RefreshHeader; the constructor sets its height to 40 logical units.
    /// </summary>
    readonly StratumLabel title = new()
    {
        Dock = DockStyle.Top, AutoSize = false, Padding = new Padding(6, 4, 6, 2)
    };

    /// <summary>
    /// Row i of the list stands for rows[i]; Selected relies on that match.
    /// </summary>
    readonly StratumList list = new() {Dock = DockStyle.Top};
    /// <summary>
    /// Shows the provisional row text, then the filtered `claude mcp get` output built in
    /// LoadDetailAsync.
    /// </summary>
    readonly StratumLabel detail = new()
    {
        Dock = DockStyle.Fill, AutoSize = false, Padding = new Padding(8, 6, 8, 6),
        TextAlign = ContentAlignment.TopLeft
    };

    readonly StratumButton refreshButton = new() {Text = "Refresh", AutoSize = true};
    /// <summary>
    /// These buttons start disabled; UpdateButtons enables them from busy, folder, the selection
    /// and scopeLine.
    /// </summary>
    readonly StratumButton signInButton = new() {Text = "Sign in", AutoSize = true, Enabled = false};
    readonly StratumButton signOutButton = new() {Text = "Sign out", AutoSize = true, Enabled = false};
    readonly StratumButton approveButton = new() {Text = "Approve", AutoSize = true, Enabled = false};
    readonly StratumButton toggleButton = new() {Text = "Hide project server", AutoSize = true, Enabled = false};
    readonly StratumButton removeButton = new() {Text = "Remove", AutoSize = true, Enabled = false};
    readonly StratumButton usesButton = new() {Text = "Find uses", AutoSize = true, Enabled = false};

    // add a connector
    readonly Panel addPanel = new() {Dock = DockStyle.Bottom, Height = 104, Padding = new Padding(6, 4, 6, 4)};
    readonly StratumTextBox nameBox = new() {Width = 140, PlaceholderText = "name"};
    readonly StratumTextBox targetBox = new() {Width = 320, PlaceholderText = "URL, or a command with -- before its arguments"};
    /// <summary>
    /// The three scope buttons act as one choice through the handlers in the constructor; this one
    /// starts checked and maps to the "local" scope.
    /// </summary>
    readonly StratumButton localScope = new() {Text = "Folder server", AutoSize = true, Checked = true};
    readonly StratumButton sharedScope = new() {Text = "Shared server", AutoSize = true};
    readonly StratumButton userScope = new() {Text = "User server", AutoSize = true};
    readonly StratumButton addButton = new() {Text = "Add", AutoSize = true, Enabled = false};

    // follow the focused session's folder
    SessionPage? page;
    /// <summary>
    /// Null means no session folder. The async methods compare a copy taken before awaiting with
    /// this field, so they can drop results that arrive after the folder changed.
    /// </summary>
    string? folder; // the folder whose connectors are listed
    /// <summary>
    /// While set, RefreshHeader shows this text in place of the counts.
    /// </summary>
    string? note; // the last operation's output, shown until the next list loads

    // the rows as listed
    List<Connector> rows = [];

    // each row's tool call count in the page's transcript
    Dictionary<string, int> usages = new();

    // operations still running - the buttons wait for them
    int busy;

    // the selected connector's scope line from `claude mcp get`
    string scopeLine = "";

    public ConnectorsPanel()
    {
        refreshButton.Click += async (_, _) => await RefreshAsync();
        // Each selection change starts a detail load. LoadDetailAsync drops its output if the
        // selection moves on before `claude mcp get` returns.
        list.SelectedIndexChanged += async (_, _) => await LoadDetailAsync();
        signInButton.Click += (_, _) =>
        {
            // Runs `claude mcp login <name>` in a visible terminal instead of capturing its
            // output.
            if (Selected is {} c)
                StartSession("mcp", "login", c.Name);
        };
        approveButton.Click += (_, _) =>
        {
            // With no arguments, StartSession opens a plain Claude session so the approval prompts
            // can appear there.
            if (folder is not null)
                StartSession();
        };
        signOutButton.Click += async (_, _) => await SignOutAsync();
        toggleButton.Click += async (_, _) => await ToggleAsync();
        removeButton.Click += async (_, _) => await RemoveAsync();
        usesButton.Click += (_, _) =>
        {
            // Searches the conversation for the connector's tool prefix, which is also what
            // UsageCounts matches on.
            if (Selected is {} c)
                page?.FindInConversation(c.ToolPrefix);
        };

        // After any click, exactly one of the three buttons is checked.
        foreach (var b in new[] {localScope, sharedScope, userScope})
            b.Click += (_, _) =>
            {
                localScope.Checked = ReferenceEquals(b, localScope);
                sharedScope.Checked = ReferenceEquals(b, sharedScope);
                userScope.Checked = ReferenceEquals(b, userScope);
            };
        nameBox.TextChanged += (_, _) => UpdateButtons();
        targetBox.TextChanged += (_, _) => UpdateButtons();
        addButton.Click += async (_, _) =>
        {
            if (folder is null)
                return;

            // Shared maps to "project", User to "user", and anything else to "local".
            var scope = sharedScope.Checked ? "project" : userScope.Checked ? "user" : "local";

            await AddNowAsync(nameBox.Text.Trim(), targetBox.Text.Trim(), scope);
        };

        var tips = new ToolTip();
        tips.SetToolTip(signInButton,
            "Opens Claude in a terminal to sign in to the selected connector. No token is read or stored here.");
        tips.SetToolTip(approveButton,
            "Opens Claude in this folder so it can ask about the project servers waiting for approval.");
        tips.SetToolTip(toggleButton,
            "Hides or shows the selected project server through disabledMcpjsonServers in .claude\\settings.local.json.");
        // The heights are scaled for the display's DPI.
        title.Height = LogicalToDeviceUnits(40);
        list.Height = LogicalToDeviceUnits(170);
        // WinForms docks the last-added control first. The title therefore sits at the top, then
        // the list, then the button row; the add panel sits at the bottom, and detail, added
        // first, fills the space left over.
        Controls.Add(detail);
        Controls.Add(addPanel);
        Controls.Add(new FlowLayoutPanel
        {
            Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(4, 2, 4, 2),
            WrapContents = true, Controls = {refreshButton, signInButton, signOutButton, approveButton, toggleButton, removeButton, usesButton}
        });

        Controls.Add(list);
        Controls.Add(title);

        var addLine = new FlowLayoutPanel
        {
            Dock = DockStyle.Top, AutoSize = true, WrapContents = true,
            Controls = {nameBox, targetBox}
        };

        addPanel.Controls.Add(new FlowLayoutPanel
        {
            Dock = DockStyle.Top, AutoSize = true, WrapContents = true,
            Controls = {localScope, sharedScope, userScope, addButton}
        });

        addPanel.Controls.Add(addLine);
        // Added last, this label docks above the name and target line, and the scope row with the
        // Add button sits below both.
        addPanel.Controls.Add(new StratumLabel
        {
            Dock = DockStyle.Top, AutoSize = false, Height = 20, Text = "Add connector"
        });

        // The subscription is removed in Dispose. The direct call applies the current colours
        // once.
        StratumTheme.Changed += OnThemeChanged;
        OnThemeChanged(null, EventArgs.Empty);

        // No folder is known yet, so the header reads "no session folder".
        RefreshHeader();
    }

    /// <summary>
    /// Gives null when nothing is selected or when the index falls outside rows.
    /// </summary>
    Connector? Selected => list.SelectedIndex >= 0 && list.SelectedIndex < rows.Count ? rows[list.SelectedIndex] : null;

    // Returns false when page and folder are unchanged. `page` may be null.
    public bool Follow(SessionPage? page)
    {
        var dir = page?.PageFolder;
        // A new page in the same folder, or the same page after its folder changes, still counts
        // as a change.
        if (page == this.page && dir == folder)
            return false;

        this.page = page;
        folder = dir;
        // Clears the note so a message about the previous folder does not show for the new one.
        note = null;

        // The refresh is not awaited, so Follow returns true before the list loads.
        _ = RefreshAsync();

        return true;
    }

    // Queries `claude mcp list` in the folder and parses which connectors it reports.
    public async Task RefreshAsync()
    {
        // The folder is copied so the check after the CLI call can tell whether Follow switched
        // folders meanwhile.
        var dir = folder;

        // With no usable folder or CLI, the list is emptied instead of queried.
        if (dir is null || !Directory.Exists(dir) || page?.Cli.ExePath is null)
        {
            rows = [];
            RefreshList();
            RefreshHeader();
            return;
        }

        // Raising busy disables the action buttons until the finally block lowers it.
        busy++;
        UpdateButtons();
        title.Text = "Connectors - " + Transcripts.FriendlyFolder(dir) + " - checking";
        try
        {
            var r = await RunCliAsync(dir, "mcp", "list");
            // The result is for a folder no longer shown, so it is dropped; the finally block
            // still lowers busy.
            if (dir != folder)
                return;

            var found = Connector.Parse(r.Out);

            // the folder's own .mcp.json may list servers the command didn't report - show them too;
            // one hidden here the command leaves out, so it reads as rejected and can be shown again
            var hidden = HiddenServers(dir);
            // Names are compared exactly, so a listed entry is only added when no reported
            // connector has the same name.
            foreach (var (name, target) in ListedConnectors(dir))
                if (found.All(c => c.Name != name))
                    found.Add(new Connector(name, target, hidden.Contains(name) ? "Rejected - hidden in this folder" : "Waiting for Claude - not listed here yet"));

            // The selection is read against the rows the list still shows, before they are replaced.
            var keep = Selected?.Name;
            // claude.ai connectors go last, and the rest sort by name ignoring case; for example,
            // "beta", "Alpha" and a claude.ai "Apps" give Alpha, beta, Apps.
            rows = [.. found.OrderBy(c => c.ClaudeAi ? 1 : 0).ThenBy(c => c.Name, StringComparer.OrdinalIgnoreCase)];

            // The counts are rebuilt before RefreshList because the row text includes them.
            usages = UsageCounts(rows);

            // A failure note appears only when there is nothing to list. A later good refresh
            // clears that note but keeps others, such as "Removed x.".
            if (r.Code != 0 && rows.Count == 0)
                note = "Folder connector status unavailable - " + First(r.Err, r.Out);
            else if (note?.StartsWith("Folder connector status unavailable - ") == true)
                note = null;

            RefreshList(keep);
            RefreshHeader();
        }
        finally
        {
            busy--;
            UpdateButtons();
        }
    }

    // The servers listed in the folder's .mcp.json - a missing or unreadable file lists none.
    static List<(string Name, string Target)> ListedConnectors(string dir)
    {
        var listed = new List<(string Name, string Target)>();

        var path = Path.Combine(dir, ".mcp.json");
        if (File.Exists(path))
            try
            {
                // Trailing commas and comments are tolerated, as hand-edited config files may
                // contain them.
                using var doc = JsonDocument.Parse(File.ReadAllText(path), new()
                {
                    AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip
                });

                if (!doc.RootElement.TryGetProperty("mcpServers", out var servers) ||
                    servers.ValueKind != JsonValueKind.Object)
                    return listed;

                foreach (var p in servers.EnumerateObject())
                {
                    // Uses url when it is non-empty; otherwise uses command followed by the args
                    // joined with spaces, so a command "npx" with args ["-y","srv"] gives "npx -y
                    // srv".
                    var target = Transcripts.Str(p.Value, "url");
                    if (target.Length == 0)
                    {
                        target = Transcripts.Str(p.Value, "command");
                        if (p.Value.TryGetProperty("args", out var args) && args.ValueKind == JsonValueKind.Array)
                            target += " " + string.Join(" ", args.EnumerateArray().Select(a => a.ToString()));
                    }

                    // Trimming removes the leading space left when the command is empty but args
                    // exist.
                    listed.Add((p.Name, target.Trim()));
                }
            }
            catch (Exception)
            {
            }

        // A parse failure part way through keeps the entries added before it.
        return listed;
    }

    // The project servers disabledMcpjsonServers in .claude\settings.local.json hides - a missing or unreadable file hides none.
    static HashSet<string> HiddenServers(string dir)
    {
        var path = Path.Combine(dir, ".claude", "settings.local.json");
        try
        {
            // A missing key or a non-array value gives an empty set, and null elements become "".
            // A missing file throws and ends in the catch.
            return new((JsonNode.Parse(File.ReadAllText(path))?["disabledMcpjsonServers"] as JsonArray)?.Select(n => n?.ToString() ?? "") ?? []);
        }
        catch (Exception)
        {
            return [];
        }
    }

    // The list rebuilds its rows - keep the selection by name (none when the rows were emptied).
    void RefreshList(string? keep = null)
    {
        // Rebuilds every row; a row reads like "Connected github - tool calls: 3", with the suffix
        // only when the count is above zero.
        list.Items.Clear();

        foreach (var c in rows)
            list.Items.Add(Marker(c) + " " + c.Name +
                           (usages.TryGetValue(c.Name, out var u) && u > 0 ? $" - tool calls: {u}" : ""));

        // When the kept name is gone, or there is none, the detail shows a prompt, or nothing if
        // the list is empty.
        var i = keep is null ? -1 : rows.FindIndex(c => c.Name == keep);
        if (i >= 0)
            list.SelectedIndex = i;
        else
            detail.Text = rows.Count == 0 ? "" : "Choose a connector.";

        UpdateButtons();
    }

    /// <summary>
    /// Checks in order Connected, Pending, NeedsSignIn, Rejected, so a row that is both pending and
    /// rejected shows "Needs Approval"; a row with none of these shows "x".
    /// </summary>
    static string Marker(Connector c) => !c.Connected ?
        (!c.Pending ? (!c.NeedsSignIn ? (!c.Rejected ? "x" : "Hidden") : "Unauthenticated, auth needed") : "Needs Approval") :
        "Connected";

    void RefreshHeader()
    {
        if (folder is null)
        {
            title.Text = "Connectors - no session folder";
            return;
        }

        var connected = rows.Count(c => c.Connected);
        var unauth = rows.Count(c => c.NeedsSignIn);
        var pending = rows.Count(c => c.Pending);
        // For example, 3 rows with 1 connected and 2 pending give "3 servers, 1 connected, 2
        // waiting for approval"; a single row gives "1 server".
        var count = new List<string> {$"{rows.Count} server{(rows.Count == 1 ? "" : "s")}", $"{connected} connected"};
        if (unauth > 0)
            count.Add($"{unauth} to sign in");
        if (pending > 0)
            count.Add($"{pending} waiting for approval");

        title.Text = "Connectors - " + Transcripts.FriendlyFolder(folder) + "\n" + (note ?? string.Join(", ", count));
    }

    // Shows the selected connector's `claude mcp get` output and reads its scope line.
    async Task LoadDetailAsync()
    {
        // Clearing the scope first keeps Remove and the toggle disabled while the new detail
        // loads.
        scopeLine = "";
        UpdateButtons();

        var c = Selected;
        if (c is null || folder is null)
            return;

        var dir = folder;
        // Shown at once; replaced when `claude mcp get` returns.
        detail.Text = $"{c.Name}\n{c.Target}\n{c.Status}";

        var r = await RunCliAsync(dir, "mcp", "get", c.Name);
        if (dir != folder || Selected != c)
            return;

        var lines = r.Out.Replace("\r", "").Split('\n').Select(l => l.Trim())
            .Where(l => l.Length > 0 && !l.EndsWith(":") && !l.StartsWith("https://claude.com")).ToList();
        var n = usages.TryGetValue(c.Name, out var k) ? k : 0;
        detail.Text = c.Name + "\n" + string.Join("\n", lines) + (c.ClaudeAi ? "" : "\nURL " + c.Target)
                      + $"\nUsed in this conversation: {(n == 0 ? "no calls" : n + " call" + (n == 1 ? "" : "s"))} (tool names {c.ToolPrefix}...)"
                      + (c.Pending ? "\nNeeds approval before it connects." : "")
                      + (c.NeedsSignIn ? "\nNeeds sign-in." : "");

        // Takes the text after the six characters of "Scope:", so "Scope: User config" gives "User
        // config"; with no such line, the value stays empty.
        scopeLine = lines.FirstOrDefault(l => l.StartsWith("Scope:"))?.Substring(6).Trim() ?? "";
        UpdateButtons();
    }

    bool ProjectServer
    {
        get
        {
            var c = Selected;
            // && binds tighter than ||. A rejected row qualifies with no scope line, and any row
            // qualifies whose scope line starts with "Project config".
            return c is not null && c.Rejected || scopeLine.StartsWith("Project config", StringComparison.OrdinalIgnoreCase);
        }
    }

    void UpdateButtons()
    {
        // Busy covers both list refreshes and changes started through RunAndRefreshAsync.
        var idle = busy == 0 && folder is not null;
        var c = Selected;

        signInButton.Enabled = idle && c is not null &&
                               (c.NeedsSignIn || c.Target.StartsWith("http", StringComparison.OrdinalIgnoreCase) || c.ClaudeAi);
        // Sign-out needs a connected row that no longer needs sign-in and has an http target or is
        // a claude.ai connector.
        signOutButton.Enabled = idle && c is not null && !c.NeedsSignIn &&
                                (c.Target.StartsWith("http", StringComparison.OrdinalIgnoreCase) || c.ClaudeAi) && c.Connected;
        approveButton.Enabled = idle && rows.Any(x => x.Pending);
        toggleButton.Enabled = idle && c is not null && ProjectServer;
        // The caption follows the selection even while the button is disabled.
        toggleButton.Text = c is not null && c.Rejected ? "Show project server" : "Hide project server";
        // Requires a scope line because RemoveAsync derives the --scope argument from it;
        // claude.ai connectors are excluded.
        removeButton.Enabled = idle && c is not null && !c.ClaudeAi && scopeLine.Length > 0;
        // Unlike the other buttons, this one does not wait for busy operations.
        usesButton.Enabled = c is not null && usages.TryGetValue(c.Name, out var u) && u > 0 && page is not null;
        addButton.Enabled = idle && nameBox.Text.Trim().Length > 0 && targetBox.Text.Trim().Length > 0;
    }

    // Counts the tool calls in the page's transcript that each connector's tools made.
    Dictionary<string, int> UsageCounts(List<Connector> connectors)
    {
        // Every connector starts at zero, so UsedBy and the row text always find an entry.
        var counts = connectors.ToDictionary(c => c.Name, _ => 0);

        if (page?.Target is not SessionInfo session || !File.Exists(session.Path))
            return counts;

        try
        {
            // The sharing flags let the transcript be read while another process is writing it.
            using var stream = new FileStream(session.Path, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete);
            using var reader = new StreamReader(stream);

            string? line;
            while ((line = reader.ReadLine()) is not null)
            {
                // A plain substring check skips most lines without parsing them as JSON.
                if (!line.Contains("\"tool_use\""))
                    continue;

                // A line that fails to parse ends the scan through the catch below, keeping the
                // counts made so far.
                using var doc = JsonDocument.Parse(line);
                if (!doc.RootElement.TryGetProperty("message", out var message) ||
                    !message.TryGetProperty("content", out var content) ||
                    content.ValueKind != JsonValueKind.Array)
                    continue;

                foreach (var part in content.EnumerateArray())
                {
                    if (Transcripts.Str(part, "type") != "tool_use")
                        continue;

                    var tool = Transcripts.Str(part, "name");
                    // A tool name matching several prefixes counts once for each matching
                    // connector.
                    foreach (var c in connectors)
                        if (tool.StartsWith(c.ToolPrefix, StringComparison.Ordinal))
                            counts[c.Name]++;
                }
            }
        }
        catch (Exception)
        {
        }

        return counts;
    }

    // Opens Claude in a terminal in the folder - with no arguments for the approval prompts.
    void StartSession(params string[] args)
    {
        if (folder is null)
            return;

        var path = page?.Cli.ExePath;
        if (path is null)
            return;

        // The third argument differs from RunCliAsync, which passes false for its captured runs.
        var start = ClaudeRunner.CliStart(path, folder, true, args);
        try
        {
            // The terminal process is neither awaited nor tracked; only a start failure is
            // reported.
            Process.Start(start);
            note = args.Length == 0 ? "Claude opened in a terminal - approve the waiting servers there." : "Claude sign-in opened in a terminal.";
        }
        catch (Exception ex)
        {
            note = "Could not start Claude - " + ex.Message;
        }

        RefreshHeader();
    }

    async Task SignOutAsync()
    {
        var c = Selected;
        if (c is null || folder is null)
            return;

        // Nothing changes unless the user answers Yes.
        if (StratumMessageBox.Show(this, "Sign out of " + c.Name + "?\n\nClaude forgets its sign-in for this connector.", "Connectors",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1) != DialogResult.Yes)
            return;

        await RunAndRefreshAsync(() => RunCliAsync(folder, "mcp", "logout", c.Name), "Signed out of " + c.Name + ".");
    }

    async Task RemoveAsync()
    {
        var c = Selected;
        if (c is null || folder is null)
            return;

        // Derives the --scope value from the scope line that LoadDetailAsync read for this row.
        var scope = Scope(scopeLine);

        // For project scope, the dialog warns that the shared .mcp.json changes.
        if (StratumMessageBox.Show(this, $"Remove {c.Name} ({scopeLine})?" +
                                         (scope == "project" ? "\n\nThe shared .mcp.json in this folder changes for everyone who uses it." : ""),
                "Connectors", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1) != DialogResult.Yes)
            return;

        await RemoveNowAsync(c.Name, scope);
    }

    /// <summary>
    /// Runs without any confirmation; callers such as RemoveAsync ask first.
    /// </summary>
    internal Task RemoveNowAsync(string name, string scope) =>
        RunAndRefreshAsync(() => RunCliAsync(folder, "mcp", "remove", name, "--scope", scope), "Removed " + name + ".");

    /// <summary>
    /// "Project config..." maps to project and "User config..." to user; any other line, including
    /// an empty one, maps to local.
    /// </summary>
    static string Scope(string line) =>
        line.StartsWith("Project config", StringComparison.OrdinalIgnoreCase) ? "project" :
        line.StartsWith("User config", StringComparison.OrdinalIgnoreCase) ? "user" : "local";

    async Task ToggleAsync()
    {
        var c = Selected;
        if (c is null || folder is null)
            return;

        // Flips the current state: a visible server is hidden and a rejected one is shown.
        await SetProjectServerOffAsync(c.Name, !c.Rejected);
    }

    // Hides or shows a project server through disabledMcpjsonServers in .claude\settings.local.json.
    internal async Task SetProjectServerOffAsync(string name, bool off)
    {
        if (folder is null)
            return;

        var path = Path.Combine(folder, ".claude", "settings.local.json");

        try
        {
            // A file whose root is not a JSON object is replaced by an empty object. Invalid JSON
            // throws, and the file is left untouched.
            JsonObject root = File.Exists(path)
                ? JsonNode.Parse(File.ReadAllText(path)) as JsonObject ?? new JsonObject()
                : new JsonObject();

            // GetValue<string> throws on non-string elements, which sends the call to the catch
            // without writing.
            var disabled = (root["disabledMcpjsonServers"] as JsonArray)?
                .Select(n => n?.GetValue<string>()).Where(n => n is not null).Select(n => n!).ToList() ?? [];

            // Removing first keeps at most one entry per name, placed at the end when hiding.
            disabled.RemoveAll(n => n == name);
            if (off)
                disabled.Add(name);
            // An empty list removes the key instead of writing [].
            if (disabled.Count > 0)
                root["disabledMcpjsonServers"] = new JsonArray(disabled.Select(n => (JsonNode?)JsonValue.Create(n)).ToArray());
            else
                root.Remove("disabledMcpjsonServers");

            // Creates the .claude folder when it does not exist yet.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, root.ToJsonString(new() {WriteIndented = true}));

            note = off
                ? $"{name} is hidden - Claude waits only for network connectors."
                : $"{name} is visible - remote auth can be ready, though the live connection proof remains.";
        }
        catch (Exception ex)
        {
            note = "Connector visibility was not changed - " + ex.Message;
        }

        // Refreshes whether or not the write succeeded, so the note appears in the header.
        await RefreshAsync();
    }

    internal async Task AddNowAsync(string name, string target, string scope)
    {
        List<string> args = ["mcp", "add", "--scope", scope];
        // A URL becomes `mcp add --scope <scope> --transport http <name> <url>`.
        if (target.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || target.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            args.AddRange(["--transport", "http", name, target]);
        else
        {
            args.Add(name);
            args.Add("--");
            // Quoted parts stay whole without their quotes, so `node "C:\my app\index.js" --port
            // 3000` gives node, C:\my app\index.js, --port, 3000.
            args.AddRange(Regex.Matches(target, @"""([^""]*)""|'([^']*)'|\S+")
                .Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Success ? m.Groups[2].Value : m.Value));
        }

        // The boxes are cleared only when the CLI exits with 0.
        if (await RunAndRefreshAsync(() => RunCliAsync(folder, [.. args]),
                $"Added {name} ({(scope == "project" ? "shared, checked into this folder" : scope == "user" ? "user, across projects" : "local to this folder")})."))
        {
            nameBox.Text = "";
            targetBox.Text = "";
        }
    }

    async Task<bool> RunAndRefreshAsync(Func<Task<(int Code, string Out, string Err)>> run, string done)
    {
        // Raising busy disables the buttons while the operation runs.
        busy++;
        UpdateButtons();

        bool ok;
        try
        {
            var r = await run();
            ok = r.Code == 0;
            // A failure shows the first non-blank line of stderr, or of stdout when stderr is
            // blank.
            note = ok ? done : "Failed - " + First(r.Err, r.Out);
        }
        finally
        {
            // busy drops before the refresh so that the UpdateButtons calls the refresh makes
            // can re-enable the buttons.
            busy--;
        }

        // Refreshes after a failure too, so the list reflects whatever changed.
        await RefreshAsync();

        return ok;
    }

    // The first non-blank line of the texts.
    static string First(params string?[] texts)
    {
        // For example, a blank Err and an Out of "\nerror: x\n" give "error: x"; when both are
        // blank, the result is "no output".
        foreach (var text in texts)
            foreach (var line in (text ?? "").Split('\n'))
                if (line.Trim().Length > 0)
                    return line.Trim();

        return "no output";
    }

    async Task<(int Code, string Out, string Err)> RunCliAsync(string? dir, params string[] args)
    {
        var path = page?.Cli.ExePath;
        // Without a CLI path, the call reports -1 with an error text instead of throwing.
        if (path is null)
            return (-1, "", "No Claude CLI found.");

        var start = ClaudeRunner.CliStart(path, dir, false, args);

        try
        {
            using var p = Process.Start(start)!;
            // Closing stdin keeps the CLI from waiting for input.
            p.StandardInput.Close();

            // Stderr is read at the same time as stdout so neither pipe can fill and stall the
            // child process.
            var err = p.StandardError.ReadToEndAsync();
            var o = await p.StandardOutput.ReadToEndAsync();
            var e = await err;
            await p.WaitForExitAsync();

            return (p.ExitCode, o, e);
        }
        catch (Exception ex)
        {
            // Start or read failures come back as code -1 with the exception message.
            return (-1, "", ex.Message);
        }
    }

    /// <summary>
    /// These members expose the panel's state and a few actions to code outside the class.
    /// </summary>
    internal IReadOnlyList<Connector> Servers => rows;

    internal string TitleText => title.Text;

    internal string DetailText => detail.Text;

    internal int UsedBy(string name) => usages.TryGetValue(name, out var n) ? n : 0;

    internal bool Busy => busy > 0;

    /// <summary>
    /// An unknown name sets the index to -1.
    /// </summary>
    internal void Select(string name) => list.SelectedIndex = rows.FindIndex(c => c.Name == name);

    internal string ListText => string.Join("\n", list.Items.Cast<object>());

    internal bool ApproveEnabled => approveButton.Enabled;

    internal bool ToggleEnabled => toggleButton.Enabled;

    internal string ToggleCaption => toggleButton.Text;

    void OnThemeChanged(object? sender, EventArgs e)
    {
        // Skips the update once the panel is disposed.
        if (IsDisposed)
            return;

        BackColor = addPanel.BackColor = StratumTheme.WindowBack;
        title.ForeColor = detail.ForeColor = StratumTheme.Text;
    }

    protected override void Dispose(bool disposing)
    {
        // Unsubscribing drops the static event's reference to this panel.
        if (disposing)
            StratumTheme.Changed -= OnThemeChanged;

        base.Dispose(disposing);
    }
}
