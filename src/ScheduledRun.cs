using System.Text;
using System.Text.Json;
using Lorledor.UI;

namespace Lorledor.Work;

/// <summary>
/// One run of a stored schedule, what `--task-go &lt;id&gt;` does when Windows' scheduler fires: the prompt goes to Claude Code
/// in the thread's folder, the run lands in the schedule's log, and a thread run's session is filed under its thread.
/// </summary>
public static class ScheduledRun
{
    /// <summary>"Area / Product / Thread", the name a schedule keeps for the thread it belongs to.</summary>
    public static string PathOf(WorkIndex index, WorkThread thread) => index.Owner(thread) is { } owner
        ? $"{owner.area.Name} / {owner.product.Name} / {thread.Name}" : thread.Name;

    /// <summary>Runs the schedule and returns the exit code: 0 ran well, 1 failed, 2 no such schedule, 3 refused.</summary>
    public static async Task<int> RunAsync(string id)
    {
        var schedule = ScheduleStore.Load().FirstOrDefault(s => s.Id == id);
        if (schedule == null) return 2;
        // Program starts licensing before this, so a licensed install passes; a run in any other process is refused.
        if (!StratumLicensing.Full)
            return Done(schedule, new ScheduleRun { Started = DateTime.Now }, "refused", "scheduled runs need a licence", 3);
        return await RunNowAsync(schedule);
    }

    /// <summary>The run itself, once the licence has passed.</summary>
    public static async Task<int> RunNowAsync(Schedule schedule)
    {
        var run = new ScheduleRun { Started = DateTime.Now };
        if (!Schedule.Allowed.Contains(schedule.Mode))
            return Done(schedule, run, "refused", "a schedule runs as thread or headless, not " + schedule.Mode, 3);
        if (!Directory.Exists(schedule.Folder))
            return Done(schedule, run, "failed", "its folder is gone: " + schedule.Folder, 1);
        var said = new StringBuilder();
        string subtype = "";
        bool error = false;
        int code;
        try
        {
            // Nobody is there to answer a permission question, so the run asks none.
            code = await new ClaudeRunner().AskAsync(schedule.Folder, schedule.Prompt, null, "bypassPermissions", e =>
            {
                string type = Transcripts.Str(e, "type");
                if (type == "system" && Transcripts.Str(e, "subtype") == "init") run.SessionId = Transcripts.Str(e, "session_id");
                if (type != "result") return;
                subtype = Transcripts.Str(e, "subtype");
                run.Answer = Transcripts.Str(e, "result");
                error = e.TryGetProperty("is_error", out var is_error) && is_error.ValueKind == JsonValueKind.True;
            }, text => said.AppendLine(text), CancellationToken.None);
        }
        catch (Exception e) { return Done(schedule, run, "failed", e.Message, 1); }
        bool ok = code == 0 && subtype == "success" && !error;
        string note = run.SessionId.Length == 0 ? ClaudeRunner.Tail(said.ToString().Trim(), 300) : FileSession(schedule, run.SessionId);
        run.Ok = ok;
        return Done(schedule, run, ok ? "ok" : subtype.Length > 0 ? subtype : "exit code " + code, note, ok ? 0 : 1);
    }

    /// <summary>Files a thread run's session under the schedule's thread, unless it is in a thread already; says where it went.</summary>
    static string FileSession(Schedule schedule, string session)
    {
        if (schedule.Mode == "headless") return "headless, kept out of the list";
        var index = WorkIndex.Load();
        if (index.Threads.FirstOrDefault(t => PathOf(index, t) == schedule.ThreadPath) is not { } thread)
            return "its thread " + schedule.ThreadPath + " is gone, so the session is not filed";
        if (index.ThreadOf(session) == null)
        {
            index.Assign(session, thread);
            index.Save();
        }
        return "filed under " + schedule.ThreadPath;
    }

    static int Done(Schedule schedule, ScheduleRun run, string outcome, string note, int code)
    {
        run.Outcome = outcome;
        run.Note = note;
        run.Ended = DateTime.Now;
        ScheduleStore.Record(schedule.Id, run);
        return code;
    }
}
