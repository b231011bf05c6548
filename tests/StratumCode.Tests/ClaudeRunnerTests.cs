using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Lorledor.Work;

namespace StratumCode.Tests;

/// <summary>
/// The real Claude Code CLI against the stand-in model API (stubs/model-api), with a throw-away HOME and
/// CLAUDE_CONFIG_DIR so nothing touches the user's own sessions or settings. The stand-in is the one .ci/run
/// started (ANTHROPIC_BASE_URL), else one started here.
/// </summary>
public sealed class CliFixture : IDisposable
{
    public readonly string Home = Path.Combine(Path.GetTempPath(), "stratum-cli-" + Guid.NewGuid().ToString("N")[..8]);
    public readonly string Folder;
    public readonly ClaudeRunner Runner = new();
    readonly Process? server;

    public CliFixture()
    {
        Folder = Path.Combine(Home, "work");
        Directory.CreateDirectory(Folder);
        Environment.SetEnvironmentVariable("HOME", Home);
        Environment.SetEnvironmentVariable("STRATUM_WORK_DATA", Path.Combine(Home, "data"));
        // Tests run as root here, where the CLI takes bypassPermissions only inside a sandbox.
        Environment.SetEnvironmentVariable("IS_SANDBOX", "1");
        // The CLI would otherwise update itself through npm; the program passes no CLAUDE_CODE* variable to stop it.
        Environment.SetEnvironmentVariable("DISABLE_AUTOUPDATER", "1");
        if (Environment.GetEnvironmentVariable("ANTHROPIC_BASE_URL") is not { Length: > 0 })
        {
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            string root = AppContext.BaseDirectory;
            while (!Directory.Exists(Path.Combine(root, "stubs", "model-api"))) root = Path.GetDirectoryName(root)!;
            string project = Path.Combine(root, "stubs", "model-api");
            // Built first and then run itself, so the process killed at the end is the server.
            Process.Start(new ProcessStartInfo("dotnet", $"build -c Release -v q \"{project}\"") { UseShellExecute = false })!.WaitForExit();
            server = Process.Start(new ProcessStartInfo("dotnet", $"\"{Path.Combine(project, "bin", "Release", "net10.0", "ModelApi.dll")}\" {port}")
                { UseShellExecute = false, RedirectStandardOutput = true });
            Environment.SetEnvironmentVariable("ANTHROPIC_BASE_URL", server!.StandardOutput.ReadLine());
            Environment.SetEnvironmentVariable("ANTHROPIC_API_KEY", "stand-in");
        }
        // The work folder is trusted and the key approved, as a person does once in the CLI's own prompts;
        // background sessions run the CLI's interactive side, which asks both.
        string key = Environment.GetEnvironmentVariable("ANTHROPIC_API_KEY") ?? "";
        // The CLI keeps to the run's one config folder (TestEnv), so the transcripts other tests read stay where they are.
        string config = Environment.GetEnvironmentVariable("CLAUDE_CONFIG_DIR")!;
        Directory.CreateDirectory(config);
        File.WriteAllText(Path.Combine(config, ".claude.json"), JsonSerializer.Serialize(new
        {
            projects = new Dictionary<string, object> { [Folder] = new { hasTrustDialogAccepted = true } },
            customApiKeyResponses = new { approved = new[] { key.Length > 20 ? key[^20..] : key }, rejected = new string[0] },
        }));
    }

    public void Dispose()
    {
        // The CLI's background service can outlive the sessions it ran; it goes with them.
        try
        {
            using var stop = Process.Start(ClaudeRunner.CliStart(Runner.ExePath!, Home, false, ["daemon", "stop", "--any"]))!;
            stop.StandardInput.Close();
            stop.WaitForExit(10000);
        }
        catch (Exception) { }
        try { server?.Kill(); } catch (Exception) { }
        try { Directory.Delete(Home, true); } catch (Exception) { }
    }
}

