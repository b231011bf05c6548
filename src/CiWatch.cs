using System.Diagnostics;
using System.Text;
using System.Text.Json;

namespace Lorledor.Work;

/// <summary>
/// A folder's pull request as GitHub has it, read through the GitHub CLI (<c>gh</c>) in that folder: its merge state,
/// the workflow runs on its head commit and its review comments; what changed between two reads; and the prompts that
/// ask Claude to mend a failing check, a conflict or a comment.
/// </summary>
public static class CiWatch
{
    // The kinds the watch's callers act on; their names live in the program's string table.
    static string Failing => Module.ʘ(704);
    static string Conflict => Module.ʘ(620);
    static string Comment => Module.ʘ(712);

    /// <summary>The pull request of the folder's branch, or null and why it could not be read.</summary>
    public static async Task<(PrState?, string)> ReadAsync(string folder)
    {
        var pr = await GhAsync(folder, "pr", "view", "--json", "number,title,url,headRefName,baseRefName,headRefOid,mergeable");
        if (pr.Code != 0) return (null, pr.Said);
        using var view = JsonDocument.Parse(pr.Said);
        var head = Transcripts.Str(view.RootElement, "headRefOid");
        string number = Transcripts.Str(view.RootElement, "number");
        var text = new StringBuilder($"{Transcripts.Str(view.RootElement, "mergeable")} {head} {number}\n").AppendLine(JsonSerializer.Serialize(view.RootElement));
        var runs = await GhAsync(folder, "run", "list", "--commit", head, "--json", "conclusion,databaseId,name,status,url");
        if (runs.Code != 0) return (null, runs.Said);
        var comments = await GhAsync(folder, "api", $"repos/{{owner}}/{{repo}}/pulls/{number}/comments");
        if (comments.Code != 0) return (null, comments.Said);
        using var checks = JsonDocument.Parse(runs.Said);
        foreach (var run in checks.RootElement.EnumerateArray()) text.AppendLine(JsonSerializer.Serialize(run));
        using var threads = JsonDocument.Parse(comments.Said);
        // A reply belongs to the thread its first comment opened.
        foreach (var c in threads.RootElement.EnumerateArray().Where(c => Transcripts.Str(c, "in_reply_to_id").Length == 0))
            text.AppendLine(JsonSerializer.Serialize(c));
        return (Parse(text.ToString()), "");
    }

    /// <summary>
    /// "&lt;MERGEABLE|CONFLICTING&gt; &lt;head sha&gt; &lt;number&gt;", then one JSON object a line: the pull request's own
    /// fields (title, url, headRefName, baseRefName), a workflow run (databaseId, name, status, conclusion, url) or a review
    /// comment (body, path, line, user, created_at, html_url). Null when the first line is not that.
    /// </summary>
    public static PrState? Parse(string text)
    {
        var lines = text.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
        var first = lines.FirstOrDefault()?.Split(' ');
        if (first is not { Length: 3 } || !int.TryParse(first[2], out int number)) return null;
        string title = "", url = "", branch = "", target = "";
        var checks = new List<PrCheck>();
        var threads = new List<PrThread>();
        foreach (var line in lines.Skip(1))
        {
            using var doc = JsonDocument.Parse(line);
            var e = doc.RootElement;
            if (e.TryGetProperty("databaseId", out var id))
                checks.Add(new PrCheck(Transcripts.Str(e, "name"), StateOf(Transcripts.Str(e, "status"), Transcripts.Str(e, "conclusion")),
                    Transcripts.Str(e, "url"), id.GetInt64()));
            else if (e.TryGetProperty("body", out _))
                threads.Add(new PrThread(Transcripts.Str(e, "html_url"), Transcripts.Str(e, "path"),
                    int.TryParse(Transcripts.Str(e, "line"), out int at) ? at : 0,
                    e.TryGetProperty("user", out var user) ? Transcripts.Str(user, "login") : "",
                    DateTime.TryParse(Transcripts.Str(e, "created_at"), out var when) ? when : default, Transcripts.Str(e, "body")));
            else
                (title, url, branch, target) = (Transcripts.Str(e, "title"), Transcripts.Str(e, "url"), Transcripts.Str(e, "headRefName"), Transcripts.Str(e, "baseRefName"));
        }
        return new PrState(number, title, url, branch, target, first[1], first[0], checks, threads);
    }

    /// <summary>A run still going is "running"; a finished one is its conclusion, "success", "failure", "cancelled" and so on.</summary>
    static string StateOf(string status, string conclusion) =>
        status.Equals("COMPLETED", StringComparison.OrdinalIgnoreCase) ? conclusion.ToLowerInvariant() : "running";

