/*
 * Builds a fix prompt for a CI event on a watched pull request and passes it to CiInsertAsync,
 * counting sends on the entry per local day and reporting an event instead once the cap is
 * reached.
 */
using Lorledor.UI;

namespace Lorledor.Work;

public sealed partial class WorkForm : StratumRibbonForm, IWorkHost
{
    // Sends at most five automatic fix prompts per watched entry and day.
    private async Task AutoFixAsync(CiWatchEntry e, PrState pr, CiEvent ev)
    {
        // A stored day other than today resets the counter, so the cap starts fresh each calendar
        // day.
        if (e.SentDay.Date != DateTime.Today)
        {
            e.SentDay = DateTime.Today;
            e.SentToday = 0;
        }
        if (e.SentToday >= 5)
        {
            ReportCiEvent(e, new CiEvent(Module.ʘ(1804), Module.ʘ(74),
                $"{Module.ʘ(2417)}{5}{Module.ʘ(2418)}{pr.Number}{Module.ʘ(2419)}"));
            return;
        }

        string? prompt = null;
        var kind = ev.Kind;
        if (kind == Module.ʘ(704))
        {
            var check = pr.Checks.FirstOrDefault(c => c.Name == ev.Key);
            if (check != null)
            {
                // The check's run log is fetched first so FixFailing can include it in the prompt.
                var ciLog = await CiLog(e.Folder, check.RunId);
                prompt = CiWatch.FixFailing(pr, check, ciLog);
            }
        }
        else if (kind == Module.ʘ(620))
        {
            prompt = CiWatch.FixConflict(pr);
        }
        else if (kind == Module.ʘ(712))
        {
            var thread = pr.Threads.FirstOrDefault(t => t.Id == ev.Key);
            if (thread != null) prompt = CiWatch.FixComment(pr, thread);
        }
        // Prompt stays null for an unmatched kind or a missing check or thread, and nothing is
        // sent.
        if (prompt == null) return;

        var result = await CiInsertAsync(e.Folder, null, e, prompt, true);
        // Only a result with this prefix counts toward the cap; other results leave the day's
        // allowance unchanged.
        if (result.StartsWith(Module.ʘ(2420))) e.SentToday++;
    }
}
