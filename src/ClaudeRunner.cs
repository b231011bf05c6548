#pragma warning disable CA1416
using System.Drawing;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Lorledor.Work;

/// <summary>
/// Claude Code driven one way, each turn a process that does the work and exits.
/// </summary>
public sealed class ClaudeRunner
{
    /// <summary>
    /// Copies of Claude Code the desktop app has installed and verified, each a whole AOT-built executable of its own.
    /// </summary>
    internal static IEnumerable<string> AppCopies()
    {
        string app = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Claude", "claude-code");
        if (!Directory.Exists(app))
            yield break;
        foreach (string version in Directory.EnumerateDirectories(app))
            foreach (string folder in Directory.EnumerateDirectories(version))
            {
                string exe = Path.Combine(folder, "claude.exe");
                if (File.Exists(exe) && File.Exists(Path.Combine(folder, ".verified")))
                    yield return exe;
            }
    }

    /// <summary>
    /// Null while nothing is found, so every read of ExePath runs Find again until a copy turns up.
    /// </summary>
    string? exePath;

    /// <summary>
    /// Found once by <see cref="Find"/> rather than on every use, re-derived only if its file has gone missing since.
    /// </summary>
    public string? ExePath => exePath != null && File.Exists(exePath) ? exePath : exePath = Find();

    /// <summary>The self-tests' name for <see cref="ExePath"/>: the Claude Code found, or null.</summary>
    public string? SetupFound => ExePath;

    /// <summary>
    /// The version Find settled on, empty when there is no Claude Code at all.
    /// </summary>
    public string Version => ExePath is { } exe ? VersionOf(exe) : "";

    /// <summary>
    /// The version each Claude Code executable reported, kept until its file changes.
    /// </summary>
    static readonly Dictionary<string, (DateTime Written, long Size, string Version)> VersionCache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Claude Code is an AOT build, so a copy of it is hundreds of megabytes. There are copies of it all over disk.
    /// The newest is used, one from the command line before one the app installed.
    /// </summary>
    public static string Find()
    {
        // With PATH unset, only ~/.local/bin is looked at besides the app copies.
        string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var path = new List<string> { Path.Combine(home, ".local", "bin", "claude.exe") };
        foreach (string dir in (Environment.GetEnvironmentVariable("PATH") ?? "")
            .Split(';', StringSplitOptions.RemoveEmptyEntries))
            path.Add(Path.Combine(dir.Trim(), "claude.exe"));
        // Distinct drops a PATH folder listed twice, or one that repeats ~/.local/bin. App copies
        // are appended after it and not de-duplicated.
        var found = path.Where(File.Exists).Distinct(StringComparer.OrdinalIgnoreCase).Select(p => (Path: p, App: false)).ToList();
        found.AddRange(AppCopies().Select(p => (Path: p, App: true)));
        // Highest version wins. On a tie the command-line copy comes first, because false orders
        // before true: PATH at 2.1.3 beats the app's 2.1.3. A copy whose version can't be read
        // counts as 0.0 and loses to any that can. With nothing found, null.
        return found
            .Select(f => (f.Path, f.App, Version: System.Version.TryParse(VersionOf(f.Path), out var v) ? v : new Version(0, 0)))
            .OrderByDescending(f => f.Version).ThenBy(f => f.App)
            .Select(f => f.Path)
            .FirstOrDefault();
    }

    internal static string VersionOf(string exe)
    {
        try
        {
            var info = new FileInfo(exe);
            // A hit needs both write time and size to match, so a copy replaced in place is asked
            // again. A missing file throws on Length and comes back as "".
            lock (VersionCache)
                if (VersionCache.TryGetValue(exe, out var hit) && hit.Written == info.LastWriteTimeUtc && hit.Size == info.Length)
                    return hit.Version;

            using var p = Process.Start(new ProcessStartInfo(exe, "--version") { UseShellExecute = false,
                RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true });
            // Output is read to its end first. The process then gets 5 seconds to exit before its
            // whole tree is killed.
            string said = p!.StandardOutput.ReadToEnd();
            if (!p.WaitForExit(5000))
                try { p.Kill(entireProcessTree: true); } catch (Exception) { }
            // Only the first x.y.z triple counts. With none, "" is cached and returned, which Find
            // reads as 0.0.
            string version = Regex.Match(said, @"\d+\.\d+\.\d+").Value;
            lock (VersionCache) VersionCache[exe] = (info.LastWriteTimeUtc, info.Length, version);
            return version;
        }
        catch (Exception) { return ""; }
    }

