using System.Diagnostics;
using Lorledor.Work;

namespace StratumCode.Tests;

/// <summary>Schedules: their wording (Schedule.cs); stored, registered with the Task Scheduler stand-in, run now and deleted.</summary>
public class ScheduleTests
{
    /// <summary>
    /// Each test gets its own instance and so a fresh task store, so tasks registered in one test
    /// do not show in another.
    /// </summary>
    public ScheduleTests()
    {
        Stubs.OnPath("schtasks");
        Environment.SetEnvironmentVariable("SCHTASKS_STORE", Path.Combine(TestEnv.NewDir("tasks"), "tasks.json"));
    }

    [Fact]
    public void WhenNamesDailyWeekdaysOrTheDaysMondayFirst()
    {
        // The default is weekdays at 09:00, all seven days read as daily, and other sets are
        // listed Monday first with duplicates dropped and Sunday last.
        Assert.Equal("weekdays · 09:00", new Schedule().When);
        Assert.Equal("daily · 06:30", new Schedule { Days = Enum.GetValues(typeof(DayOfWeek)).Cast<DayOfWeek>().ToList(), Time = "06:30" }.When);
        Assert.Equal("Mon, Wed, Sat, Sun · 09:00",
            new Schedule { Days = [DayOfWeek.Sunday, DayOfWeek.Wednesday, DayOfWeek.Monday, DayOfWeek.Saturday, DayOfWeek.Monday] }.When);
        // Five days that are not Monday to Friday are named one by one rather than as weekdays.
        Assert.Equal("Tue, Wed, Thu, Fri, Sat · 09:00",
            new Schedule { Days = [DayOfWeek.Tuesday, DayOfWeek.Wednesday, DayOfWeek.Thursday, DayOfWeek.Friday, DayOfWeek.Saturday] }.When);
    }

    [Fact]
    public void ModeTextIsHeadlessOnlyForHeadless()
    {
        // Any mode other than headless reads as thread.
        Assert.Equal(new[] { "headless", "thread", "thread" },
            new[] { "headless", "thread", "other" }.Select(m => new Schedule { Mode = m }.ModeText));
        var s = new Schedule();
        Assert.Equal("Stratum schedule " + s.Id, s.TaskName);
        // A new Schedule gets a 12-character lowercase hex id, which also names its task.
        Assert.Matches("^[0-9a-f]{12}$", s.Id);
    }

    [Fact]
    public async Task ScheduleIsRegisteredRunNowAndDeleted()
    {
        var folder = TestEnv.NewDir("thread");
        var schedule = new Schedule { Name = "nightly", Prompt = "say hello", Folder = folder, Days = [DayOfWeek.Monday, DayOfWeek.Friday], Time = "09:00" };
        ScheduleStore.Save([.. ScheduleStore.Load(), schedule]);
        // The task's command line is "<exe> --task-go <id>"; this exe writes down what it was started with.
        var exe = Path.Combine(folder, "task.sh");
        // Using the dirname of $0 puts ran.txt in the test folder whatever the working directory.
        File.WriteAllText(exe, "#!/bin/sh\necho \"$@\" > \"$(dirname \"$0\")/ran.txt\"\n");
        Process.Start("chmod", $"+x \"{exe}\"")!.WaitForExit();

        Assert.Equal((true, ""), WindowsTask.Register(schedule, exe));
        // The next run must be in the future, on a Monday or Friday, at hour 9.
        var next = DateTime.Parse(WindowsTask.NextRun(schedule)!);
        Assert.True(next > DateTime.Now && next.DayOfWeek is DayOfWeek.Monday or DayOfWeek.Friday && next.Hour == 9, next.ToString());
        Assert.True(WindowsTask.RunNow(schedule).Ok);
        var ran = Path.Combine(folder, "ran.txt");
        // The run is awaited by polling for the file up to 100 times every 50 ms, about five
        // seconds in all.
        for (int i = 0; i < 100 && !File.Exists(ran); i++) await Task.Delay(50);
        Assert.Equal("--task-go " + schedule.Id, File.ReadAllText(ran).Trim());

        // A disabled task stays registered but refuses to run now, and once unregistered it has no
        // next run, while the stored schedule keeps its days.
        schedule.Enabled = false;
        WindowsTask.Register(schedule, exe);
        Assert.False(WindowsTask.RunNow(schedule).Ok);
        WindowsTask.Unregister(schedule);
        Assert.Null(WindowsTask.NextRun(schedule));
        Assert.Contains(ScheduleStore.Load(), s => s.Id == schedule.Id && s.Days.SequenceEqual([DayOfWeek.Monday, DayOfWeek.Friday]));
    }

    [Fact]
    public async Task TaskGoIsRefusedWithoutALicence()
    {
        var schedule = new Schedule { Name = "gated", Prompt = "say hello", Folder = TestEnv.NewDir("gated") };
        ScheduleStore.Save([.. ScheduleStore.Load(), schedule]);

        // Exit code 3 means refused and is recorded as a run with outcome refused, and an id with
        // no stored schedule gives 2.
        Assert.Equal(3, await ScheduledRun.RunAsync(schedule.Id));
        var run = Assert.Single(ScheduleStore.Runs(schedule.Id));
        Assert.False(run.Ok);
        Assert.Equal("refused", run.Outcome);
        Assert.Equal(2, await ScheduledRun.RunAsync("no-such-schedule"));
    }

    [Fact]
    public async Task RunOutsideTheAllowedModesIsRefused()
    {
        var schedule = new Schedule { Name = "odd", Prompt = "say hello", Folder = TestEnv.NewDir("odd"), Mode = "plan" };
        ScheduleStore.Save([.. ScheduleStore.Load(), schedule]);

        // Mode plan is outside the allowed modes, so the run is refused with 3 and its note names
        // the mode.
        Assert.Equal(3, await ScheduledRun.RunNowAsync(schedule));
        Assert.Contains("plan", ScheduleStore.Runs(schedule.Id).Single().Note);
    }
}

/// <summary>A scheduled run behind the licence gate: the real CLI against the stand-in model API, the run recorded and its session filed.</summary>
[Collection("cli")]
public class ScheduledRunTests(CliFixture cli)
{
    [Fact]
    public async Task RunIsRecordedAndItsSessionFiled()
    {
        // The thread is filed under area Ops and product Site and saved, so PathOf can name it by
        // its place in the index.
        var thread = new WorkThread { Name = "nightly", Folder = cli.Folder };
        var index = WorkIndex.Load();
        index.Areas.Add(new WorkArea { Name = "Ops", Products = { new WorkProduct { Name = "Site", Threads = { thread } } } });
        index.Save();
        var schedule = new Schedule { Name = "nightly", Prompt = "Say good morning.", Folder = cli.Folder, ThreadPath = ScheduledRun.PathOf(index, thread) };
        Assert.Equal("Ops / Site / nightly", schedule.ThreadPath);

        // Exit 0 is success, and the recorded run carries the answer, its times and the session
        // id, which the reloaded index maps back to the thread.
        Assert.Equal(0, await ScheduledRun.RunNowAsync(schedule));
        var run = ScheduleStore.Runs(schedule.Id).Single();
        Assert.True(run.Ok, run.Outcome + " " + run.Note);
        Assert.NotEmpty(run.Answer);
        Assert.True(run.Ended >= run.Started);
        Assert.Equal("nightly", WorkIndex.Load().ThreadOf(run.SessionId)?.Name);
    }
}
