/*
 * Checks the background-session support: the JSON list the CLI prints, each session's state text
 * and whether it may take another message, how sends are refused or held back, and turning a
 * terminal log into plain text. The send test runs a small shell script in place of the CLI and
 * pumps WinForms messages so the panel's awaits can finish.
 */
using System.Diagnostics;
using System.IO;
using Lorledor.Work;

namespace StratumCode.Tests;

/// <summary>Claude's background sessions (Background.cs): the list the CLI prints, their states, and their logs made plain.</summary>
[Collection("cli")]
public class BackgroundTests
{
    [Fact]
    public void ParseKeepsSessionEntriesWithTheirFields()
    {
        // Only background entries are kept and unknown fields are ignored. A pid that isn't a
        // number becomes 0, a missing startedAt leaves the default DateTime, and empty text or an
        // object in place of an array gives an empty list.
        var list = Background.Parse("""
            [{"kind":"background","id":"3fa2c1","sessionId":"5d1e-uuid","cwd":"/src/app","name":"fix login","state":"working",
              "status":"running","waitingFor":"","pid":4242,"startedAt":1767261600000,"extra":{"x":1}},
             {"kind":"interactive","id":"zz"},
             {"kind":"background","id":"9b","state":"blocked","pid":"n/a"}]
            """);

        Assert.Equal(new[] { "3fa2c1", "9b" }, list.Select(s => s.Id));
        var s = list[0];
        Assert.Equal(("5d1e-uuid", "/src/app", "fix login", 4242), (s.SessionId, s.Cwd, s.Name, s.Pid));
        Assert.Equal(DateTimeOffset.FromUnixTimeMilliseconds(1767261600000).LocalDateTime, s.Started);
        Assert.Equal((0, default(DateTime)), (list[1].Pid, list[1].Started));
        Assert.Empty(Background.Parse("""{"sessions":[]}"""));
        Assert.Empty(Background.Parse(""));
    }

    [Fact]
    public void StatesSayWhetherASessionCanTakeAnotherMessage()
    {
        BgSession S(string state, string status = "", int pid = 7, string waiting = "") =>
            new("id", "sid", "/w", "n", state, status, waiting, pid, default);

        var working = S("working");
        var blocked = S("idle", "idle-waiting", waiting: "permission");
        var idle = S("idle");
        var stopped = S("working", pid: 0);

        // A live working session shows its raw state, and a waiting one shows Blocked with the
        // reason. Idle is capitalised, pid 0 shows Stopped whatever the state, and only idle or
        // stopped sessions can continue.
        Assert.Equal(new[] { "working", "Blocked - permission", "Idle", "Stopped" },
            new[] { working, blocked, idle, stopped }.Select(x => x.StateText));
        Assert.Equal(new[] { false, false, true, true }, new[] { working, blocked, idle, stopped }.Select(x => x.CanContinue));
        Assert.Equal("■", stopped.Mark);
    }

    [Fact]
    public async Task ContinueRefusesABusySessionWithoutRunningTheCli()
    {
        var busy = new BgSession("id", "sid", "/w", "n", "working", "", "", 7, default);
        // The CLI path doesn't exist, so the expected answer shows that the busy check comes
        // before any process starts.
        Assert.Equal((false, "It is still working"), await Background.ContinueAsync("/nonexistent/claude", busy, "more"));
    }

    [Fact]
    public void ASecondSendWhileTheFirstRunsSendsNothing()
    {
        // A CLI that notes each call and answers a second later, as a resume does.
        var dir = TestEnv.NewDir("bg-send");
        var exe = Path.Combine(dir, "claude");
        // The script appends its arguments to ran.txt, so the file's line count is the number of
        // times the CLI ran.
        File.WriteAllText(exe, "#!/bin/sh\necho \"$@\" >> \"$(dirname \"$0\")/ran.txt\"\nsleep 1\necho 'backgrounded · 3fa2c1 in /w'\n");
        Process.Start("chmod", $"+x \"{exe}\"")!.WaitForExit();
        using var panel = new BackgroundPanel(() => exe);
        panel.Show([new BgSession("id", "sid", dir, "n", "idle", "", "", 0, default)]);
        panel.SelectRow(0);

        var outer = SynchronizationContext.Current;
        // With a WinForms context, the panel's continuations post back to this thread, where the
        // DoEvents loop runs them. The loop gives up after twenty seconds, and the old context is
        // restored even if the wait throws.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        try
        {
            var sends = Task.WhenAll(panel.PressSend("more"), panel.PressSend("more"));
            for (var until = DateTime.UtcNow.AddSeconds(20); !sends.IsCompleted && DateTime.UtcNow < until; Thread.Sleep(20))
                Application.DoEvents();
        }
        finally
        {
            SynchronizationContext.SetSynchronizationContext(outer);
        }

        // Both presses start before either finishes, yet only one line is written, so the second
        // press ran nothing.
        Assert.Single(File.ReadAllLines(Path.Combine(dir, "ran.txt")));
    }

    [Fact]
    public void PlainStripsTerminalCodesAndCollapsesBlankLines()
    {
        var screen = "\n\n\x1b[1mAll done\x1b[0m   \n\n\n────────────\nnext\x1bline";
        // Trace: escape sequences vanish, trailing spaces go, the leading blank lines are dropped,
        // the three blank lines become one, the twelve box-drawing dashes come out as four em
        // dashes, and the lone ESC becomes a line break.
        Assert.Equal("All done\n\n————\nnext\nline", Background.Plain(screen).Replace("\r", ""));
        // IdIn takes the id after the backgrounded marker and gives null when the output has none.
        Assert.Equal("3fa2c1", Background.IdIn("Started\nbackgrounded · 3fa2c1 in /w"));
        Assert.Null(Background.IdIn("error: not trusted"));
    }
}
