using Lorledor.UI;

namespace Lorledor.Work;

public sealed partial class WorkForm
{
    private async Task PollCiAsync()
    {
        // Returns while an earlier pass is still awaiting, so overlapping calls never run two
        // passes at once; the finally always clears the flag, even on an exception.
        if (cdx)
            return;
        cdx = true;
        try
        {
            // Loops over a copy because the awaits below let other code change cbs mid-loop.
            foreach (var e in cbs.Values.ToList())
            {
                if (!Directory.Exists(e.Folder))
                {
                    e.Why = "folder missing";
                    continue;
                }
                var (state, why) = await CiSource(e.Folder);
                e.Why = why;
                e.LastLook = DateTime.Now;
                if (state != null)
                {
                    var changes = CiWatch.Compare(e.Last, state).Where(ev =>
                        e.Subscribed.Contains("*") || e.Subscribed.Contains(ev.Kind)).ToList();
                    e.Last = state;
                    foreach (var change in changes)
                    {
                        e.Seen.Add(ǃǁǃ(change.Key));
                        ǀǂǃ(e, change);
                        if (e.AutoFix && change.Kind != "deployments")
                            await ǁǂǃ(e, state, change);
                    }
                    if (changes.Count > 0)
                        ǂǁǃ();
                }
                if (e.Pending != null)
                    await SendPendingAsync(e);
                cbp.Show(e.Folder, state, why);
            }
        }
        finally
        {
            cdx = false;
        }
    }
}
