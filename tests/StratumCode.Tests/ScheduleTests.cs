using Lorledor.Work;

namespace StratumCode.Tests;

/// <summary>Schedule wording (Schedule.cs): when a schedule runs and in which mode.</summary>
public class ScheduleTests
{
    [Fact]
    public void WhenNamesDailyWeekdaysOrTheDaysMondayFirst()
    {
        Assert.Equal("weekdays · 09:00", new Schedule().When);
        Assert.Equal("daily · 06:30", new Schedule { Days = Enum.GetValues(typeof(DayOfWeek)).Cast<DayOfWeek>().ToList(), Time = "06:30" }.When);
        Assert.Equal("Mon, Wed, Sat, Sun · 09:00",
            new Schedule { Days = [DayOfWeek.Sunday, DayOfWeek.Wednesday, DayOfWeek.Monday, DayOfWeek.Saturday, DayOfWeek.Monday] }.When);
        Assert.Equal("Tue, Wed, Thu, Fri, Sat · 09:00",
            new Schedule { Days = [DayOfWeek.Tuesday, DayOfWeek.Wednesday, DayOfWeek.Thursday, DayOfWeek.Friday, DayOfWeek.Saturday] }.When);
    }

    [Fact]
    public void ModeTextIsHeadlessOnlyForHeadless()
    {
        Assert.Equal(new[] { "headless", "thread", "thread" },
            new[] { "headless", "thread", "other" }.Select(m => new Schedule { Mode = m }.ModeText));
        var s = new Schedule();
        Assert.Equal("Stratum schedule " + s.Id, s.TaskName);
        Assert.Matches("^[0-9a-f]{12}$", s.Id);
    }
}
