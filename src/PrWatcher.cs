/*
 * Records hold a pull request snapshot with its CI checks and review threads, plus a separate CI
 * event. PrState counts checks by exact state string on each access and builds a one-line summary
 * from those counts.
 */
namespace Lorledor.Work;

/// <summary>One check on a PR, with its state and link.</summary>
public sealed record PrCheck(string Name, string State, string Link, long RunId)
{
    public bool Failing => this.State == "failure";
    public bool Running => this.State == "running";
}

/// <summary>A review thread on a PR.</summary>
public sealed record PrThread(string Id, string Path, int Line, string Author, DateTime At, string Body);

/// <summary>A PR snapshot: its checks and review threads.</summary>
public sealed record PrState(
    int Number,
    string Title,
    string Url,
    string Branch,
    string Base,
    string Head,
    string Mergeable,
    IReadOnlyList<PrCheck> Checks,
    IReadOnlyList<PrThread> Threads)
{
    public bool Conflicting => this.Mergeable == "CONFLICTING";
    public int Failing => this.Checks.Count(c => c.Failing);
    public int Running => this.Checks.Count(c => c.Running);
    /// <summary>
    /// States other than failure, running and success fall in none of the three counts.
    /// </summary>
    public int Passed => this.Checks.Count(c => c.State == "success");

    public string Summary
    {
        get
        {
            // If every check has some other state, all parts drop out and the join yields an empty
            // string, not null, so "no checks" is not shown.
            var checks = this.Checks.Count == 0
                ? null
                : string.Join(", ", new[]
                {
                    this.Passed > 0 ? $"{this.Passed} pass" : null,
                    this.Failing > 0 ? $"{this.Failing} fail" : null,
                    this.Running > 0 ? $"{this.Running} running" : null,
                }.Where(x => x != null));

            // Example: 2 passing checks, conflicting with base main and one thread gives "PR #12
            // Fix — 2 pass, CONFLICTS_WITH_main, 1 open thread".
            return $"PR #{this.Number} {this.Title}" +
                   $" — {checks ?? "no checks"}" +
                   (this.Conflicting ? $", CONFLICTS_WITH_{this.Base}" : "") +
                   (this.Threads.Count > 0 ? $", {this.Threads.Count} open thread{(this.Threads.Count == 1 ? "" : "s")}" : "");
        }
    }
}

/// <summary>A CI event: its kind, key and text.</summary>
public sealed record CiEvent(string Kind, string Key, string Text);