    /// <summary>
    /// The slash commands that work run on its own, read off what the CLI itself reports rather than a hardcoded list, so a new command shows up
    /// by itself. Resolved with the run's own settings so a plugin's commands come back with it.
    /// </summary>
    public async Task<IReadOnlyList<Command>> CommandsAsync(string folder, CancellationToken cancel = default)
    {
        var found = new List<Command>();
        try
        {
            using var p = Process.Start(Start(folder, new[]
            {
                "-p", "--input-format", "stream-json", "--output-format", "stream-json", "--verbose", "--no-session-persistence",
            }, false));
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancel);
            timeout.CancelAfter(TimeSpan.FromSeconds(30));
            using var stop = timeout.Token.Register(() => { try { p.Kill(entireProcessTree: true); } catch { } });
            // An initialize control request is written, and only a control_response line carrying
            // its commands is read back.
            await p.StandardInput.WriteLineAsync(@"{""type"":""control_request"",""request_id"":""commands"",""request"":{""subtype"":""initialize""}}");
            await p.StandardInput.FlushAsync();
            // Standard error is drained unawaited, so a full pipe can't stall the CLI before it
            // answers.
            p.StandardError.ReadToEndAsync();
            string? line;
            while ((line = await p.StandardOutput.ReadLineAsync()) != null)
            {
                // A prefix test skips every other line without parsing it.
                if (!line.StartsWith(@"{""type"":""control_response""")) continue;
                JsonElement e;
                try
                {
                    e = JsonDocument.Parse(line).RootElement.Clone();
                }
                catch (JsonException) { continue; }
                if (Transcripts.Str(e, "type") != "control_response" || !e.TryGetProperty("response", out var response)) continue;
                // The list may sit one response deeper, and either nesting is accepted.
                if (response.TryGetProperty("response", out var inner)) response = inner;
                // The first control_response ends the read, whether or not it held a list.
                if (!response.TryGetProperty("commands", out var list) || list.ValueKind != JsonValueKind.Array) break;
                foreach (var c in list.EnumerateArray())
                    found.Add(new(Transcripts.Str(c, "name"), Transcripts.Str(c, "description"), Transcripts.Str(c, "argumentHint"),
                        c.TryGetProperty("builtin", out var built) && built.ValueKind == JsonValueKind.True));
                break;
            }
            // Standard input is never closed here, so the CLI is killed rather than left waiting.
            // The 30-second timer kills it the same way if no answer comes.
            try { p.Kill(entireProcessTree: true); } catch { }
        }
        catch (Exception) { }
        // Unnamed entries and those starting with "claude-" are left out.
        return found.Where(c => c.Name.Length > 0 && !c.Name.StartsWith("claude-")).ToList();
    }

    /// <summary>
    /// One slash command the CLI offers, as the CLI reports it.
    /// </summary>
    public sealed record Command(string Name, string Description, string ArgumentHint, bool BuiltIn);

    /// <summary>
    /// A handle on a running turn, so the turn can be asked to wrap up and hand back instead of its process being killed.
    /// Owned by the caller, filled in while the turn runs and back to empty once it ends.
    /// </summary>
    public sealed class Turn
    {
        /// <summary>
        /// Null whenever no turn is running, which makes InterruptAsync return false.
        /// </summary>
        internal Func<string, Task<bool>>? Write;

        /// <summary>
        /// Writes an interrupt request into the turn's own standard input, which the CLI reads as a cancellation mid turn.
        /// </summary>
        public Task<bool> InterruptAsync() => Write is { } w
            ? w(JsonSerializer.Serialize(new
            {
                type = "control_request", request_id = "cancel-" + Guid.NewGuid().ToString("N"),
                request = new { subtype = "interrupt" },
            })) : Task.FromResult(false);
    }

    /// <summary>
    /// What one turn did in a sentence or two, with a question for the reader and up to two short replies to it.
    /// </summary>
    public sealed record Recap(string Text, string Ask, IReadOnlyList<string> Replies);

    public static ProcessStartInfo CliStart(string exe, string? folder, bool window, IEnumerable<string> args)
    {
        // Unlike Start, an empty or missing folder falls back to the user's profile.
        var p = new ProcessStartInfo(exe)
        {
            UseShellExecute = false,
            CreateNoWindow = !window,
            RedirectStandardInput = !window,
            RedirectStandardOutput = !window,
            RedirectStandardError = !window,
            WorkingDirectory = folder is { Length: > 0 } && Directory.Exists(folder)
                ? folder : Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
        };
        if (!window)
        {
            p.StandardOutputEncoding = Encoding.UTF8;
            p.StandardErrorEncoding = Encoding.UTF8;
        }
        foreach (string a in args)
            p.ArgumentList.Add(a);
        // Same removal as in Start.
        foreach (string key in p.Environment.Keys.ToList())
            if (key.StartsWith("CLAUDE_CODE", StringComparison.OrdinalIgnoreCase) || key.StartsWith("OTEL_", StringComparison.OrdinalIgnoreCase))
                p.Environment.Remove(key);
        return p;
    }

    ProcessStartInfo Start(string? folder, IEnumerable<string> args, bool window = false)
    {
        // Callers that wrap this in a catch turn the missing executable into an empty or null
        // result.
        if (ExePath == null)
            throw new InvalidOperationException("Claude Code was not found on this machine.");
        var p = new ProcessStartInfo(ExePath)
        {
            UseShellExecute = false,
            CreateNoWindow = !window,
            RedirectStandardInput = !window,
            RedirectStandardOutput = !window,
            RedirectStandardError = !window,
            WorkingDirectory = folder,
        };
        if (!window)
        {
            p.StandardOutputEncoding = Encoding.UTF8;
            p.StandardErrorEncoding = Encoding.UTF8;
            // UTF-8 without a byte order mark, so the first line on standard input starts with the
            // prompt or the JSON itself.
            p.StandardInputEncoding = new UTF8Encoding(false);
        }
        foreach (string a in args)
            p.ArgumentList.Add(a);
        // Variables with these prefixes are not passed on, so the child takes its settings only
        // from its arguments and files.
        foreach (string key in p.Environment.Keys.ToList())
            if (key.StartsWith("CLAUDE_CODE", StringComparison.OrdinalIgnoreCase) || key.StartsWith("OTEL_", StringComparison.OrdinalIgnoreCase))
                p.Environment.Remove(key);
        return p;
    }

    /// <summary>
    /// The permission modes a run can be started in, each with the label and help shown for it.
    /// </summary>
    public static readonly (string Id, string Label, string Help)[] Modes =
    {
        ("acceptEdits", "Run your work", "Reads are free, edits are free, anything else still asks you. For a folder of work, the CLI's own."),
        ("default", "Ask for everything", "Every file access the CLI asks about goes to you first. For a folder you do not trust the model in."),
        ("plan", "Plan first", "Writes the plan and asks before touching anything. For a change too big to take back."),
        ("bypassPermissions", "Allow everything", "Runs without asking anything. For work you trust wholly, and is the default because it always has been."),
    };

    public static HashSet<string> OpenSessions(IReadOnlyList<SessionInfo>? sessions = null)
    {
        var open = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var begun = new List<DateTime>();
        try
        {
            using var searcher = new System.Management.ManagementObjectSearcher(
                "select CommandLine, CreationDate from Win32_Process");
            foreach (System.Management.ManagementBaseObject process in searcher.Get())
                using (process)
                {
                    if (process["CommandLine"] is not string line) continue;
                    // The lookbehind takes the 36-character id after "--resume ", so a process
                    // resuming a session marks that session open directly.
                    var ids = Regex.Matches(line, "(?<=--resume )([0-9a-f-]{36})");
                    foreach (Match id in ids)
                        open.Add(id.Groups[1].Value);
                    bool owned = line.Contains("stream-json") || line.Contains(" --print");
                    // A stream-json or --print process with no id, and not told to skip
                    // persistence, writes a session whose id it doesn't name. Only its start time
                    // is kept, for pairing below.
                    if (ids.Count == 0 && owned && !line.Contains("--no-session-persistence") && process["CreationDate"] is string began)
                        begun.Add(System.Management.ManagementDateTimeConverter.ToDateTime(began));
                }
        }
        //A machine that will not say is read as one with no turn running rather than stopping the caller.
        catch (Exception) { }
        // Each process that began a turn without --resume is paired with the unclaimed session
        // whose start lies nearest its own. The session must start no earlier than 30 seconds
        // before the process and no later than 10 minutes after it, and must have been written to
        // since. A process begun at t pairs with a session started at t+5s over one started at
        // t+40s. A paired session goes into open at once, so no later process can claim it.
        if (sessions is not null)
            foreach (DateTime started in begun)
                if (sessions.Where(s => !open.Contains(s.Id) && s.Started >= started.AddSeconds(-30) && s.Started <= started.AddMinutes(10) && s.LastWrite >= started)
                    .OrderBy(s => (s.Started - started).Duration()).FirstOrDefault() is { } paired)
                    open.Add(paired.Id);
        return open;
    }

    public async Task<JsonElement?> AuthStatusAsync()
    {
        using var p = Process.Start(Start(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), new[] { "auth", "status" }, false))!;
        p.StandardInput.Close(); // so "sign in" reports instead of waiting on us
        // Stderr drains while stdout is read, so a full error pipe can't stall the CLI.
        var errTask = p.StandardError.ReadToEndAsync();
        string said = await p.StandardOutput.ReadToEndAsync();
        string err = await errTask;
        await p.WaitForExitAsync();
        // Output that isn't JSON gives null.
        try { return JsonDocument.Parse(said).RootElement.Clone(); } catch (JsonException) { return null; }
    }

    /// <summary>
    /// Runs <c>claude auth login</c> in a window of its own, and returns when it finishes.
    /// </summary>
    public async Task SignInAsync()
    {
        // With window true nothing is redirected, so the login runs in a console of its own that
        // the person uses directly.
        using var p = Process.Start(Start(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), new[] { "auth", "login" }, true))!;
        await p.WaitForExitAsync();
    }

    /// <summary>
    /// Runs one turn, resuming or forking a session when asked, and hands its events back as they come.
    /// </summary>
    /// <remarks>
    /// Permission questions and title changes the CLI sends back are answered on its standard input, so a run asked for either keeps
    /// that input open until the turn's result is out.
    /// </remarks>
    public async Task<int> AskAsync(string? workingFolder, string prompt, string? resume, string permissionMode, Action<JsonElement> onEvent, Action<string> onText,
        CancellationToken cancel, bool fork = false, IReadOnlyList<(string Format, byte[] Data)>? pictures = null, IEnumerable<string>? extra = null,
        Func<JsonElement, Task<object?>>? permission = null, Func<string, string, Task<string?>>? setTitle = null, Turn? turn = null)
    {
        // Answering the CLI takes its standard input, so such a run keeps the pipe open where it usually closes it, and a run with
        // pictures or answers frames its message as a line of stream-json rather than as a bare prompt.
        bool live = permission != null || setTitle != null;
        bool stream = pictures is { Count: > 0 } || live;
        var args = new List<string>
        {
            "-p", "--output-format", "stream-json", "--verbose", "--include-partial-messages",
            "--permission-mode", permissionMode,
        };
        if (stream)
        {
            args.Add("--input-format"); args.Add("stream-json");
        }
        if (permission != null)
        {
            args.Add("--permission-prompt-tool"); args.Add("stdio");
        }
        if (resume != null) { args.Add("--resume"); args.Add(resume); }
        // --fork-session is only added alongside --resume, so fork without resume starts a fresh
        // session.
        if (resume != null && fork) args.Add("--fork-session");
        if (extra != null) args.AddRange(extra);
        if (setTitle != null)
            args.AddRange(SessionTools.Arguments);

        using var p = Process.Start(Start(workingFolder, args, false));
        using var stop = cancel.Register(() => { try { p.Kill(entireProcessTree: true); } catch { } });
        try
        {
            // As stream-json the message is one line ended by a newline. A plain prompt goes as
            // written, and a run that isn't live closes input right after it.
            await p.StandardInput.WriteAsync(stream
                ? UserMessage(prompt, pictures ?? Array.Empty<(string, byte[])>()) + "\n" : prompt);
            await p.StandardInput.FlushAsync();
            if (!live)
                p.StandardInput.Close();

            // Control answers and Turn interrupts come from different tasks, and the gate keeps
            // each line whole on standard input.
            var gate = new SemaphoreSlim(1, 1);
            // Only a live run starts writable. Otherwise standard input was closed above, and
            // WriteAsync returns false.
            bool open = live;

            async Task<bool> WriteAsync(string text)
            {
                await gate.WaitAsync();
                try
                {
                    if (!open) return false;
                    await p.StandardInput.WriteLineAsync(text);
                    await p.StandardInput.FlushAsync();
                    return true;
                }
                catch (Exception ex) when (ex is IOException or ObjectDisposedException or InvalidOperationException) { return false; }
                finally { gate.Release(); }
            }

            if (turn != null)
                turn.Write = WriteAsync;

            // Standard error is drained alongside standard output so neither pipe fills and stalls
            // the process. It is handed to onText once output ends.
            var errors = p.StandardError.ReadToEndAsync();

            string? line;
            while ((line = await p.StandardOutput.ReadLineAsync()) != null)
            {
                if (line.Length == 0) continue;
                JsonElement e;
                try
                {
                    // A line that isn't JSON goes to onText as plain text.
                    using var doc = JsonDocument.Parse(line);
                    e = doc.RootElement.Clone();
                }
                catch (JsonException) { onText(line); continue; }

                string type = Transcripts.Str(e, "type");
                // A request from the CLI for this run to answer, rather than an event to pass on.
                if (type == "control_request" && live && e.TryGetProperty("request", out var request))
                {
                    string requestId = Transcripts.Str(e, "request_id");
                    string subtype = Transcripts.Str(request, "subtype");
                    object answer;
                    if (subtype == "mcp_message" && setTitle != null && Transcripts.Str(request, "server_name") == SessionTools.Callback &&
                        request.TryGetProperty("message", out var hook))
                    {
                        answer = new { type = "control_response",
                            response = new { subtype = "success", request_id = requestId,
                                response = new { mcp_response = await SessionTools.AnswerAsync(hook, setTitle) } } };
                    }
                    else if (subtype == "can_use_tool" && permission != null)
                    {
                        object? decision;
                        // A permission callback that throws becomes a deny carrying its message,
                        // rather than ending the turn.
                        try { decision = await permission(request); }
                        catch (Exception ex) { decision = new { behavior = "deny", message = "The session could not be asked: " + ex.Message }; }
                        answer = new { type = "control_response",
                            response = new { subtype = "success", request_id = requestId, response = decision } };
                    }
                    else answer = new { type = "control_response",
                        response = new { subtype = "error", request_id = requestId,
                            error = "The session asked for something this run cannot hand it: " + Transcripts.Str(request, "subtype") } };
                    // Every control request gets a reply, an error for any subtype this run
                    // doesn't handle, so the CLI is never left waiting on one.
                    await WriteAsync(JsonSerializer.Serialize(answer));
                    continue;
                }
                onEvent(e);

                // The answer is out, so standard input is closed and the process can exit.
                if (type == "result" && live)
                {
                    // Taken under the same gate as WriteAsync, so an interrupt can't land on the
                    // pipe while it closes. Once open is false, later writes return false instead
                    // of throwing. Without this close a live run never exits.
                    await gate.WaitAsync();
                    try { open = false; try { p.StandardInput.Close(); } catch (IOException) { } }
                    finally { gate.Release(); }
                }
            }
            string tail = (await errors).Trim();
            if (tail.Length > 0) onText(tail);
            await p.WaitForExitAsync();
            return p.ExitCode;
        }
        finally
        {
            // Cleared however the turn ends, so InterruptAsync on a finished turn returns false.
            if (turn != null) turn.Write = null;
        }
    }

    /// <summary>
    /// One short line drawn from a turn's ask and its answer, null when there is nothing to say.
    /// </summary>
    /// <remarks>
    /// <c>--setting-sources project,local</c> with no project and no local settings is the same as none at all, and that is what strips
    /// the plugin's own hooks out.
    /// </remarks>
    public async Task<string?> SuggestAsync(string yourTurn, string answer, CancellationToken cancel)
    {
        try
        {
            // The run starts in a folder kept empty, which the remark above relies on.
            string folder = Path.Combine(WorkIndex.Folder, "empty");
            Directory.CreateDirectory(folder);
            using var p = Process.Start(Start(folder, new[]
            {
                "-p", "--setting-sources", "project,local", "--permission-mode", "bypassPermissions", "--input-format", "text",
                "--tools", "", "--no-session-persistence", "--system-prompt", Prompts.Summarise, "--output-format", "json",
            }, false));
            using var stop = cancel.Register(() => { try { p.Kill(entireProcessTree: true); } catch { } });
            // Capped keeps the last 3000 and 4000 characters, led by "…" when cut.
            await p.StandardInput.WriteAsync("You asked:\n" + Capped(yourTurn, 3000) +
                "\n\nWhat was done, the tools it kept reading so it could:\n" + Capped(answer, 4000));
            p.StandardInput.Close();
            // Both streams are read at once so neither fills. Cancellation kills the process, and
            // null follows.
            var errTask = p.StandardError.ReadToEndAsync();
            var outTask = p.StandardOutput.ReadToEndAsync();
            string stdout = await outTask;
            await errTask;
            await p.WaitForExitAsync();
            if (cancel.IsCancellationRequested)
                return null;
            using var reply = JsonDocument.Parse(stdout);
            if (reply.RootElement.TryGetProperty("is_error", out var err) && err.ValueKind == JsonValueKind.True)
                return null;
            string line = Transcripts.Str(reply.RootElement, "result");
            // Only the last line of what the model prints is taken.
            line = (line.Split('\n').Select(x => x.Trim()).Where(x => x.Length > 0).LastOrDefault() ?? "")
                .Trim().Trim('*', '"', '\'', '“', '”', ' ');
            // Empty, or over 200 characters, gives null. '**"Add tests"**' comes back as 'Add
            // tests'.
            return line.Length is > 0 and <= 200 ? line : null;
        }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Says quickly and plainly what one turn did, so a returning person can see where they left off without reading the whole conversation
    /// again. Runs with no tools and none of the plugin's hooks reaching in.
    /// </summary>
    public async Task<Recap?> RecapAsync(string yourTurn, string answer, CancellationToken cancel)
    {
        try
        {
            string folder = Path.Combine(WorkIndex.Folder, "empty");
            Directory.CreateDirectory(folder);
            using var p = Process.Start(Start(folder, new[]
            {
                "-p", "--setting-sources", "project,local", "--permission-mode", "bypassPermissions", "--input-format", "text",
                "--tools", "", "--no-session-persistence", "--system-prompt", Prompts.Recap, "--output-format", "json",
            }, false));
            using var stop = cancel.Register(() => { try { p.Kill(entireProcessTree: true); } catch { } });
            // Tail keeps the ends, 2000 characters of the ask and 6000 of the answer.
            await p.StandardInput.WriteAsync("You asked:\n" + Tail(yourTurn, 2000) +
                "\n\nWhat was done, the tools it kept reading so it could:\n" + Tail(answer, 6000));
            p.StandardInput.Close();
            var errTask = p.StandardError.ReadToEndAsync();
            var outTask = p.StandardOutput.ReadToEndAsync();
            string stdout = await outTask;
            await errTask;
            await p.WaitForExitAsync();
            if (cancel.IsCancellationRequested)
                return null;
            using var reply = JsonDocument.Parse(stdout);
            if (reply.RootElement.TryGetProperty("is_error", out var err) && err.ValueKind == JsonValueKind.True)
                return null;
            return ParseRecap(Transcripts.Str(reply.RootElement, "result"));
        }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Drafts the message a review would be titled with, from the change itself, for the page to fill the title box in with.
    /// </summary>
    /// <remarks>
    /// Told nothing about the project, only what changed. What the person themselves asked for goes in too, because a change to a
    /// config file reads entirely differently depending on what it was asked to become.
    /// </remarks>
    public async Task<string?> CommitMessageAsync(string folder, string diff, string yourAsk, CancellationToken cancel)
    {
        try
        {
            // Runs in the work folder itself, unlike the summaries above.
            using var p = Process.Start(Start(folder, new[]
            {
                "-p", "--setting-sources", "project,local", "--permission-mode", "bypassPermissions", "--input-format", "text",
                "--tools", "", "--no-session-persistence", "--system-prompt", Prompts.CommitMessage, "--output-format", "json",
            }, false));
            using var stop = cancel.Register(() => { try { p.Kill(entireProcessTree: true); } catch { } });
            // The ask line is added only when the ask isn't blank. Head keeps the first 24000
            // characters of the diff.
            await p.StandardInput.WriteAsync((string.IsNullOrWhiteSpace(yourAsk) ? ""
                : "What was asked of this session, for what it is worth:\n" + Head(yourAsk, 1500) + "\n\n")
                + "What changed on disk, since it was last reviewed:\n" + Head(diff, 24000));
            p.StandardInput.Close();
            var errTask = p.StandardError.ReadToEndAsync();
            var outTask = p.StandardOutput.ReadToEndAsync();
            string stdout = await outTask;
            await errTask;
            await p.WaitForExitAsync();
            if (cancel.IsCancellationRequested)
                return null;
            using var reply = JsonDocument.Parse(stdout);
            if (reply.RootElement.TryGetProperty("is_error", out var err) && err.ValueKind == JsonValueKind.True)
                return null;
            // Backticks at either end are stripped, then whitespace again.
            string line = Transcripts.Str(reply.RootElement, "result").Trim().Trim('`').Trim();
            // Line endings are made "\n".
            return line.Length == 0 ? null : line.Replace("\r\n", "\n");
        }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// The recap read back out of the model's reply.
    /// </summary>
    /// <remarks>
    /// Cut off at the wanted shape before it is looked at, so a run that rambled past the end of its answer cannot fail for it.
    /// </remarks>
    internal static Recap? ParseRecap(string said)
    {
        // Only the span from the first "{" to the last "}" is parsed: 'Sure: {"text":"x"} hope
        // that helps' becomes '{"text":"x"}'.
        int open = said.IndexOf('{'), close = said.LastIndexOf('}');
        if (open < 0 || close <= open) return null;
        try
        {
            using var doc = JsonDocument.Parse(said[open..(close + 1)]);
            var e = doc.RootElement;
            string text = Transcripts.Str(e, "text").Trim();
            string ask = Transcripts.Str(e, "ask").Trim();
            if (text.Length == 0) return null;
            // Replies keep only strings of 1 to 40 characters after trimming, at most the first
            // two.
            var replies = e.TryGetProperty("replies", out var r) && r.ValueKind == JsonValueKind.Array
                ? r.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString()!.Trim())
                    .Where(x => x.Length is > 0 and <= 40).Take(2).ToList() : new List<string>();
            // A missing or overlong question is dropped along with its replies.
            if (ask.Length == 0 || ask.Length > 160) { ask = ""; replies.Clear(); }
            // Text over 500 characters is cut to 500 and "…" is added.
            return new(text.Length > 500 ? text[..500] + "…" : text, ask, replies);
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// The message an ask is run with when it goes as stream-json, one object per line of input.
    /// </summary>
    /// <remarks>
    /// Put on the standard input rather than in the arguments, because a screenshot runs to megabytes of base64 and nothing long enough for that is
    /// allowed on the command line.
    /// </remarks>
    public static string UserMessage(string prompt, IReadOnlyList<(string Format, byte[] Data)> pictures)
    {
        using var stream = new MemoryStream();
        // The writer must be disposed, and so flushed, before ToArray reads the stream.
        using (var json = new Utf8JsonWriter(stream))
        {
            // Utf8JsonWriter writes unindented by default, so the message stays on one line as
            // stream-json needs.
            json.WriteStartObject();
            json.WriteString("type", "user");
            json.WriteStartObject("message");
            json.WriteString("role", "user");
            json.WriteStartArray("content");
            // Pictures come before the text block, and an empty prompt adds no text block.
            foreach (var (format, data) in pictures)
            {
                json.WriteStartObject();
                json.WriteString("type", "image");
                json.WriteStartObject("source");
                json.WriteString("type", "base64");
                json.WriteString("media_type", format);
                json.WriteBase64String("data", data);
                json.WriteEndObject();
                json.WriteEndObject();
            }
            // The prompt travels as a text block beside the pictures.
            if (prompt.Length > 0)
            {
                json.WriteStartObject();
                json.WriteString("type", "text");
                json.WriteString("text", prompt);
                json.WriteEndObject();
            }
            json.WriteEndArray();
            json.WriteEndObject();
            json.WriteEndObject();
        }
        return Encoding.UTF8.GetString(stream.ToArray());
    }

    /// <summary>
    /// A picture scaled down to the largest size the service takes and encoded, as PNG unless that comes out too large, then as JPEG.
    /// </summary>
    /// <returns>The format name the shape expects, and the encoded bytes.</returns>
    public static (string Format, byte[] Data) Prepare(Image picture)
    {
        Image reduced = picture;
        if (Math.Max(picture.Width, picture.Height) > 1568)
        {
            // Anything larger is scaled down by the service anyway, so it is scaled here before the upload.
            double scale = 1568.0 / Math.Max(picture.Width, picture.Height);
            // The longest side becomes 1568: 3136×1764 scales by 0.5 to 1568×882. Math.Max keeps a
            // very thin picture at least 1 pixel wide.
            var smaller = new Bitmap(Math.Max(1, (int)(picture.Width * scale)), Math.Max(1, (int)(picture.Height * scale)));
            using (var g = Graphics.FromImage(smaller))
            {
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.DrawImage(picture, 0, 0, smaller.Width, smaller.Height);
            }
            reduced = smaller;
        }
        try
        {
            using var stream = new MemoryStream();
            reduced.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
            // PNG is kept up to 3,500,000 bytes, and past that the same picture goes as JPEG.
            if (stream.Length <= 3500000)
                return ("image/png", stream.ToArray());
            stream.SetLength(0);
            reduced.Save(stream, System.Drawing.Imaging.ImageFormat.Jpeg);
            return ("image/jpeg", stream.ToArray());
        }
        finally
        {
            // Only the copy made here is disposed. The caller's image stays the caller's.
            if (!ReferenceEquals(reduced, picture))
                reduced.Dispose();
        }
    }

    /// <summary>
    /// Keeps the end: Capped("abcdef", 3) is "…def".
    /// </summary>
    internal static string Capped(string s, int max) => s.Length <= max ? s : "…" + s[^max..];
    internal static string Tail(string s, int max) => s.Length <= max ? s : "…" + s[^max..];
    /// <summary>
    /// Keeps the start: Head("abcdef", 3) is "abc…".
    /// </summary>
    internal static string Head(string s, int max) => s.Length <= max ? s : s[..max] + "…";
}
