/*
 * Works out which sessions are currently working, updates the session tree and watch timer to
 * match, and reports account sign-in status. RefreshWorkingAsync joins background sessions flagged
 * working with transcript checks on recently written session files, done off the UI thread. It
 * touches the tree only when that set changes. A flag stops refreshes from overlapping.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using Lorledor.UI;

namespace Lorledor.Work;

public sealed partial class WorkForm : StratumRibbonForm, IWorkHost
{
    private async Task RefreshWorkingAsync()
    {
        // Returns at once while an earlier refresh is still awaiting, so two runs never race on
        // workingIds.
        if (refreshingWorking || sessions.Count == 0)
            return;
        refreshingWorking = true;
        try
        {
            var all = sessions;
            // Sessions owned here or with a live background get a longer freshness window below.
            var held = new HashSet<string>(ownedSessions, StringComparer.OrdinalIgnoreCase);
            foreach (var (id, background) in backgroundById)
            {
                if (background.Alive)
                    held.Add(id);
            }
            var backgroundWorking = backgroundById
                .Where(kv => kv.Value.Working)
                .Select(kv => kv.Key)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            // File stats and transcript reads run on a pool thread, using the sets captured above
            // rather than live fields.
            var working = await Task.Run(() =>
            {
                var now = DateTime.Now;
                var result = new HashSet<string>(backgroundWorking, StringComparer.OrdinalIgnoreCase);
                foreach (var session in all)
                {
                    DateTime written;
                    try
                    {
                        written = File.GetLastWriteTime(session.Path);
                    }
                    catch (Exception)
                    {
                        // A file that cannot be stat'ed is treated as not working.
                        continue;
                    }
                    // For example, a file last written 5 minutes ago is checked only if held
                    // (15-minute window), otherwise skipped (2 minutes).
                    if (now - written > TimeSpan.FromMinutes(held.Contains(session.Id) ? 15 : 2))
                        continue;
                    if (Transcripts.Working(session.Path).GetValueOrDefault())
                        result.Add(session.Id);
                }
                return result;
            });

            // An unchanged set skips the tree redraw and the timer update.
            if (working.SetEquals(workingIds))
                return;
            workingIds = working;
            if (activeFilters.Contains(Strings.Get(2304)))
                RefreshTree(null, false);
            else
                tree.Invalidate();

            if (workingIds.Count > 0 || sessionPages.Values.Any(p => p.Running))
                watchTimer.Start();
            else
                watchTimer.Stop();
        }
        catch (Exception)
        {
        }
        finally
        {
            // Cleared in finally so a failed run never blocks later refreshes.
            refreshingWorking = false;
        }
    }

    private async Task RefreshAccountAsync()
    {
        // Without an executable path the status bar is left as it is.
        if (claude.ExePath == null)
            return;
        try
        {
            var status = await claude.AuthStatusAsync();
            if (status is JsonElement element && Transcripts.Str(element, Strings.Get(2544)) == Strings.Get(33))
            {
                SetStatus($"{Strings.Get(2545)}{Transcripts.Str(element, Strings.Get(2546))}{Strings.Get(233)}{Transcripts.Str(element, Strings.Get(2547))}{Strings.Get(154)}");
                return;
            }
            SetStatus(Strings.Get(2548));
        }
        catch (Exception ex)
        {
            // The exception text is appended so the cause is visible.
            SetStatus(Strings.Get(2549) + ex.Message);
        }
    }
}
