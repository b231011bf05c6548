using System.Diagnostics;
using System.Text;

namespace Lorledor.Work;

/// <summary>
/// A schedule's task in Windows' Task Scheduler, driven through its command-line tool <c>schtasks</c>: the task named by
/// <see cref="Schedule.TaskName"/> runs <c>&lt;exe&gt; --task-go &lt;id&gt;</c> on the schedule's days at its time.
/// </summary>
public static class WindowsTask
{
    /// <summary>Creates or replaces the task, paused when the schedule is; the message says why it failed.</summary>
    public static (bool Ok, string Message) Register(Schedule schedule, string exe)
    {
        var made = Schtasks("/Create", "/TN", schedule.TaskName, "/TR", $"\"{exe}\" --task-go {schedule.Id}", "/SC", "WEEKLY",
            "/D", string.Join(",", Schedule.Order(schedule.Days).Select(d => d.ToString()[..3].ToUpperInvariant())), "/ST", schedule.Time, "/F");
        if (made.Code != 0) return (false, made.Said);
        // A new task starts enabled, so only a paused schedule needs the second call.
        return schedule.Enabled ? (true, "") : Answer(Schtasks("/Change", "/TN", schedule.TaskName, "/DISABLE"));
    }

    /// <summary>Starts the task now, off its clock.</summary>
    public static (bool Ok, string Message) RunNow(Schedule schedule) => Answer(Schtasks("/Run", "/TN", schedule.TaskName));

    /// <summary>The scheduler's next run time as it says it; null when the task is not registered.</summary>
    public static string? NextRun(Schedule schedule)
    {
        var (code, said) = Schtasks("/Query", "/TN", schedule.TaskName, "/FO", "CSV", "/NH");
        // One row: "TaskName","Next Run Time","Status".
        var fields = said.Split('\n').FirstOrDefault()?.Split(new[] { "\",\"" }, StringSplitOptions.None);
        return code == 0 && fields is { Length: >= 2 } ? fields[1].Trim('"') : null;
    }

    public static void Unregister(Schedule schedule) => Schtasks("/Delete", "/TN", schedule.TaskName, "/F");

    static (bool, string) Answer((int Code, string Said) result) => (result.Code == 0, result.Code == 0 ? "" : result.Said);

    /// <summary>Runs schtasks; its error text comes back when it fails, and a missing tool fails with the reason.</summary>
    static (int Code, string Said) Schtasks(params string[] args)
    {
        var start = new ProcessStartInfo("schtasks")
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8,
        };
        foreach (var a in args) start.ArgumentList.Add(a);
        try
        {
            using var p = Process.Start(start)!;
            var error = p.StandardError.ReadToEndAsync();
            string output = p.StandardOutput.ReadToEnd().Trim();
            p.WaitForExit();
            return (p.ExitCode, p.ExitCode == 0 ? output : (error.Result.Trim() + " " + output).Trim());
        }
        catch (Exception e) { return (-1, "the Task Scheduler could not be reached: " + e.Message); }
    }
}
