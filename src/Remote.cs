using System.Diagnostics;
using System.Text.RegularExpressions;

namespace Lorledor.Work
{
    /// <summary>A thread's claude.ai session, remembered so it can be visited or sent to.</summary>
    public sealed class CloudLink
    {
        public string Id { get; set; } = "";
        public string Url => "https://claude.ai/code/" + Id;
        public string Note { get; set; } = "";
        public DateTime Added { get; set; } = DateTime.Now;
        public DateTime? SentAt { get; set; }
        public string LastSent { get; set; } = "";
        public string LastResult { get; set; } = "";
    }

    /// <summary>
    /// Remote control: local `claude remote-control` servers started in a folder, and
    /// cloud sessions on claude.ai reached by their id.
    /// </summary>
    public static class Remote
    {
        /// <summary>Lowest client version the project line accepts.</summary>
        public static readonly Version ProjectsNeed = new(2, 1, 302);

        static Version? cachedVersion;
        public static Version? ParseVersion(string text)
        {
            // Takes the first three-part number in the text, so "v2.1.302 beta" gives 2.1.302.
            Match match = Regex.Match(text ?? "", @"(\d+)\.(\d+)\.(\d+)");
            if (!match.Success) return null;
            return new Version(int.Parse(match.Groups[1].Value), int.Parse(match.Groups[2].Value), int.Parse(match.Groups[3].Value));
        }

        public static async Task<Version?> CliVersionAsync(string exe)
        {
            // Only a parsed version is cached. A null result is retried on the next call, and an
            // empty exe returns the cache without starting anything.
            if (cachedVersion != null || exe.Length == 0) return cachedVersion;
            try
            {
                var s = ClaudeRunner.CliStart(exe, null, false, ["--version"]);
                using var p = Process.Start(s)!;
                p.StandardInput.Close();
                string output = await p.StandardOutput.ReadToEndAsync();
                await p.WaitForExitAsync();
                return cachedVersion = ParseVersion(output);
            }
            catch (Exception) { return null; }
        }

        public static string ProjectsLine(Version? v)
        {
            if (v is null) return "Unknown whether this client accepts a directory with a name. Needs v" + ProjectsNeed?.ToString() + ". Update: npm i -g @anthropic-ai/claude-code";
            // Version compares part by part, so 2.2.0 passes and 2.1.301 does not.
            return v >= ProjectsNeed ? "Works with remote control." : $"Projects: {v}. Remote control needs v{ProjectsNeed}. Update: npm i -g @anthropic-ai/claude-code";
        }

        // --- the servers we keep, for checking up on them ------------------------

        static readonly Dictionary<string, Server> servers = new(StringComparer.OrdinalIgnoreCase);

        public sealed record Server(Process Process, string Folder, DateTime Since, string ThreadPath)
        {
            /// <summary>claude --worktree starts its own worktree; transcripts for this repo land there too.</summary>
            public bool Spawns { get; init; }
            /// <summary>The repo we left — a transcript in that tree counts as ours.</summary>
            public string MainRepo { get; init; } = "";

            /// <summary>
            /// A process whose state can't be read counts as not running.
            /// </summary>
            public bool Running { get { try { return !Process.HasExited; } catch (Exception) { return false; } } }
            public DateTime? Ended { get; set; }
        }

        public static IReadOnlyCollection<Server> Servers => servers.Values;
        public static Server? ServerFor(string folder) => servers.TryGetValue(Norm(folder), out Server? s) ? s : null;

        /// <summary>The mode as this client names it. auto isn't among the spawn options —
        /// configure the server as default and let it decide.</summary>
        public static string ServerMode(string mode) => mode == "auto" ? "default" : mode;

        /// <summary>`claude remote-control` with name and permission mode, plus the
        /// optional chrome and worktree flags.</summary>
        public static List<string> ServerArguments(string name, string mode, string chrome, bool worktree = false) => new List<string>
        {
            "remote-control", "--name", name, "--permission-mode", ServerMode(mode),
        }.Concat(chrome.Length == 0 ? [] : new[] { chrome == "on" ? "--chrome" : "--no-chrome" })
            .Concat(worktree ? new[] { "--spawn", "worktree" } : []).ToList();

        /// <summary>Start a server, unless one already runs here. Worktrees are only
        /// spawned for a folder inside a repo.</summary>
        public static (Server?, string) StartServer(string exe, string folder, string name, string mode,
            string chrome, string threadPath, bool worktree = false)
        {
            Server? existing = ServerFor(folder);
            // A server that has exited does not block a new start, and its entry is replaced
            // below.
            if (existing is not null && existing.Running)
                return (existing, "Already serving here — this thread's transcript follows its sessions as they spawn.");
            string main = Worktrees.MainOf(folder) ?? "";
            // The worktree flags are passed only when the folder has a main repo.
            bool spawns = worktree && main.Length > 0;
            var info = ClaudeRunner.CliStart(exe, folder, true, ServerArguments(name, mode, chrome, spawns));
            try
            {
                var process = Process.Start(info);
                if (process is null) return (null, "Couldn't start claude.");
                var server = new Server(process, Norm(folder), DateTime.Now, threadPath) { Spawns = spawns, MainRepo = main.Length > 0 ? Norm(main) : "" };
                // Any earlier server registered for this folder is overwritten.
                servers[server.Folder] = server;
                return (server, "Server started." + (spawns ? " A worktree per session." : worktree ? " Starts a worktree for this work." : ""));
            }
            catch (Exception ex) { return (null, ex.Message); }
        }

