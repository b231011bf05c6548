using System.Diagnostics;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Lorledor.Work;

/// <summary>One line of <c>claude agents --json</c>. No summary rides along -<br/><c>--show-summary</c> buys seven seconds and a few hundred tokens per<br/>session for a sentence nobody asked for here.</summary>
public sealed record BgSession(
    string Id, string SessionId, string Cwd, string Name,
    string State, string Status, string WaitingFor, int Pid, DateTime Started)
{
    /// <summary>Has a process - a spawn can mint an id without ever running one.</summary>
    public bool Alive => Pid > 0;

    /// <summary>It has work outstanding: it was started or continued and is crunching.</summary>
    public bool Working => Alive && State is "working";

    /// <summary>It stopped because it wants a permission answer or a user turn, not because it finished.</summary>
    public bool Blocked => Alive && (State is "blocked" || Status is "idle-waiting");

    /// <summary>It has no process any more.</summary>
    public bool Stopped => !Alive;

    /// <summary>The CLI's own single-letter column (<c>●</c> / <c>◐</c> / <c>■</c>); the result table<br/>shows it, we do not need to invent one for the same concept.</summary>
    public string Mark => Blocked ? "◐" : Working ? "●" : Alive ? "◐" : "■";

    /// <summary>The whole story in one word.</summary>
    public string StateText => Blocked ? "Blocked" + (WaitingFor.Length > 0 ? " - " + WaitingFor : "")
                             : Working ? "working" : Alive ? "Idle" : "Stopped";

    /// <summary>Whether it can take another message: neither working nor blocked.</summary>
    public bool CanContinue => !Working && !Blocked;
}

