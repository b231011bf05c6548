/*
 * Checks the pull request summary line built from check states, mergeability and open threads,
 * that a read ending after the panel left its folder changes nothing, and that a watch entry
 * survives a round trip through its saved line.
 */
using System.Reflection;
using Lorledor.Work;

namespace StratumCode.Tests;

/// <summary>Watched pull requests: the PR summary line (PrWatcher.cs) and the saved watch list entries (CiWatchEntry.cs).</summary>
[Collection("cli")]
public class CiTests
{
    /// <summary>
    /// Builds PR 12 with one thread per index, so the last argument sets only the thread count.
    /// </summary>
    static PrState Pr(string mergeable, PrCheck[] checks, int threads) => new(12, "Fix login", "u", "fix", "main", "abc", mergeable, checks,
        Enumerable.Range(0, threads).Select(i => new PrThread("t" + i, "a.cs", i, "me", DateTime.Now, "?")).ToList());

    [Fact]
    public void SummaryCountsChecksConflictsAndThreads()
    {
        var checks = new[] { new PrCheck("a", "success", "", 1), new PrCheck("b", "success", "", 2), new PrCheck("c", "failure", "", 3), new PrCheck("d", "running", "", 4), new PrCheck("e", "Failure", "", 5) };
        // Trace: a and b pass, c fails, d is running, and e, whose state is Failure with a
        // capital, falls in none of the counts. CONFLICTING adds the base branch name, and one
        // thread is written in the singular.
        Assert.Equal("PR #12 Fix login — 2 pass, 1 fail, 1 running, CONFLICTS_WITH_main, 1 open thread", Pr("CONFLICTING", checks, 1).Summary);
        Assert.Equal("PR #12 Fix login — no checks, 2 open threads", Pr("MERGEABLE", [], 2).Summary);
        // A queued check falls in no count, so with no threads and no conflict the text after the
        // dash is empty; no checks appears only for an empty list.
        Assert.Equal("PR #12 Fix login — ", Pr("UNKNOWN", [new PrCheck("x", "queued", "", 0)], 0).Summary);
    }

    [Fact]
    public async Task AReadForAFolderLeftForNoPageWritesNothingBack()
    {
        var answer = new TaskCompletionSource<(PrState?, string)>();
        using var panel = new CiPanel { Read = _ => answer.Task };
        // Reflection fills the private folder field, so RefreshAsync has a folder to read without
        // a call to Follow.
        typeof(CiPanel).GetField("folder", BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(panel, TestEnv.NewDir("ci"));
        var read = panel.RefreshAsync();

        // Following null while the read is pending makes its late answer stale, so Pr stays null
        // and the title says no project is open.
        panel.Follow(null);
        answer.SetResult((Pr("MERGEABLE", [], 1), ""));
        await read;

        Assert.Null(panel.Pr);
        Assert.Equal("Pull request: no project open.", panel.TitleText);
    }

    [Fact]
    public void WatchEntryRoundTripsThroughItsLine()
    {
        // Seventy seen entries go in and only the last sixty come back.
        var e = new CiWatchEntry { Folder = "/src/app", SessionId = "s1", AutoFix = true, Seen = Enumerable.Range(0, 70).Select(i => "https://c/" + i).ToList() };
        var back = CiWatchEntry.FromLine(e.ToLine())!;
        Assert.Equal(("/src/app", "s1", true), (back.Folder, back.SessionId, back.AutoFix));
        Assert.Equal(e.Seen.Skip(10), back.Seen);
        // An empty third field reads as AutoFix off with nothing seen, while a missing folder or
        // too few fields gives null.
        Assert.Empty(CiWatchEntry.FromLine("/w|s|")!.Seen);
        Assert.False(CiWatchEntry.FromLine("/w|s|")!.AutoFix);
        Assert.Null(CiWatchEntry.FromLine("|s|1"));
        Assert.Null(CiWatchEntry.FromLine("/w|s"));
    }
}