    /// <summary>
    /// What is new in <paramref name="now"/> since <paramref name="before"/> (everything, from null): a check that started
    /// failing (again, on a new head commit), one now passing, a conflict, a new review comment. Each event's key is the
    /// check's name or the comment's address.
    /// </summary>
    public static List<CiEvent> Compare(PrState? before, PrState now)
    {
        var events = new List<CiEvent>();
        bool newHead = before != null && before.Head != now.Head;
        foreach (var check in now.Checks)
        {
            var was = before?.Checks.FirstOrDefault(c => c.Name == check.Name);
            if (check.Failing && (was is not { Failing: true } || newHead))
                events.Add(new CiEvent(Failing, check.Name, was is { Failing: true }
                    ? $"{check.Name} broke again on PR #{now.Number}" : $"{check.Name} is failing on PR #{now.Number}"));
            else if (check.State == "success" && was is { Failing: true })
                events.Add(new CiEvent("passing", check.Name, $"{check.Name} is now passing on PR #{now.Number}"));
        }
        if (now.Conflicting && before is not { Conflicting: true })
            events.Add(new CiEvent(Conflict, "conflict", $"PR #{now.Number} conflicts with {now.Base}"));
        foreach (var thread in now.Threads.Where(t => before?.Threads.Any(b => b.Id == t.Id) != true))
            events.Add(new CiEvent(Comment, thread.Id, $"{thread.Author} commented on PR #{now.Number}: {thread.Body}"));
        return events;
    }

    /// <summary>The last lines of the failed jobs' log of a workflow run; empty when it can't be read.</summary>
    public static async Task<string> FailedLogAsync(string folder, long runId, int lines)
    {
        var log = await GhAsync(folder, "run", "view", runId.ToString(), "--log-failed");
        return log.Code == 0 ? string.Join("\n", log.Said.TrimEnd().Split('\n').TakeLast(lines)) : "";
    }

    /// <summary>Asks GitHub to run a workflow run's failed jobs again: null when it took the request, else why not.</summary>
    public static async Task<string?> RerunFailedAsync(string folder, long runId)
    {
        var rerun = await GhAsync(folder, "run", "rerun", runId.ToString(), "--failed");
        return rerun.Code == 0 ? null : rerun.Said;
    }

    /// <summary>The prompt that has Claude mend a failing check from its log.</summary>
    public static string FixFailing(PrState pr, PrCheck check, string log) =>
        $"The check \"{check.Name}\" fails on pull request #{pr.Number} ({pr.Branch} into {pr.Base}). "
        + (log.Trim().Length > 0 ? "The end of its failed log:\n\n" + log.Trim() + "\n\n"
            : check.RunId > 0 ? $"Read its log with `gh run view {check.RunId} --log-failed`. " : "")
        + $"Find the cause, fix it, commit and push to {pr.Branch}"
        + (check.RunId > 0 ? $"; if the failure was not in the code, ask for the failed jobs again with `gh run rerun {check.RunId} --failed`" : "")
        + $". Then follow the checks with `gh pr checks {pr.Branch} --watch`.";

    /// <summary>The prompt that has Claude answer a review comment.</summary>
    public static string FixComment(PrState pr, PrThread thread) =>
        $"{thread.Author} left a review comment on pull request #{pr.Number}"
        + (thread.Path.Length > 0 ? $" at {thread.Path}" + (thread.Line > 0 ? ":" + thread.Line : "") : "")
        + $" ({thread.Id}):\n\n{thread.Body}\n\nIf it is right, make the change, commit and push to {pr.Branch}; if not, say why.";

    /// <summary>The prompt that has Claude resolve the pull request's conflict with its base.</summary>
    public static string FixConflict(PrState pr) =>
        $"Pull request #{pr.Number} ({pr.Branch}) conflicts with {pr.Base}. Fetch and merge origin/{pr.Base} into {pr.Branch}, "
        + $"resolve the conflicts keeping what each side meant, run the tests, commit and push. Then follow the checks with `gh pr checks {pr.Branch} --watch`.";

    /// <summary>Runs gh in the folder; its output, or its error text when it fails or can't be started.</summary>
    static async Task<(int Code, string Said)> GhAsync(string folder, params string[] args)
    {
        var start = new ProcessStartInfo("gh")
        {
            WorkingDirectory = folder, UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8,
        };
        foreach (var a in args) start.ArgumentList.Add(a);
        start.Environment["GH_PROMPT_DISABLED"] = "1";
        start.Environment["NO_COLOR"] = "1";
        try
        {
            using var p = Process.Start(start)!;
            var error = p.StandardError.ReadToEndAsync();
            string output = await p.StandardOutput.ReadToEndAsync();
            await p.WaitForExitAsync();
            return (p.ExitCode, p.ExitCode == 0 ? output : (await error).Trim() is { Length: > 0 } why ? why : "gh failed");
        }
        catch (Exception e) { return (-1, "the GitHub CLI (gh) could not be run: " + e.Message); }
    }
}