/// <summary>
/// The CLI's tests and every test that makes controls run here, one at a time: Mono's GDI+ crashes when two threads lay
/// out text, CLI tests make panels too, and the window saves the one work index a scheduled run files its session in.
/// </summary>
[CollectionDefinition("cli")]
public sealed class CliCollection : ICollectionFixture<CliFixture> { }

[Collection("cli")]
public class ClaudeRunnerTests(CliFixture cli)
{
    /// <summary>One turn as the session page runs it: stream-json with the permission and title callbacks live.</summary>
    async Task<(List<JsonElement> Events, int Code)> Ask(string prompt, string? resume = null, bool fork = false, string mode = "default",
        Func<JsonElement, Task<object?>>? permission = null, Func<string, string, Task<string?>>? setTitle = null, ClaudeRunner.Turn? turn = null,
        List<JsonElement>? events = null)
    {
        events ??= [];
        int code = await cli.Runner.AskAsync(cli.Folder, prompt, resume, mode, e => { lock (events) events.Add(e); }, _ => { },
            CancellationToken.None, fork, null, null, permission ?? (r => Task.FromResult<object?>(new { behavior = "allow", updatedInput = r.GetProperty("input") })),
            setTitle, turn);
        return (events, code);
    }

    /// <summary>Waits until the answer's text has begun to stream.</summary>
    static async Task Streaming(List<JsonElement> events)
    {
        var clock = Stopwatch.StartNew();
        bool Begun() { lock (events) return events.Any(e => e.GetRawText().Contains("text_delta")); }
        while (!Begun() && clock.Elapsed < TimeSpan.FromSeconds(30)) await Task.Delay(100);
    }

    static JsonElement Result(List<JsonElement> events) => events.Last(e => Transcripts.Str(e, "type") == "result");

    static string SessionOf(List<JsonElement> events) => Transcripts.Str(Result(events), "session_id");

    [Fact]
    public async Task AskStreamsItsAnswerAndEndsWithAResult()
    {
        var (events, code) = await Ask("Say hello to the team");
        Assert.Equal(0, code);
        Assert.Contains(events, e => Transcripts.Str(e, "type") == "stream_event" && e.GetProperty("event").GetRawText().Contains("text_delta"));
        Assert.Equal("success", Transcripts.Str(Result(events), "subtype"));
        Assert.Contains("Say hello to the team", Transcripts.Str(Result(events), "result"));
    }

    [Fact]
    public async Task SessionResumesAndForks()
    {
        string first = SessionOf((await Ask("Remember the word apple")).Events);
        var resumed = (await Ask("Reply with the single word resumed.", first)).Events;
        Assert.Equal(first, SessionOf(resumed));
        Assert.Contains("resumed", Transcripts.Str(Result(resumed), "result"));
        string forked = SessionOf((await Ask("Go on from here", first, fork: true)).Events);
        Assert.NotEqual(first, forked);
        Assert.NotEmpty(forked);
    }

    [Fact]
    public async Task InterruptedTurnEndsAsInterrupted()
    {
        var turn = new ClaudeRunner.Turn();
        var streamed = new List<JsonElement>();
        var asking = Ask("Count slowly from 1 to 500, one number per line.", turn: turn, events: streamed);
        await Streaming(streamed);
        Assert.True(await turn.InterruptAsync());
        var (events, _) = await asking;
        Assert.Equal("error_during_execution", Transcripts.Str(Result(events), "subtype"));
        Assert.False(await turn.InterruptAsync());
    }

    [Fact]
    public async Task DeniedWriteReachesTheCallbackAndWritesNothing()
    {
        var asked = new List<string>();
        var (events, _) = await Ask("Write \"secret\" to denied.txt", permission: r =>
        {
            asked.Add(Transcripts.Str(r, "tool_name"));
            return Task.FromResult<object?>(new { behavior = "deny", message = "Not this one." });
        });
        Assert.Equal(["Write"], asked);
        Assert.False(File.Exists(Path.Combine(cli.Folder, "denied.txt")));
        Assert.Contains("Write did not go through", Transcripts.Str(Result(events), "result"));
    }

