/*
 * Exercises Remote's helpers and its send path. Covered are reading the CLI version and wording
 * the gate at 2.1.302, building the remote-control server arguments, and taking a session id out
 * of a pasted link. It also checks how Remote decides from folder, entry kind and time whether a
 * transcript came from a given server. SendAsync runs against small shell scripts that print fixed
 * output and exit with a fixed code.
 */
using System.Diagnostics;
using System.IO;
using Lorledor.Work;

namespace StratumCode.Tests;

/// <summary>Remote control and cloud sessions (Remote.cs): the version gate, cloud ids, and which transcripts a server made.</summary>
public class RemoteTests
{
    [Fact]
    public void VersionGateNeedsTheProjectsRelease()
    {
        // 2.1.302 is read from a string with a leading v and trailing words, and text with no
        // version gives null.
        Assert.Equal(new Version(2, 1, 302), Remote.ParseVersion("v2.1.302 (Claude Code)"));
        Assert.Null(Remote.ParseVersion("no version"));
        Assert.Equal("Works with remote control.", Remote.ProjectsLine(new Version(2, 2, 0)));
        Assert.StartsWith("Projects: 2.1.301. Remote control needs v2.1.302.", Remote.ProjectsLine(new Version(2, 1, 301)));
        Assert.StartsWith("Unknown whether", Remote.ProjectsLine(null));
    }

    [Fact]
    public void ServerArgumentsNameTheModeAsTheServerTakesIt()
    {
        // Mode auto goes to the server as default, and a third argument of off adds --no-chrome,
        // while an empty one adds nothing.
        Assert.Equal(new[] { "remote-control", "--name", "n", "--permission-mode", "default", "--no-chrome" }, Remote.ServerArguments("n", "auto", "off"));
        Assert.Equal(new[] { "remote-control", "--name", "n", "--permission-mode", "plan" }, Remote.ServerArguments("n", "plan", ""));
    }

    [Fact]
    public void CloudIdComesFromAPastedLink()
    {
        // Whitespace around the link is trimmed, and a bare id that is not in a link gives null.
        Assert.Equal("session_01abc", Remote.CloudId("  https://claude.ai/code/session_01abc \n"));
        Assert.Null(Remote.CloudId("session_01abc"));
        Assert.Equal("https://claude.ai/code/x1", new CloudLink { Id = "x1" }.Url);
    }

    // A client that prints what it is given and exits with the given code, in place of the claude.ai round trip.
    static string Client(string said, string err, int code)
    {
        var exe = Path.Combine(TestEnv.NewDir("client"), "claude");
        // The script writes said to stdout and err to stderr, then exits with code.
        File.WriteAllText(exe, $"#!/bin/sh\nprintf '%s' '{said}'\nprintf '%s' '{err}' >&2\nexit {code}\n");
        // The script needs its execute bit before it can be started, so the test waits for chmod.
        Process.Start("chmod", "+x " + exe)!.WaitForExit();
        return exe;
    }

    [Fact]
    public async Task SendReportsWhetherTheCloudSessionTookTheMessage()
    {
        var folder = TestEnv.NewDir("send");
        Assert.Equal((true, "Sent."), await Remote.SendAsync(Client("""{"type":"result","is_error":false,"result":"Sent."}""", "", 0), folder, "id", "hi"));
        Assert.Equal((false, "Error: claude.ai didn't accept the message."),
            await Remote.SendAsync(Client("""{"type":"result","is_error":true,"result":"x"}""", "", 0), folder, "id", "hi"));
        // A non-zero exit reports the stderr text with its "Error: " prefix removed.
        Assert.Equal((false, "not logged in"), await Remote.SendAsync(Client("", "Error: not logged in", 1), folder, "id", "hi"));
        // A client path that does not exist still gives an answer, with ok false.
        Assert.False((await Remote.SendAsync(Path.Combine(folder, "missing"), folder, "id", "hi")).ok);
    }

    [Fact]
    public void MadeByMatchesFolderAndTimeWindow()
    {
        var folder = TestEnv.NewDir("remote");
        var since = DateTime.Now.AddMinutes(-10);
        var s = Remote.Pretend(Process.GetCurrentProcess(), folder + "/", since, "t");
        SessionInfo T(string cwd, int seconds, string entry = "cli") => new("i", "p", cwd, "", "", "", since.AddSeconds(seconds), since, 0, entry);

        // A transcript 3 s before the start still counts but one 6 s before does not, and a
        // local-agent entry, another folder or an empty cwd never match.
        Assert.True(Remote.MadeBy(s, T(folder, -3)));
        Assert.False(Remote.MadeBy(s, T(folder, -6)));
        Assert.False(Remote.MadeBy(s, T(folder, 10, "local-agent")));
        Assert.False(Remote.MadeBy(s, T(folder + "-old", 10)));
        Assert.False(Remote.MadeBy(s, T("", 10)));
        // Ended closes the window now, ten minutes after since, so since plus 60 s still matches
        // and since plus an hour does not.
        Remote.Ended(s);
        Assert.False(Remote.MadeBy(s, T(folder, 3600)));
        Assert.True(Remote.MadeBy(s, T(folder, 60)));
    }
}
