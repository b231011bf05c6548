namespace Lorledor.Work;

/// <summary>One run of a schedule, as its run log keeps it: how it went, the session it made and what it answered.</summary>
public sealed class ScheduleRun
{
    public bool Ok { get; set; }

    /// <summary>"ok", the CLI's own result subtype when it ended otherwise, or why the run never started.</summary>
    public string Outcome { get; set; } = "";

    /// <summary>The session the run made; empty when none was made.</summary>
    public string SessionId { get; set; } = "";

    /// <summary>Where the session was filed, or what went wrong around the run.</summary>
    public string Note { get; set; } = "";

    /// <summary>The assistant's closing answer.</summary>
    public string Answer { get; set; } = "";

    public DateTime Started { get; set; }
    public DateTime Ended { get; set; }
}
