/*
 * Checks CiWatch against a gh command put on the path by Stubs, with GH_STUB_STATE naming the JSON
 * file each test writes. It covers reading a pull request, turning two reads into events, parsing
 * gh's text, fetching a failed log and asking for a re-run. The constructor makes a one-commit git
 * repository and keeps its HEAD, so a run in the state file can match it or miss it.
 */
using System.Diagnostics;
using System.Text.Json;
using Lorledor.Work;

namespace StratumCode.Tests;

/// <summary>CI watch: a pull request read through the gh stand-in, compared into events, its failed log and a re-run.</summary>
public class CiWatchTests
{
    readonly string repo = TestEnv.NewDir("pr");
    readonly string state;
    string head = "";

    public CiWatchTests()
    {
        Stubs.OnPath("gh");
        // The state file sits beside the repository folder rather than inside it, so it isn't a
        // file of the repository.
        state = Path.Combine(repo, "..", Path.GetFileName(repo) + "-gh.json");
        Environment.SetEnvironmentVariable("GH_STUB_STATE", state);
        // head is overwritten on each pass, so only the last command's output is kept: rev-parse
        // prints the new commit's hash.
        foreach (var args in new[] { "init -q -b feature", "-c user.name=t -c user.email=t@t commit -q --allow-empty -m one", "rev-parse HEAD" })
        {
            using var git = Process.Start(new ProcessStartInfo("git", args) { WorkingDirectory = repo, UseShellExecute = false, RedirectStandardOutput = true })!;
            head = git.StandardOutput.ReadToEnd().Trim();
            git.WaitForExit();
        }
    }

    /// <summary>
    /// Run 123 is on head and takes the build conclusion passed in. Run 124 names another commit
    /// and is left out, as Checks.Single shows.
    /// </summary>
    void Write(string build, string mergeable, int comments) => File.WriteAllText(state, JsonSerializer.Serialize(new
    {
        pulls = new[] { new { number = 7, title = "Add it", url = "https://github.com/o/r/pull/7", headRefName = "feature", baseRefName = "main", mergeable,
            comments = Enumerable.Range(1, comments).Select(i => new { id = i, path = "a.c", line = 3, user = new { login = "doc" },
                created_at = "2026-12-13T10:00:00Z", body = "Why " + i + "?", html_url = "https://github.com/o/r/pull/7#discussion_r" + i }) } },
        runs = new[]
        {
            new { databaseId = 123L, name = "build", headSha = head, status = "completed", conclusion = build, url = "https://github.com/o/r/actions/runs/123", log = "compiling\nerror: pool is locked" },
            new { databaseId = 124L, name = "tests", headSha = "0000000", status = "completed", conclusion = "failure", url = "", log = "" },
        },
    }));

    [Fact]
    public async Task PullRequestIsReadAndEachChangeToldOnce()
    {
        Write("failure", "MERGEABLE", 1);
        var (before, why) = await CiWatch.ReadAsync(repo);
        Assert.Equal("", why);
        Assert.Equal((7, "feature", "main", head, 1, 123L), (before!.Number, before.Branch, before.Base, before.Head, before.Failing, before.Checks.Single().RunId));
        Assert.Equal(("doc", "a.c", 3), (before.Threads.Single().Author, before.Threads.Single().Path, before.Threads.Single().Line));
        // Compared with nothing, every failing check and every thread is new, keyed by check name
        // or thread URL; a read compared with itself gives no events.
        Assert.Equal(["build", "https://github.com/o/r/pull/7#discussion_r1"], CiWatch.Compare(null, before).Select(e => e.Key));
        Assert.Empty(CiWatch.Compare(before, before));

        Write("success", "CONFLICTING", 2);
        var (after, _) = await CiWatch.ReadAsync(repo);
        var told = CiWatch.Compare(before, after!);
        // Between reads the build turns green, the PR becomes conflicting and a second thread
        // appears, giving three events, and comparing the new read with itself tells nothing
        // again.
        Assert.Equal(["build", "conflict", "https://github.com/o/r/pull/7#discussion_r2"], told.Select(e => e.Key));
        Assert.Contains("now passing", told[0].Text);
        Assert.Empty(CiWatch.Compare(after, after!));
    }

    [Fact]
    public async Task ReadOutsideAPullRequestSaysWhy()
    {
        Write("failure", "MERGEABLE", 0);
        var (pr, why) = await CiWatch.ReadAsync(TestEnv.NewDir("no-repo"));
        Assert.Null(pr);
        Assert.NotEmpty(why);
    }

    [Fact]
    public void GitHubsAnswerIsParsed()
    {
        // The first line holds mergeable, head and number; each later line is one check as JSON
        // with upper-case values, and a blank conclusion with IN_PROGRESS counts as running.
        var pr = CiWatch.Parse("MERGEABLE 3d3be40 7\n"
            + "{\"conclusion\":\"FAILURE\",\"databaseId\":123,\"name\":\"build\",\"status\":\"COMPLETED\"}\n"
            + "{\"conclusion\":\"SUCCESS\",\"databaseId\":124,\"name\":\"tests\",\"status\":\"COMPLETED\"}\n"
            + "{\"conclusion\":\"\",\"databaseId\":125,\"name\":\"sonar\",\"status\":\"IN_PROGRESS\"}");
        Assert.Equal((7, 1, 1, 1, 123L), (pr!.Number, pr.Failing, pr.Passed, pr.Running, pr.Checks.First(c => c.Name == "build").RunId));
        Assert.Null(CiWatch.Parse("no pull request here"));
    }

    [Fact]
    public async Task FailedLogIsFetchedAndARerunAsked()
    {
        Write("failure", "MERGEABLE", 0);
        // The log is cut to its failing part: it ends with the error line and leaves out the
        // earlier compiling line.
        Assert.EndsWith("error: pool is locked", await CiWatch.FailedLogAsync(repo, 123, 1));
        Assert.DoesNotContain("compiling", await CiWatch.FailedLogAsync(repo, 123, 1));
        // Null means the re-run was accepted.
        Assert.Null(await CiWatch.RerunFailedAsync(repo, 123));
        // The run is queued again now, so a second ask is refused with GitHub's reason.
        Assert.Contains("in progress", await CiWatch.RerunFailedAsync(repo, 123));
    }
}
