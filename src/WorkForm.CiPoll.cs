/*
 * Polls each CI watch's folder, compares the new state with the last one, and reports, auto-fixes
 * and saves the subscribed changes. A flag keeps runs from overlapping, and each entry ends by
 * refreshing the CI panel.
 */
using Lorledor.UI;

namespace Lorledor.Work;

public sealed partial class WorkForm
{
    private async Task PollCiAsync()
    {
        // A call made while an earlier run is still awaiting returns at once.
        if (pollingCi)
            return;
        pollingCi = true;
        try
        {
            // Loops over a copy because the awaits below let other code change ciWatches mid-loop.
            foreach (var e in ciWatches.Values.ToList())
            {
                if (!Directory.Exists(e.Folder))
                {
                    e.Why = "folder missing";
                    continue;
                }
                var (state, why) = await CiSource(e.Folder);
                e.Why = why;
                e.LastLook = DateTime.Now;
                // A null state leaves Last unchanged; only the reason is shown.
                if (state != null)
                {
                    var changes = CiWatch.Compare(e.Last, state).Where(ev =>
                        e.Subscribed.Contains("*") || e.Subscribed.Contains(ev.Kind)).ToList();
                    e.Last = state;
                    foreach (var change in changes)
                    {
                        e.Seen.Add(CiSafe(change.Key));
                        ReportCiEvent(e, change);
                        if (e.AutoFix && change.Kind != "deployments")
                            await AutoFixAsync(e, state, change);
                    }
                    // Saves only when a subscribed change was found.
                    if (changes.Count > 0)
                        SaveCiWatch();
                }
                if (e.Pending != null)
                    await SendPendingAsync(e);
                ciPanel.Show(e.Folder, state, why);
            }
        }
        finally
        {
            // Cleared in finally so a thrown exception cannot block later polls.
            pollingCi = false;
        }
    }
}
