namespace Lorledor.Work;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using static Stratum.Ignore;

/// <summary>A prompt run on a thread, repeated on chosen days at a chosen time.</summary>
public sealed class Schedule
{
    /// <summary>The id — also the Windows task name's suffix.</summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N")[..12];
    /// <summary>
    /// Any Mode other than "headless", including a value outside Allowed, reads as thread here, as
    /// it does in the form's ShowMode.
    /// </summary>
    public string ModeText => Mode == "headless" ? _("headless") : _("thread");

    /// <summary>“weekdays · 09:00”, or the plain days.</summary>
    public string When => (Days.Count == 7 ? _("daily") : Days.Count == 5
        && !Days.Contains(DayOfWeek.Saturday) && !Days.Contains(DayOfWeek.Sunday) ? _("weekdays")
        : string.Join(", ", Order(Days).Select(d => d.ToString()[..3]))) + " · " + Time;
    public string Name { get; set; } = "";

    /// <summary>The thread path this schedule belongs to.</summary>
    public string ThreadPath { get; set; } = "";

    /// <summary>The thread folder the run is filed under.</summary>
    public string Folder { get; set; } = "";

    /// <summary>What the run asks the assistant.</summary>
    public string Prompt { get; set; } = "";

    /// <summary>The allowed values of a schedule's Mode field.</summary>
    public static readonly string[] Allowed = ["thread", "headless"];

    /// <summary>Thread runs appear in the sidebar until they finish; headless ones stay hidden.</summary>
    public string Mode { get; set; } = "thread";
    /// <summary>
    /// Defaults to Monday to Friday, which When shows as "weekdays". The form also takes a new
    /// schedule's ticked days from here.
    /// </summary>
    public List<DayOfWeek> Days { get; set; } = [DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday, DayOfWeek.Thursday, DayOfWeek.Friday];
    /// <summary>Mon → Sun, whatever the days were given as.</summary>
    public static IEnumerable<DayOfWeek> Order(IEnumerable<DayOfWeek> days) => days.Distinct().OrderBy(d => ((int)d + 6) % 7);
    /// <summary>24-hour, local time, Windows' clock.</summary>
    public string Time { get; set; } = "09:00";
    /// <summary>Enabled=false unticks the task instead of deleting it — the schedule keeps its place.</summary>
    public bool Enabled { get; set; } = true;
    /// <summary>The task's name in Windows' scheduler.</summary>
    public string TaskName => "Stratum schedule " + Id;
}