/// <summary>Claude's own background sessions - the ones behind its job view<br/>and <c>claude attach</c>.</summary>
/// <remarks>Every call takes the executable path rather than <c>"claude"</c>.</remarks>
public static class Background
{
    /// <summary>Parse <c>claude agents --json</c> output. Anything that is not an array is no sessions.<br/><br/>Unknown fields are ignored.</summary>
    public static List<BgSession> Parse(string json)
    {
        // Any JSON failure, an empty string included, ends in this empty list rather than an
        // exception.
        var list = new List<BgSession>();
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind is not JsonValueKind.Array)
                return list;
            foreach (var e in doc.RootElement.EnumerateArray())
            {
                // Only entries whose kind is exactly "background" become sessions; every other
                // entry (an interactive session) is skipped.
                if (Transcripts.Str(e, "kind") != "background") continue;
                // A missing or non-numeric pid reads as 0, so the session counts as not Alive.
                int pid = e.TryGetProperty("pid", out var p) && p.ValueKind is JsonValueKind.Number ? p.GetInt32() : 0;
                // A missing or zero startedAt leaves Started as default(DateTime), not the Unix
                // epoch.
                long ms = e.TryGetProperty("startedAt", out var m) && m.ValueKind is JsonValueKind.Number ? m.GetInt64() : 0;
                list.Add(new BgSession(
                    Transcripts.Str(e, "id"), Transcripts.Str(e, "sessionId"), Transcripts.Str(e, "cwd"),
                    Transcripts.Str(e, "name"), Transcripts.Str(e, "state"), Transcripts.Str(e, "status"),
                    Transcripts.Str(e, "waitingFor"), pid,
                    ms > 0 ? DateTimeOffset.FromUnixTimeMilliseconds(ms).LocalDateTime : default));
            }
        }
        catch (JsonException) { }
        return list;
    }

    /// <summary>What the CLI's own job view would show, one line per session; null when the CLI fails.</summary>
    public static async Task<List<BgSession>?> ListAsync(string exe)
    {
        var (code, said, _) = await Run(exe, null, ["agents", "--json", "--all"]);
        // A non-zero exit, including the -1 that Run reports when the process never started, gives
        // null, so a failed CLI is not mistaken for an empty list.
        return code == 0 ? Parse(said) : null;
    }

    /// <summary>Start one. Returns the new id and the first line the CLI answers with,<br/>or its error text when the session failed before it had an id.</summary>
    public static async Task<(string? id, string firstline)> StartAsync(
        string exe, string folder, string brief, string permissionMode, Choice choice, string? worktree = null)
    {
        var args = new List<string> { "--bg", "--permission-mode", permissionMode };
        // --worktree is passed only with a non-empty name; null and "" both mean no worktree.
        if (!string.IsNullOrEmpty(worktree)) { args.Add("--worktree"); args.Add(worktree); }
        args.AddRange(Choices.Arguments(choice));
        args.Add(brief);
        // The folder is the CLI's cwd, not a flag: `--bg` has no folder argument at all.
        var (_, said, err) = await Run(exe, folder, args.ToArray());
        // The exit code is not consulted. The id is looked for in both streams, and a missing id
        // is how a failed start shows.
        return (IdIn(said + "\n" + err), First(said, err));
    }

    /// <summary>Give a stopped or idle session another message. Returns whether it was taken,<br/>and the CLI's answer (or its error).</summary>
    public static async Task<(bool ok, string answer)> ContinueAsync(string exe, BgSession s, string message)
    {
        // A session that cannot continue is either working or blocked, so the second message
        // covers the blocked case.
        if (!s.CanContinue)
            return (false, s.Working ? "It is still working" : "Blocked - answer with 'bg attach' and a permission, no command line fixes it");

        // A still-alive daemon refuses a resume ("daemon busy"), so stop it first, here, rather than by rote -
        // a dead one cannot refuse anything and needs nothing but the resume.
        if (s.Alive)
            await Run(exe, null, ["stop", s.Id]);

        var (code, said, err) = await Run(exe, s.Cwd, ["--bg", "--resume", s.SessionId, message]);
        string? next = IdIn(said + "\n" + err);
        // Matched case-insensitively in either stream. When present it wins over a printed id, and
        // the result is not ok.
        bool allDone = (said + err).Contains("already at its final turn", StringComparison.OrdinalIgnoreCase);
        return (next is not null && !allDone,
            allDone ? "Finished already - " + First(said, err)
                  : next is not null ? "Continued" : First(err, said));
    }

    /// <summary>Drop it from the running queue without deleting it: the transcript and every file it<br/>wrote are untouched, so the session is resumable afterwards (see <see cref="Background.ContinueAsync"/>).</summary>
    public static Task<(int code, string said, string err)> StopAsync(string exe, BgSession s) => Run(exe, null, ["stop", s.Id]);

    /// <summary>Remove it from the queue and free its worktree. Loses whatever it had finished<br/>but not committed.</summary>
    public static Task<(int code, string said, string err)> RemoveAsync(string exe, BgSession s) => Run(exe, null, ["rm", s.Id]);

    /// <summary>Its conversation as plain text - the daemon's own rendering. The session does not need to be running.</summary>
    public static async Task<string> LogsAsync(string exe, BgSession s)
    {
        var (_, said, err) = await Run(exe, null, ["logs", s.Id]);
        // Stderr is shown only when stdout is empty, so an error still reaches the user.
        return Plain(said.Length > 0 ? said : err);
    }

    /// <summary>
    /// Captured terminal output as plain text: "\x1b[1mDone\x1b[0m" becomes "Done", and an ESC that
    /// starts no CSI sequence becomes a line break.
    /// </summary>
    public static string Plain(string terminal)
    {
        // TUI frames: colours and cursor motion, then the whole screen's worth of padding after every line.
        var clean = Regex.Replace(terminal, "\x1b\\[[0-9;?]*[a-zA-Z]", "").Replace("\x1b", "\n");
        var lines = clean.Split('\n').Select(l => l.TrimEnd()).ToList();
        var kept = new List<string>();
        // A blank line is kept only right after a non-blank one, so leading blanks vanish and a
        // run of blanks collapses to one. A line made only of ─ or ━ becomes one short rule,
        // whatever its width.
        foreach (var l in lines)
            if (l.Length > 0 || kept.Count > 0 && kept[^1].Length > 0)
                kept.Add(l.Length > 0 && l.Trim(['─', '━', ' ']).Length == 0 ? "————" : l);
        // The final Trim drops a trailing blank line the loop may have kept.
        return string.Join("\n", kept).Trim();
    }

    /// <summary>Open one interactively, in its own console.</summary>
    public static string? Attach(string exe, BgSession s)
    {
        // Returns once the process is launched, without waiting for it; a launch failure comes
        // back as its message.
        var psi = ClaudeRunner.CliStart(exe, s.Cwd, true, ["attach", s.Id]);
        try { Process.Start(psi); return null; }
        catch (Exception e) { return e.Message; }
    }

    /// <summary>Open a <i>new</i> interactive session in <paramref name="folder"/>, in its own console.</summary>
    /// <remarks>Returns the launch error, or null.</remarks>
    public static string? OpenToTrust(string exe, string folder)
    {
        try { Process.Start(ClaudeRunner.CliStart(exe, folder, true, [])); return null; }
        catch (Exception e) { return e.Message; }
    }

    internal static string? IdIn(string said)
    {
        // The id is the run of lowercase hex digits after "backgrounded · ". The first match wins,
        // and no match gives null.
        var m = Regex.Match(said, @"backgrounded · ([0-9a-f]+)");
        return m is { Success: true } ? m.Groups[1].Value : null;
    }

    /// <summary>
    /// First non-blank line, trimmed, searching the texts in order. A null text counts as empty,
    /// and "done" is returned when all are blank.
    /// </summary>
    static string First(params string[] texts)
    {
        foreach (var text in texts)
            foreach (var line in (text ?? "").Split('\n'))
                if (line.Trim().Length > 0) return line.Trim();
        return "done";
    }

    static async Task<(int code, string said, string err)> Run(string exe, string? folder, params string[] args)
    {
        var psi = ClaudeRunner.CliStart(exe, folder, false, args);
        try
        {
            // A null from Process.Start fails on the next line and is caught below, like a launch
            // failure.
            using var p = Process.Start(psi)!;
            // Closing stdin gives the CLI end-of-input at once, so it cannot sit waiting for typed
            // input.
            p.StandardInput.Close();
            // Stderr drains while stdout is read. Reading them one after the other could hang once
            // the unread pipe's buffer fills.
            var err = p.StandardError.ReadToEndAsync();
            var said = await p.StandardOutput.ReadToEndAsync();
            var errText = await err;
            // The streams are already at end, but ExitCode may be read only after the exit is
            // awaited.
            await p.WaitForExitAsync();
            return (p.ExitCode, said, errText);
        }
        catch (Exception e) { return (-1, "", e.Message); }
    }
}
