using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Lorledor.Work;

namespace StratumCode.Tests;

/// <summary>
/// Test helpers: one temporary data folder and Claude config folder for the whole run (set before any
/// test, since the data folder is fixed on first use), transcripts in the CLI's .jsonl shape, scratch git repos.
/// </summary>
static class TestEnv
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "stratum-tests-" + Guid.NewGuid().ToString("N")[..8]);

    [ModuleInitializer]
    internal static void Init()
    {
        Environment.SetEnvironmentVariable("STRATUM_WORK_DATA", Path.Combine(Root, "data"));
        Environment.SetEnvironmentVariable("CLAUDE_CONFIG_DIR", Path.Combine(Root, "claude"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
        Environment.SetEnvironmentVariable("GIT_AUTHOR_NAME", "Test");
        Environment.SetEnvironmentVariable("GIT_COMMITTER_NAME", "Test");
        Environment.SetEnvironmentVariable("GIT_AUTHOR_EMAIL", "test@example.invalid");
        Environment.SetEnvironmentVariable("GIT_COMMITTER_EMAIL", "test@example.invalid");
        // Fixed now, so a test that points STRATUM_WORK_DATA elsewhere for a while can't move it.
        _ = WorkIndex.Folder;
        // The test host is ended without ProcessExit under Mono, so each run clears the folders of runs long over.
        foreach (var old in Directory.GetDirectories(Path.GetTempPath(), "stratum-tests-*"))
            if (Directory.GetLastWriteTimeUtc(old) < DateTime.UtcNow.AddHours(-2))
                try { Directory.Delete(old, true); } catch (Exception) { }
    }

    public static string NewDir(string name)
    {
        var dir = Path.Combine(Root, name + "-" + Guid.NewGuid().ToString("N")[..6]);
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>A transcript under the Claude projects folder; objects are written as one JSON line each.</summary>
    public static string Transcript(string project, params object[] lines)
    {
        var dir = Path.Combine(Transcripts.Root, project);
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, Guid.NewGuid() + ".jsonl");
        File.WriteAllLines(path, lines.Select(Line));
        return path;
    }

    public static void Append(string path, params object[] lines) => File.AppendAllLines(path, lines.Select(Line));

    static string Line(object o) => o as string ?? JsonSerializer.Serialize(o);

    public static object User(object content, string cwd = "/src/app", bool meta = false) => new
    {
        type = "user", isSidechain = false, isMeta = meta, cwd, gitBranch = "main",
        message = new { role = "user", content }, timestamp = "2026-01-02T10:00:00Z",
    };

    public static object Assistant(object[] content, string? stop = "end_turn", string at = "2026-01-02T10:00:05Z") => new
    {
        type = "assistant", isSidechain = false,
        message = new { model = "claude-opus-4-7", role = "assistant", content, stop_reason = stop }, timestamp = at,
    };

    public static object Text(string text) => new { type = "text", text };

    public static object ToolUse(string id, string name, object input) => new { type = "tool_use", id, name, input };

    public static object ToolResult(string id, string content) => new { type = "tool_result", tool_use_id = id, content };

    public static SessionInfo Session(string path) => Transcripts.Read(new FileInfo(path))!;

    /// <summary>A git repository on branch main with one committed file, a.txt.</summary>
    public static string Repo()
    {
        var dir = NewDir("repo");
        Worktrees.Git(dir, "init", "-q", "-b", "main");
        File.WriteAllText(Path.Combine(dir, "a.txt"), "a\n");
        Commit(dir, "first");
        return dir;
    }

    public static void Commit(string dir, string message)
    {
        Worktrees.Git(dir, "add", "-A");
        Worktrees.Git(dir, "commit", "-q", "-m", message);
    }
}