        /// <summary>Registers an already started process as the server for a folder.</summary>
        internal static Server Pretend(Process p, string folder, DateTime since, string threadPath, bool spawns = false)
        {
            string main = spawns ? Worktrees.MainOf(folder) ?? "" : "";
            var server = new Server(p, Norm(folder), since, threadPath) { Spawns = spawns && main.Length > 0, MainRepo = main.Length > 0 ? Norm(main) : "" };
            servers[server.Folder] = server;
            return server;
        }

        public static void StopServer(string folder)
        {
            Server? server = ServerFor(folder);
            if (server is null) return;
            // The whole tree is killed so the sessions the server started go with it. A process
            // that exits between the check and the kill is ignored.
            try { if (!server.Process.HasExited) server.Process.Kill(entireProcessTree: true); }
            catch (Exception) { }
            // An end time that was already recorded is kept.
            server.Ended ??= DateTime.Now;
        }

        /// <summary>Marks the server as ended, unless it already was.</summary>
        public static void Ended(Server s) => s.Ended ??= DateTime.Now;

        /// <summary>
        /// Trailing separators are trimmed, so "C:\a\" and "C:\a" give the same key. The dictionary
        /// also ignores case.
        /// </summary>
        public static string Norm(string folder) => Path.GetFullPath(folder).TrimEnd('\\', '/');

        /// <summary>A transcript is ours when it began after the server started (and not after it ended)
        /// and ran in its folder, or under its repo when it spawns worktrees.</summary>
        public static bool MadeBy(Server s, SessionInfo info)
        {
            // Transcripts whose entrypoint is "local-agent" are never attributed to a server.
            if (info.Entrypoint == "local-agent") return false;
            // Five seconds of slack before Since. With Since at 10:00:00, a transcript started at
            // 09:59:57 still counts, but one started at 09:59:54 does not.
            if (info.Started < s.Since.AddSeconds(-5)) return false;
            // While Ended is null the window stays open, so any later transcript can match.
            if (s.Ended is {} gone && info.Started > gone) return false;
            string cwd;
            // Norm throws on an empty or malformed cwd, and such a transcript belongs to no
            // server.
            try { cwd = Norm(info.Cwd); }
            catch (Exception) { return false; }
            if (cwd.Equals(s.Folder, StringComparison.OrdinalIgnoreCase)) return true;
            // The trailing separator keeps a sibling folder such as "C:\repo-old" from matching a
            // MainRepo of "C:\repo".
            return s.Spawns && s.MainRepo.Length > 0 && cwd.StartsWith(s.MainRepo + '\\', StringComparison.OrdinalIgnoreCase);
        }

        public static string? CloudId(string pasted)
        {
            Match match = Regex.Match(pasted.Trim(), @"claude\.ai/code/(\S+)");
            return match.Success ? match.Groups[1].Value : null;
        }

        public static string? NewCloud(string exe, string folder, string description)
        {
            var info = ClaudeRunner.CliStart(exe, folder, true, ["--remote", description]);
            // Returns null on success or the error text on failure. The started process is not
            // awaited.
            try { Process.Start(info); return null; }
            catch (Exception ex) { return ex.Message; }
        }

        public static string? Teleport(string exe, string folder, string id)
        {
            var info = ClaudeRunner.CliStart(exe, folder, true, ["--teleport", id]);
            try { Process.Start(info); return null; }
            catch (Exception ex) { return ex.Message; }
        }

        /// <summary>The first non-empty line of the given texts, without an "Error: " prefix.</summary>
        static string First(params string[] texts)
        {
            foreach (string text in texts)
            foreach (string line in (text ?? "").Split('\n'))
                if (line.Trim() is {Length: > 0} l) return l.Trim().Replace("Error: ", "");
            return "No output.";
        }

        /// <summary>Send a message to a cloud session through the client and report its result.</summary>
        public static async Task<(bool ok, string message)> SendAsync(string exe, string folder, string id, string message)
        {
            var info = ClaudeRunner.CliStart(exe, folder, false, ["--print", "--remote", id, "--output-format", "json", message]);
            try
            {
                using var p = Process.Start(info)!;
                // Closing input lets the client see end of input instead of waiting for it.
                p.StandardInput.Close();
                // Stderr is read while stdout is still being awaited, so neither pipe can fill and
                // stall the client.
                Task<string> done = p.StandardError.ReadToEndAsync();
                string result = await p.StandardOutput.ReadToEndAsync();
                string errors = await done;
                await p.WaitForExitAsync();
                // The first line that parses as a JSON object decides the result. Non-JSON lines
                // and lines that fail to parse are skipped.
                foreach (string line in result.Split('\n'))
                {
                    if (!line.TrimStart().StartsWith('{')) continue;
                    try
                    {
                        using var json = System.Text.Json.JsonDocument.Parse(line);
                        var e = json.RootElement;
                        bool fail = e.TryGetProperty("is_error", out var flag) && flag.ValueKind == System.Text.Json.JsonValueKind.True;
                        string text = Transcripts.Str(e, "result");
                        return (!fail && p.ExitCode == 0, fail ? "Error: claude.ai didn't accept the message." : text.Length > 0 ? text : First(errors, result));
                    }
                    catch (System.Text.Json.JsonException) { }
                }
                return (p.ExitCode == 0, p.ExitCode == 0 ? "Error: claude.ai didn't accept the message." : First(errors, result));
            }
            catch (Exception ex) { return (false, ex.Message); }
        }
    }
}