    [Fact]
    public async Task TitleToolCallReachesTheCallback()
    {
        var titles = new List<(string, string)>();
        await Ask("Call set_session_title with sessionId \"s-1\" and title \"Fix the login\"", setTitle: (id, title) =>
        {
            titles.Add((id, title));
            return Task.FromResult<string?>("Title set.");
        });
        Assert.Equal([("s-1", "Fix the login")], titles);
    }

    [Fact]
    public async Task TitleRecapAndCommitMessageReturnText()
    {
        Assert.NotNull(await cli.Runner.SuggestAsync("Fix the login page", "Edited login.cs", CancellationToken.None));
        var recap = await cli.Runner.RecapAsync("Fix the login page", "Edited login.cs", CancellationToken.None);
        Assert.NotEmpty(recap!.Text);
        Assert.NotNull(await cli.Runner.CommitMessageAsync(cli.Folder, "+ fixed", "Fix the login page", CancellationToken.None));
    }

    [Fact]
    public async Task SlashCommandListComesBack()
    {
        var commands = await cli.Runner.CommandsAsync(cli.Folder);
        Assert.Contains(commands, c => c.BuiltIn && c.Name.Length > 0);
    }

    [Fact]
    public async Task McpServerRoundTrip()
    {
        async Task<string> Mcp(params string[] args)
        {
            using var p = Process.Start(ClaudeRunner.CliStart(cli.Runner.ExePath!, cli.Folder, false, ["mcp", .. args]))!;
            p.StandardInput.Close();
            var err = p.StandardError.ReadToEndAsync();
            string said = await p.StandardOutput.ReadToEndAsync();
            return said + await err;
        }
        await Mcp("add", "--scope", "local", "probe", "--", "/bin/true", "x");
        Assert.Contains("probe: /bin/true x", await Mcp("list"));
        Assert.Contains("Scope: Local config", await Mcp("get", "probe"));
        await Mcp("remove", "probe", "--scope", "local");
        Assert.DoesNotContain("probe:", await Mcp("list"));
    }

    [Fact]
    public async Task BackgroundSessionStartsListsLogsStopsAndIsRemoved()
    {
        string exe = cli.Runner.ExePath!;
        var (id, said) = await Background.StartAsync(exe, cli.Folder, "Reply with a short greeting", "default", Choice.None);
        Assert.True(id != null, said);
        var session = (await Background.ListAsync(exe))!.Single(s => s.Id == id);
        Assert.Equal(cli.Folder, session.Cwd);
        // The log is the CLI's screen, where words are placed by cursor moves rather than spaces: the answer's
        // last word is looked for.
        var clock = Stopwatch.StartNew();
        string logs = "";
        while (!logs.Contains("understood") && clock.Elapsed < TimeSpan.FromSeconds(30))
            logs = await Background.LogsAsync(exe, session);
        Assert.Contains("understood", logs);
        Assert.Equal(0, (await Background.StopAsync(exe, session)).code);
        Assert.True((await Background.ListAsync(exe))!.Single(s => s.Id == id).Stopped);
        Assert.Equal(0, (await Background.RemoveAsync(exe, session)).code);
        Assert.DoesNotContain((await Background.ListAsync(exe))!, s => s.Id == id);
    }

    [Fact]
    public async Task OpenSessionsFindsARunningTurn()
    {
        string id = SessionOf((await Ask("Remember the word pear")).Events);
        var turn = new ClaudeRunner.Turn();
        var streamed = new List<JsonElement>();
        var asking = Ask("Count slowly from 1 to 500, one number per line.", id, turn: turn, events: streamed);
        await Streaming(streamed);
        Assert.Contains(id, ClaudeRunner.OpenSessions());
        await turn.InterruptAsync();
        await asking;
        Assert.DoesNotContain(id, ClaudeRunner.OpenSessions());
    }
}
