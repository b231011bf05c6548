using System.Text.Json;
using System.Text.Json.Serialization;

namespace Lorledor.Work;

/// <summary>The stored schedules (schedule.json in the data folder) and each schedule's run log beside them.</summary>
public static class ScheduleStore
{
    static readonly JsonSerializerOptions Options = new() { WriteIndented = true, Converters = { new JsonStringEnumConverter() } };

    /// <summary>The file the UI self-tests snapshot and put back.</summary>
    static string SchedulesPath => Path.Combine(WorkIndex.Folder, "schedule.json");

    /// <summary>Every schedule, of every thread; none when the file is missing.</summary>
    public static List<Schedule> Load() => File.Exists(SchedulesPath)
        ? JsonSerializer.Deserialize<List<Schedule>>(File.ReadAllText(SchedulesPath), Options) ?? []
        : [];

    public static void Save(List<Schedule> schedules)
    {
        Directory.CreateDirectory(WorkIndex.Folder);
        File.WriteAllText(SchedulesPath, JsonSerializer.Serialize(schedules, Options));
    }

    /// <summary>One file per schedule, so deleting a schedule deletes its history with it.</summary>
    public static string RunsPath(string id) => Path.Combine(WorkIndex.Folder, "schedule-runs", id + ".json");

    /// <summary>The schedule's runs, newest first; none when it has never run.</summary>
    public static List<ScheduleRun> Runs(string id) => File.Exists(RunsPath(id))
        ? (JsonSerializer.Deserialize<List<ScheduleRun>>(File.ReadAllText(RunsPath(id)), Options) ?? []).OrderByDescending(r => r.Started).ToList()
        : [];

    /// <summary>Adds a finished run to the schedule's log.</summary>
    internal static void Record(string id, ScheduleRun run)
    {
        var runs = Runs(id);
        runs.Insert(0, run);
        Directory.CreateDirectory(Path.GetDirectoryName(RunsPath(id))!);
        // Written beside and swapped in, since the schedule window reads it from another process every few seconds.
        var next = RunsPath(id) + ".new";
        File.WriteAllText(next, JsonSerializer.Serialize(runs, Options));
        if (File.Exists(RunsPath(id))) File.Replace(next, RunsPath(id), null);
        else File.Move(next, RunsPath(id));
    }
}
