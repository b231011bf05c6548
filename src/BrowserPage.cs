using System.Diagnostics;
using System.Net.Sockets;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Lorledor.UI;

namespace Lorledor.Work;

/// <summary>
/// A web view for the pages tab: address bar, back/forward/reload, picture-to-prompt, width steps and a console
/// whose JavaScript errors can be copied to the prompt.
/// </summary>
internal sealed class BrowserPage : UserControl
{
    /// <summary>What the page writes to its console, its window errors and unhandled rejections, posted back to this view.</summary>
    private const string HookScript = "(() => {\n  if (window.__stratumHooked) return; window.__stratumHooked = true;\n  const post = (level, args) => { try { window.chrome.webview.postMessage(JSON.stringify({ level, text: args.map(a => { try { return typeof a === 'string' ? a : a instanceof Error ? (a.stack || a.message) : JSON.stringify(a); } catch { return String(a); } }).join(' ') })); } catch {} };\n  for (const level of ['log', 'info', 'warn', 'error']) { const was = console[level]; console[level] = function (...args) { post(level, args); return was.apply(this, args); }; }\n  window.addEventListener('error', e => post('error', [e.message + (e.filename ? ` (${e.filename}:${e.lineno})` : '')]));\n  window.addEventListener('unhandledrejection', e => post('error', ['Unhandled rejection: ' + (e.reason && (e.reason.stack || e.reason.message) || e.reason)]));\n})();";
    /// <summary>The browser-only host a local site root is mapped to.</summary>
    internal const string SiteHost = "site.stratumcode";
    private readonly IWorkHost host;
    /// <summary>
    /// Off until a completed navigation sets them from the engine's own history.
    /// </summary>
    private readonly StratumButton back = new() { Text = "◀", Dock = DockStyle.Right, Width = 32, Enabled = false };
    private readonly StratumButton forward = new() { Text = "▶", Dock = DockStyle.Right, Width = 32, Enabled = false };
    private readonly StratumButton reload = new() { Text = "↻", Dock = DockStyle.Right, Width = 32 };
    private readonly StratumTextBox address = new() { Dock = DockStyle.Fill, PlaceholderText = "address or file.htm" };
    private readonly StratumButton desktop = new() { Text = "Desktop width", Dock = DockStyle.Left, Width = 92 };
    private readonly StratumButton toPrompt = new() { Text = "Take picture to prompt", Dock = DockStyle.Left, Width = 128 };
    private readonly StratumButton console = new() { Text = "Console", Dock = DockStyle.Left, Width = 100 };
    private readonly StratumButton open = new() { Text = "Open in browser ↗", Dock = DockStyle.Left, Width = 100 };
    /// <summary>The column the page is shown in — 0 for the full width, 1 and 2 for 375 and 768 logical pixels of it.</summary>
    private int widthStep;
    private readonly WebView2 web = new() { Dock = DockStyle.Fill };
    /// <summary>What the column is wedged between — a shade off the bar and the console, so the page reads as its own thing.</summary>
    private readonly Panel browserFrame = new() { Dock = DockStyle.Fill };
    private readonly Panel bar = new() { Dock = DockStyle.Top, Height = 34, Padding = new(6, 4, 6, 4) };
    private readonly Panel consolePanel = new() { Dock = DockStyle.Bottom, Height = 160, Visible = false };
    /// <summary>
    /// The splitter keeps the console at least 60 pixels tall and leaves at least 120 for the rest.
    /// </summary>
    private readonly Splitter consoleSplitter = new()
        { Dock = DockStyle.Bottom, Height = 5, Visible = false, MinSize = 60, MinExtra = 120 };
    private readonly FlowLayoutPanel consoleBar = new()
        { Dock = DockStyle.Top, AutoSize = true, Padding = new(4, 2, 4, 2) };
    private readonly StratumButton errorsToPrompt = new() { Text = "Copy to prompt", AutoSize = true, Enabled = false };
    private readonly StratumButton clearConsole = new() { Text = "Clear", AutoSize = true };
    private readonly StratumCodeView consoleView = new() { Dock = DockStyle.Fill, EmptyText = "JavaScript console output from this page, if any." };
    /// <summary>Errors reported by the page (console.error, window.onerror, unhandled rejections) — or by Stratum when
    /// a server dies or the view fails to open — line by line, for <see cref="ErrorsToPrompt"/> and the console tab.</summary>
    private readonly List<string> errors = [];
    public BrowserPage(IWorkHost host, string? folder, string? address, LaunchConfig? launch)
    {
        this.host = host;
        Folder = folder is null ? null : Path.GetFullPath(folder);
        Launch = launch;
        // Same rule within the bar: address, added first, fills what the docked buttons leave; of
        // the left-docked buttons open, added last, ends outermost, and of the right-docked ones
        // back does.
        bar.Controls.Add(this.address);
        bar.Controls.Add(reload);
        bar.Controls.Add(forward);
        bar.Controls.Add(back);
        bar.Controls.Add(desktop);
        bar.Controls.Add(toPrompt);
        bar.Controls.Add(console);
        bar.Controls.Add(open);
        consoleBar.Controls.AddRange([errorsToPrompt, clearConsole]);
        // consoleBar is added after consoleView, so it docks to the top first and consoleView
        // fills below it.
        consolePanel.Controls.Add(consoleView);
        consolePanel.Controls.Add(consoleBar);
        browserFrame.Controls.Add(web);
        // Docking lays out the last-added control first, so bar takes the full top edge, consolePanel
        // the bottom edge, the splitter sits just above it and browserFrame fills the rest;
        // swapping consolePanel and the splitter would put the splitter under the console.
        Controls.Add(browserFrame);
        Controls.Add(consoleSplitter);
        Controls.Add(consolePanel);
        Controls.Add(bar);
        var tips = new ToolTip();
        // The tooltip keeps its own window and the buttons; it goes with the page.
        Disposed += (_, _) => tips.Dispose();
        tips.SetToolTip(desktop, "Stratum's own window isn't that wide — this column is, and grows and shrinks exactly as the window does from there.");
        tips.SetToolTip(console, "The page's JavaScript console — its errors, in full, under this bar: for reading them, and for copying them to the prompt.");
        tips.SetToolTip(toPrompt, "Attach a picture of the visible part of the page to your prompt.");
        tips.SetToolTip(open, "Open the page itself in a real browser — the way to inspect it properly.");
        this.address.KeyDown += AddressKeyDown;
        // CoreWebView2 is null until the engine is up, hence the ready check.
        back.Click += (_, _) => { if (ready && web.CoreWebView2.CanGoBack) web.CoreWebView2.GoBack(); };
        forward.Click += (_, _) => { if (ready && web.CoreWebView2.CanGoForward) web.CoreWebView2.GoForward(); };
        reload.Click += (_, _) => Reload();
        toPrompt.Click += async (_, _) => await PictureToPromptAsync();
        browserFrame.Resize += (_, _) => FitWidth();
        // Cycles 0 → 1 → 2 → 0: full width, then 375, then 768.
        desktop.Click += (_, _) => { widthStep = (widthStep + 1) % 3; FitWidth(); };
        console.Click += (_, _) => ShowConsole(!consolePanel.Visible);
        errorsToPrompt.Click += (_, _) => ErrorsToPrompt();
        clearConsole.Click += (_, _) => { consoleView.Text = ""; errors.Clear(); RefreshConsoleTab(); };
        open.Click += (_, _) =>
        {
            var shown = Address;
            if (shown is { Length: > 0 })
            {
                // The browser-only host exists only inside this web view, so an outside browser
                // gets the file itself.
                if (Uri.TryCreate(shown, UriKind.Absolute, out var mapped) && KeepFile(mapped) is { } file)
                    shown = new Uri(file).ToString();                  // the site root's own file, not the virtual host's
                // Other addresses, data: and about: among them, are not handed to the shell.
                if (shown.StartsWith("http") || shown.StartsWith("file:"))    // the launched server's own URL included
                    try { Process.Start(new ProcessStartInfo(shown) { UseShellExecute = true }); }
                    catch (Exception failure) { ReportError("info", "Could not open " + shown + " in a browser — " + failure.Message); }    // no handler: said, not a crash
            }
        };
        StratumTheme.Changed += Theme;
        Theme(null, EventArgs.Empty);
        _ = StartAsync(address);
    }
    /// <summary>The work folder this view's relative paths resolve against — null for a standalone page.</summary>
    public string? Folder { get; }
    /// <summary>The launched server behind this view, or null.</summary>
    public LaunchConfig? Launch { get; }
    /// <summary>The chat session this view belongs to — where pictures and errors go to the prompt — or null.</summary>
    public SessionPage? From { get; set; }
    /// <summary>The current address — file, http(s) or data.</summary>
    public string? Address => ready ? web.Source?.ToString() : pendingAddress;
    /// <summary>What a tab or page list calls this page.</summary>
    public string TabTitle => Launch is not null ? "Launch: " + Launch.Name
        : "Page" + (ready && web.CoreWebView2.DocumentTitle is { Length: > 0 } title ? " · " + title : "");
    public event EventHandler? TitleChanged;
    /// <summary>The page has finished loading an address.</summary>
    public event EventHandler? Loaded;
    /// <summary>The errors this view has had reported, oldest first.</summary>
    public IReadOnlyList<string> Errors => errors;
    /// <summary>The console tab's text — what "copy" puts on the clipboard.</summary>
    public string ConsoleText => consoleView.Text;
    /// <summary>True once the web view's engine is up.</summary>
    public bool Ready => ready;
    /// <summary>True while the view's launched local server (if any) is still running.</summary>
    public bool ServerRunning => process is { HasExited: false };
    private async Task StartAsync(string? address)
    {
        if (Launch is not null)
            StartServer(Launch);     // the server goes up while the engine does
        CoreWebView2Environment environment;
        try
        {
            // Every view uses this one folder, so they share one profile's cookies, cache and
            // storage.
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Stratum", "WebView2");
            environment = await CoreWebView2Environment.CreateAsync(userDataFolder: folder);
            await web.EnsureCoreWebView2Async(environment);
        }
        catch (Exception failure)
        {
            // ready stays false after this, so every ready-guarded action does nothing for the
            // life of the view.
            ReportError("error", "Web view could not start: " + failure.Message
                + "\n\nIt needs Microsoft's WebView2 runtime — already installed with Windows 11 and current Microsoft Edge; "
                + "otherwise install it from go.microsoft.com/fwlink/p/?LinkId=2124703.");
            return;
        }
        // The view may have closed while the engine was starting; nothing is hooked onto it then.
        if (IsDisposed)
            return;
        var core = web.CoreWebView2;
        // What the page writes to its console, its window errors and unhandled rejections, posted back to this
        // view's console; the errors among them are what "Copy to prompt" turns into text to send.
        await core.AddScriptToExecuteOnDocumentCreatedAsync(HookScript);
        core.WebMessageReceived += (_, e) =>
        {
            try
            {
                // The hook posts a JSON string, so the message arrives as a string and is parsed
                // here; anything else throws and is dropped below.
                using var message = System.Text.Json.JsonDocument.Parse(e.TryGetWebMessageAsString());
                ReportError(Transcripts.Str(message.RootElement, "level"), Transcripts.Str(message.RootElement, "text"));
            }
            catch { }            // never let a malformed report take the view down
        };
        // Only the errors list restarts; lines already written to the console stay until Clear.
        core.NavigationStarting += (_, _) => { errors.Clear(); RefreshConsoleTab(); };    // a page's errors are its own life — a new page starts them over
        core.NavigationCompleted += (_, e) =>
        {
            this.address.Text = core.Source;
            back.Enabled = core.CanGoBack;
            forward.Enabled = core.CanGoForward;
            if (!e.IsSuccess)
                ReportError("error", $"Page did not load: {core.Source} — {e.WebErrorStatus}");
            // Rerun after every completed navigation so the watched folder follows the page being
            // shown.
            WatchForChanges();
            TitleChanged?.Invoke(this, EventArgs.Empty);
            Loaded?.Invoke(this, EventArgs.Empty);
        };
        core.DocumentTitleChanged += (_, _) => TitleChanged?.Invoke(this, EventArgs.Empty);
        core.NewWindowRequested += (_, e) => { e.Handled = true; core.Navigate(e.Uri); };    // window.open / target=_blank stay in this view
        // Set only once every handler is attached; a Go before this point only records
        // pendingAddress.
        ready = true;
        // A launch config wins over any address passed in.
        if (Launch is not null)
            await OpenWhenServingAsync(Launch);
        else if (address is { Length: > 0 })
            Go(address);
        else
            this.address.Focus();
    }
    /// <summary>Navigates to an address — a URL, a file, or a file name taken as the work's own folder's file.</summary>
    public void Go(string what)
    {
        what = what.Trim();
        if (what.Length == 0)
            return;
        string uri;
        if (Uri.TryCreate(what, UriKind.Absolute, out var absolute) && absolute.Scheme is "http" or "https" or "file" or "data" or "about")
            uri = absolute.ToString();
        else if (Folder is not null && File.Exists(Path.Combine(Folder, what)))
            uri = new Uri(Path.GetFullPath(Path.Combine(Folder, what))).ToString();
        else if (File.Exists(what))
            uri = new Uri(Path.GetFullPath(what)).ToString();
        else
            uri = (what.StartsWith("localhost") || what.StartsWith('/') || char.IsDigit(what[0]) ? "http://" : "https://") + what;
        // The virtual-host mapping needs the engine, so before it is up the plain file address is
        // kept.
        if (ready)
            uri = KeepFileVirtualHost(uri);    // a file's root-relative references `/…` only resolve against its site root, served from the browser-only host
        address.Text = uri;
        if (ready)
        {
            try { web.CoreWebView2.Navigate(uri); }
            catch (ArgumentException failure) { ReportError("error", "Page did not load: " + failure.Message); }
            return;
        }
        pendingAddress = uri;     // no engine yet — Address reports this until there is
    }
    public void Reload()
    {
        if (ready)
            web.CoreWebView2.Reload();
    }
    /// <summary>Maps the site root of a local HTML file onto a browser-only virtual host, so its root-relative references
    /// resolve, and returns the file's address on that host — or the address unchanged when it isn't such a file.</summary>
    private string KeepFileVirtualHost(string what)
    {
        // Anything that isn't an absolute file address, or can't be parsed, is returned unchanged.
        if (!Uri.TryCreate(what, UriKind.Absolute, out var ours) || !ours.IsFile)
            return what;
        var file = ours.LocalPath;
        var root = SiteRoot(file);
        if (root is null)
            return what;
        // Recorded so KeepFile can turn addresses on the browser-only host back into files under
        // this root; the latest mapped root is the one used.
        keepRoot = root;
        web.CoreWebView2.SetVirtualHostNameToFolderMapping(SiteHost, root, CoreWebView2HostResourceAccessKind.Allow);
        var relative = Path.GetRelativePath(root, file).Replace('\\', '/');
        // Each segment escaped on its own, so a space or '#' in a file name becomes %20 / %23 rather than ending the path early —
        // an un-escaped '#' in an http:// url is a fragment, and would cut the path off before the mapping that makes it fetchable.
        return $"http://{SiteHost}/" + string.Join('/', relative.Split('/').Select(Uri.EscapeDataString)) + ours.Fragment;
    }
    /// <summary>The folder an HTML file's root-relative references are served from: the nearest folder, from the file's own
    /// upwards, under which at least half of the (up to 40) referenced files exist — or null.</summary>
    internal static string? SiteRoot(string? file)
    {
        if (file is null || !File.Exists(file) || Path.GetExtension(file).ToLowerInvariant() is not ".htm" and not ".html" and not ".xhtml")
            return null;
        string source;
        try { source = File.ReadAllText(file); }
        catch (IOException) { return null; }
        // Takes the path after one or two slashes, so src="/css/site.css" gives "css/site.css";
        // only paths with a file extension count, at most 40 distinct ones.
        List<string> refs = [..
            System.Text.RegularExpressions.Regex.Matches(source, "//?([A-Za-z0-9_.~-]+/[A-Za-z0-9_.~/{}-]*)").Select(m => m.Groups[1].Value.TrimStart('/')).Where(p => Path.GetExtension(p).Length > 0).Distinct().Take(40)];
        if (refs.Count == 0)
            return null;
        var dir = Path.GetDirectoryName(Path.GetFullPath(file));
        while (dir is not null)
        {
            // Worked example: with 5 references, 3 found under a folder gives 6 >= 5 and that
            // folder is the root; 2 found gives 4 < 5 and the search climbs one level, up to the
            // drive root, then gives null.
            var hits = refs.Count(p => File.Exists(Path.Combine(dir, Uri.UnescapeDataString(p).Replace('/', Path.DirectorySeparatorChar))));
            if (hits > 0 && hits * 2 >= refs.Count)    // most of this file's own assets below here
                return dir;
            dir = Path.GetDirectoryName(dir);
        }
        return null;
    }
    /// <summary>What a tab should keep of this page's address: the real address, with a browser-only file host swapped
    /// back for the file itself.</summary>
    public string? KeepAddress
    {
        get
        {
            var now = Address;
            if (now is null || !Uri.TryCreate(now, UriKind.Absolute, out var mapped) || KeepFile(mapped) is not { } file)
                return Address;
            return new Uri(file).ToString();    // an escaped local file path over the browser-only file host
        }
    }
    /// <summary>True when this view is already showing this address — comparing what the work's own tabs
    /// would keep, not whatever the browser-only host has made of it.</summary>
    public bool Shows(string url) => string.Equals(KeepAddress, url, StringComparison.OrdinalIgnoreCase);
    /// <summary>The site root the browser-only file host is mapped to, or null.</summary>
    private string? keepRoot;
    /// <summary>The file behind a browser-only file-host address, or null for any other address.</summary>
    private string? KeepFile(Uri? mapped) => mapped is null || keepRoot is null || mapped.Host != SiteHost
        ? null : Path.Combine(keepRoot, Uri.UnescapeDataString(mapped.AbsolutePath.TrimStart('/')).Replace('/', Path.DirectorySeparatorChar));
    /// <summary>Starts the launched server, its output going to this view's console.</summary>
    private void StartServer(LaunchConfig launch)
    {
        if (launch.Executable.Length == 0)
            return;
        var arguments = string.Join(' ', new[] { launch.Executable }.Concat(launch.Args).Select(ArgumentText));
        var startInfo = new ProcessStartInfo("cmd") { WorkingDirectory = Folder ?? Environment.CurrentDirectory, UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true, StandardOutputEncoding = System.Text.Encoding.UTF8, StandardErrorEncoding = System.Text.Encoding.UTF8 };
        // Switches cmd's code page to UTF-8 before the command runs, so the child's output matches
        // the UTF-8 decoding set on the redirected streams; the two Python variables below do the
        // same for Python's own streams. /s takes the whole command in one pair of quotes and
        // strips only those, so the arguments' own quotes reach the command as they are.
        startInfo.Arguments = "/s /c \"chcp 65001 >nul & " + arguments + "\"";
        startInfo.Environment["PYTHONIOENCODING"] = "UTF-8";
        startInfo.Environment["PYTHONUTF8"] = "1";
        try
        {
            process = Process.Start(startInfo)!;
            process.StandardInput.Close();    // a command line it reads nothing of
            ReportError("Server", $"Starting {arguments} in {startInfo.WorkingDirectory}");
            PumpOutput(process.StandardOutput);
            PumpOutput(process.StandardError);
            process.EnableRaisingEvents = true;
            // Exited is raised off the UI thread; BeginInvoke throws InvalidOperationException
            // once the view has no handle, which a closing view can ignore.
            process.Exited += (_, _) => { try { BeginInvoke(ServerStopped); } catch (InvalidOperationException) { } };
        }
        catch (Exception failure)
        {
            ReportError("error", "Server did not start: " + arguments + " — " + failure.Message);
        }
    }
    /// <summary>Shows the launched server's address, waits up to two minutes for its port to answer on this machine
    /// (giving up if the server exits), then opens it.</summary>
    private async Task OpenWhenServingAsync(LaunchConfig launch)
    {
        address.Text = launch.Address;
        pendingAddress = launch.Address;
        if (launch.Port > 0)
        {
            // TickCount64 is monotonic, so a clock change does not move the two-minute deadline;
            // each round is at most 500 ms of connecting plus 300 ms of waiting.
            var deadline = Environment.TickCount64 + 120_000;
            while (Environment.TickCount64 < deadline && !IsDisposed)
            {
                try
                {
                    using var client = new TcpClient();
                    var connect = client.ConnectAsync("localhost", launch.Port);
                    // The 500 ms race bounds one attempt whose connect hangs; the client is
                    // disposed either way, and a refused connect leaves Connected false, so the
                    // loop keeps trying.
                    if (await Task.WhenAny(connect, Task.Delay(500)) == connect && client.Connected)
                        break;
                }
                catch (Exception) { }
                // A server that has exited will never answer, so the page is not opened; without a
                // process this check never fires and only the deadline ends the wait.
                if (process is { HasExited: true })
                    return;
                await Task.Delay(300);
            }
        }
        // Past the deadline the address is opened anyway, showing whatever the server does or
        // doesn't answer.
        if (!IsDisposed)
            Go(launch.Address);
    }
    /// <summary>Writes one line — from the page, the launched server or this view — to the console; an error also goes on the errors list.</summary>
    private void ReportError(string level, string text)
    {
        var prefix = level is "error" ? "[error] "
            : level is "warn" ? "[warning] " : level is "Server" ? "[server] " : "[info] ";
        consoleView.AppendText(prefix + text.Replace("\r\n", "\n") + '\n', 20_000);   // a page's hot loop can make these lines arbitrarily large
        if (level is "error")
        {
            errors.Add(text);
            RefreshConsoleTab();
            if (!consolePanel.Visible)
                console.Invalidate();
        }
    }
    private void RefreshConsoleTab()
    {
        // The count is of errors only, not of every console line.
        console.Text = $"   Console {errors.Count}   ";
        // Copying needs both errors and a session to copy them to.
        errorsToPrompt.Enabled = errors.Count > 0 && From is not null;
    }
    /// <summary>Shows or hides the console under the page — what the console button toggles.</summary>
    public void ShowConsole(bool show)
    {
        consolePanel.Visible = consoleSplitter.Visible = show;
        console.Checked = show;
    }
    /// <summary>Narrows the page's column to the chosen width, centred, with the frame's shade either side.</summary>
    private void FitWidth()
    {
        // Logical pixels scaled to the screen, so at 200% the tablet column is 1536 device pixels.
        var contentWidth = widthStep switch { 1 => LogicalToDeviceUnits(375), 2 => LogicalToDeviceUnits(768), _ => 0 };
        desktop.Text = widthStep switch { 1 => "iPhone width", 2 => "Tablet width", _ => "Desktop width" };
        // E.g. a 1000-pixel frame and a 375-pixel column leave (1000 − 375) / 2 = 312 on each
        // side; a frame no wider than the column gets no padding and the page fills it.
        var side = contentWidth is not 0 && contentWidth < browserFrame.ClientSize.Width
            ? (browserFrame.ClientSize.Width - contentWidth) / 2 : 0;
        browserFrame.Padding = new(side, 0, side, 0);
    }
    #region Take picture to prompt
    /// <summary>Puts a picture of the visible part of the page onto the chat session behind this view.
    /// False when there's no engine or no session.</summary>
    public async Task<bool> PictureToPromptAsync()
    {
        if (!ready || From is not { IsDisposed: false } session)
        {
            host.Status("Pages: this page doesn't belong to a chat session, so there's no prompt to take a picture to.");
            return false;
        }
        using var memory = new MemoryStream();
        await web.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, memory);
        // CapturePreviewAsync leaves the stream at its end; reading the image needs it rewound.
        memory.Position = 0;
        using var image = Image.FromStream(memory);
        // The Bitmap copy stays usable after image and memory are disposed at the end of this
        // method.
        session.AddPictureFromPreview(new Bitmap(image), Address);
        return true;
    }
    #endregion
    public void ErrorsToPrompt()
    {
        if (From is not { IsDisposed: false } session || errors.Count == 0)
            return;
        var sb = new System.Text.StringBuilder(
            $"{Address} had {errors.Count} JavaScript error{(errors.Count == 1 ? "" : "s")} the console logged — fix whatever these say, then rerun the page and look at the result:\n");
        // The header counts all errors, but only the latest 40 are listed: with 55 errors it says
        // 55 and lists errors 16 to 55.
        foreach (var line in errors.TakeLast(40))
            sb.Append(line).Append('\n');
        sb.Append("(Latest errors, oldest first.)");
        session.AddMention(sb.ToString());
    }
    #region File watching
    /// <summary>One-off watcher for the page's own folder, or null.</summary>
    private FileSystemWatcher? watcher;
    /// <summary>The folder watched for changes, or null.</summary>
    internal string? WatchedFolder => watcher?.Path;
    private System.Windows.Forms.Timer? refreshTimer;
    /// <summary>Watches the folder of the page shown in this view — a file's own folder, or the site root behind the
    /// browser-only file host — and reloads the page shortly after anything in it changes.</summary>
    private void WatchForChanges()
    {
        string? folder = null;
        var source = web.Source;
        if (source is not null && source.IsFile)
            folder = Path.GetDirectoryName(source.LocalPath);
        else if (KeepFile(web.Source) is not null)
            folder = keepRoot;
        if (folder is null || !Directory.Exists(folder))
        {
            watcher?.Dispose();
            watcher = null;
            return;
        }
        if (watcher?.Path == folder)
            return;                      // same folder, nothing to do (a fragment jump, say)
        watcher?.Dispose();
        refreshTimer ??= new System.Windows.Forms.Timer { Interval = 400 };
        // Removing before adding keeps exactly one RefreshTick attached however many times the
        // watched folder changes, since the timer is created only once.
        refreshTimer.Tick -= RefreshTick;
        refreshTimer.Tick += RefreshTick;
        watcher = new FileSystemWatcher(folder) { IncludeSubdirectories = true, NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite };
        FileSystemEventHandler changed = (_, args) =>
        {
            var slashed = args.FullPath.Replace('/', '\\');
            if (slashed.Contains("\\.vs\\") || slashed.Contains("\\bin\\") || slashed.Contains("\\obj\\") || slashed.Contains("\\.git\\"))
                return;          // build and tooling output, and the working tree's own bookkeeping — never the page's own content
            // Watcher events arrive off the UI thread, hence BeginInvoke; each change restarts the
            // 400 ms timer, so a burst of saves reloads the page once, 400 ms after the last.
            try { BeginInvoke(() => { if (!IsDisposed) { refreshTimer.Stop(); refreshTimer.Start(); } }); }
            catch (InvalidOperationException) { }   // the view is closing
        };
        watcher.Changed += changed;
        watcher.Created += changed;
        // RenamedEventArgs derives from FileSystemEventArgs, so the same handler serves; deletions
        // are not watched.
        watcher.Renamed += (sender, args) => changed(sender, args);
        watcher.EnableRaisingEvents = true;
    }
    private void RefreshTick(object? sender, EventArgs e)
    {
        // Stopped first, so a burst of changes gives one reload rather than one every 400 ms.
        refreshTimer?.Stop();
        Reload();
    }
    #endregion
    /// <summary>Runs a script in the page and returns its JSON result.</summary>
    internal async Task<string> RunScriptAsync(string script) => ready ? await web.CoreWebView2.ExecuteScriptAsync(script) : "null";
    /// <summary>Writes a PNG picture of the visible part of the page to a stream.</summary>
    internal Task Capture(Stream to) => web.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, to);
    internal int FrameSide => browserFrame.Padding.Left;
    internal string WidthCaption => desktop.Text;
    internal void StepWidth() => desktop.PerformClick();
    internal string ConsoleCaption => console.Text;
    /// <summary><see cref="StartAsync"/> has brought the engine up.</summary>
    private bool ready;
    /// <summary>The address asked for while the engine is not up yet — what <see cref="Address"/> reports until then.</summary>
    private string? pendingAddress;
    /// <summary>Takes on the current theme's colours.</summary>
    private void Theme(object? _, EventArgs __)
    {
        BackColor = bar.BackColor = consoleBar.BackColor = StratumTheme.EditorBack;
        browserFrame.BackColor = StratumTheme.Mix(StratumTheme.EditorBack, StratumTheme.Text, 0.08);
        consoleSplitter.BackColor = StratumTheme.Border;
    }
    #region Console
    /// <summary>The launched server, or null.</summary>
    private Process? process;
    /// <summary>Stops the launched server (if this view launched one) — also when the view is disposed.</summary>
    public void StopServer()
    {
        if (process is { HasExited: false })
        {
            try
            {
                // The child started is cmd, with the server as its child; killing only cmd would
                // leave the server running and holding its port, hence the whole tree.
                process.Kill(entireProcessTree: true);
                process.WaitForExit(3000);     // rebuilding while the server still has a file open fails
            }
            catch (Exception) { }              // already gone, or never started
        }
        process?.Dispose();
        process = null;
    }
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The static event would otherwise keep this disposed view reachable and call Theme on
            // it.
            StratumTheme.Changed -= Theme;
            StopServer();
            watcher?.Dispose();
            refreshTimer?.Dispose();
        }
        base.Dispose(disposing);
    }
    private void AddressKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Enter)
        {
            // SuppressKeyPress keeps the Enter from reaching the text box as a keystroke.
            e.Handled = e.SuppressKeyPress = true;
            Go(address.Text);
        }
    }
    /// <summary>A command-line argument for the server Stratum launches — quoted when empty or when it has to be, so a <c>...py</c> needs none.</summary>
    internal static string ArgumentText(string value) => value.Length == 0 || value.IndexOfAny([' ', '"', '&', '|', '<', '>', '^']) >= 0 ? "\"" + value.Replace("\"", "\\\"") + "\"" : value;
    /// <summary>Reads a child's text output a line at a time, surfacing it in this view's console, until it closes.</summary>
    private void PumpOutput(StreamReader reader) => _ = Task.Run(async () =>
    {
        string? line;
        while ((line = await reader.ReadLineAsync()) is not null)
        {
            // Copied per line because `line` is declared outside the loop: a closure over it would
            // read whatever the next ReadLineAsync has already put there by the time the UI thread
            // runs it.
            var text = line;
            try { BeginInvoke(() => { if (!IsDisposed) ReportError("Server", text); }); }
            catch (InvalidOperationException) { break; }
        }
    });
    private void ServerStopped()
    {
        if (!IsDisposed)
        {
            ReportError("error", $"Stopped (exit {process?.ExitCode}).");
            TitleChanged?.Invoke(this, EventArgs.Empty);
        }
    }
    #endregion
}
