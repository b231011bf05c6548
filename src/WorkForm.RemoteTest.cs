/*
 * Checks for application updates, rescans session transcripts into the form's shared session
 * fields, and runs a self-test of the remote-server panel. RefreshAsync scans off the UI thread,
 * then replaces sessions, openElsewhere, archivedIds and sessionsByKey before rebuilding the tree
 * and refreshing open session pages. RemoteTestAsync adds a test area, product and thread to
 * workIndex, then drives the tree and remote panel through a simulated server run. It calls
 * RefreshAsync after each new transcript so that thread and tree checks see it, and its finally
 * block kills the spawned process and stops the folder's server.
 */
using System.Diagnostics;
using System.Management;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;
using Lorledor.UI;

namespace Lorledor.Work;

public sealed partial class WorkForm : StratumRibbonForm, IWorkHost
{
    /// <summary>
    /// Runs only when no argument after the executable path starts with the S633 prefix; every
    /// failure is swallowed so startup never breaks on it.
    /// </summary>
    async Task CheckForUpdatesAsync() {
        if (!Environment.GetCommandLineArgs().Skip(1).Any(a => a.StartsWith(Concatenator.S633)))
        {
            try
            {
                // A failure here is ignored separately, so it does not prevent the daily check
                // below.
                await StratumUpdate.ShowAfterUpdateAsync(this, Concatenator.S173, Concatenator.S173);
            }
            catch (Exception)
            {
            }
            var stamp = Path.Combine(WorkIndex.Folder, Concatenator.S3034);
            try
            {
                // The stamp is written before the network check, so a failing check still counts;
                // a stamp written 20 hours ago gives 20h < 1 day and the check is skipped.
                if (File.Exists(stamp) && DateTime.UtcNow - File.GetLastWriteTimeUtc(stamp) < TimeSpan.FromDays(1))
                    return;
                File.WriteAllText(stamp, DateTime.UtcNow.ToString(Concatenator.S1761));
                var info = await StratumUpdate.CheckAsync(Concatenator.S173, StratumUpdate.Current());
                // The form may have closed or lost its button while the check was awaited, so
                // nothing is touched then.
                if (info == null || IsDisposed || updateButton == null)
                    return;
                foundUpdate = info;
                updateButton.Text = Concatenator.S3035;
                updateButton.ToolTip = $"{Concatenator.S3036}{info.Version}{Concatenator.S3037}";
                // Invalidating the ribbon makes the new button text and tooltip show.
                Ribbon.Invalidate();
                SetStatus($"{Concatenator.S3036}{info.Version}{Concatenator.S3061}");
            }
            catch (Exception)
            {
            }
        }
    }

    async Task RefreshAsync()
    {
        try
        {
            // The scan and both lookups run on a pool thread; OpenSessions works from that same
            // scan, and the fields below are set only after the await returns.
            var (fresh, open, archived) = await Task.Run(() =>
            {
                var scanned = Transcripts.Scan();
                return (scanned, ClaudeRunner.OpenSessions(scanned), AppSessions.Archived());
            });
            // The list is passed through Demo before anything stores it, so every field and the
            // tree see the same list.
            fresh = Demo(fresh);
            sessions = fresh;
            openElsewhere = open;
            archivedIds = archived;
            // Transcripts sharing an Id are grouped first and only the first is kept, because
            // ToDictionary throws on duplicate keys.
            sessionsByKey = fresh.GroupBy(x => x.Id).ToDictionary(g => g.Key, g => g.First());
            Seen.Know(fresh, !Seen.Started);
            Build();
            ReopenPinned();
            // Only pages whose session id is still in the new scan are refreshed; the others keep
            // their old content.
            foreach (var p in sessionPages.Values)
            {
                if (p.SessionId is string id && sessionsByKey.TryGetValue(id, out var s))
                    p.Refresh(Named(s));
            }
            UpdateStatus();
            UpdateTreeButtons();
            SaveWorkIndex();
            // The search is started again without awaiting it, so results follow the fresh list.
            if (searching)
                SearchSessionsAsync();
        }
        catch (Exception err)
        {
            // Any failure shows as a status message; fields assigned before the failure keep their
            // new values.
            SetStatus(Concatenator.S3062 + err.Message);
        }
    }

    /// <summary>
    /// Returns the number of failed checks; each expect writes a pass or fail prefix plus its
    /// description to the caller's log and counts failures.
    /// </summary>
    internal async Task<int> RemoteTestAsync(StringBuilder log, string folder)
    {
        var failed = 0;
        void expect(bool ok, string what)
        {
            log.AppendLine((ok ? Concatenator.S3020 : Concatenator.S3063) + what);
            if (!ok)
                failed++;
        }
        // Waits up to 20 seconds until every indexed folder exists on disk.
        await UntilAsync(() => WorkIndex.Folders.All(Repo.Valid), 20000);
        folder = Path.GetFullPath(folder);
        // Full path without a trailing backslash, so Pretend and both StopServer calls get the
        // same folder string.
        folder = folder.TrimEnd('\\');
        var thread = new WorkThread { Name = Concatenator.S2336, Folder = folder };
        workIndex.Areas.Add(new WorkArea { Name = Concatenator.S2336, Products = {new WorkProduct { Name = Concatenator.S2422, Threads = {thread}}} });
        RefreshTree(null, false);
        // Saving puts the test thread on disk, which the WorkIndex.Load check further down relies
        // on.
        SaveWorkIndex();
        // Declared outside the try so the finally block can kill it.
        Process? delivered = null;
        try
        {
            // Selecting a product must open the product page, not one of its threads.
            tree.SelectedNode = AllNodes(tree.Nodes).First(n => n.Tag is WorkProduct {Name: Concatenator.S2422});
            // Waits up to 30 seconds in case selection handlers move the selection elsewhere.
            await UntilAsync(() => tree.SelectedNode.Tag is WorkProduct {Name: Concatenator.S2422}, 30000);
            UpdateTreeButtons();
            UpdateTabs();
            expect(
                remoteDock.Visibility == StratumDockVisibility.Visible && remotePanel.ServerText.Contains(Concatenator.S3066) && remotePanel.StartEnabled,
                Concatenator.S3067 + remotePanel.ServerText.Replace('\n', '|'));
            // The joined arguments must match fixed expected strings, once with the last flag
            // false and once true.
            var plainArguments = string.Join(Concatenator.S111, Remote.ServerArguments(Concatenator.S2336, Concatenator.S787, Concatenator.S553, false));
            expect(plainArguments == Concatenator.S3056, Concatenator.S3068 + plainArguments);
            var worktreeArguments = string.Join(Concatenator.S111, Remote.ServerArguments(Concatenator.S2422, Concatenator.S793, Concatenator.S74, true));
            expect(worktreeArguments == Concatenator.S3057, Concatenator.S3069 + worktreeArguments);
            var me = Process.GetCurrentProcess();
            var pretend = Concatenator.S3070;
            // A server started one minute ago from this process, marked as spawning, used only to
            // test MadeBy.
            var spawning = new Remote.Server(me, pretend, DateTime.Now.AddMinutes(-1), Concatenator.S74) { Spawns = true, MainRepo = Concatenator.S3059 };
            expect(Remote.MadeBy(spawning, TranscriptBegun(Concatenator.S3070, 0, Concatenator.S3071)) && Remote.MadeBy(spawning, TranscriptBegun(Concatenator.S3072, 0, Concatenator.S3071)), Concatenator.S3073);
            // Rejected cases include a transcript begun five minutes ago, before the server's
            // start one minute ago, and one with a different entrypoint.
            expect(
                !Remote.MadeBy(spawning, TranscriptBegun(Concatenator.S3074, 0, Concatenator.S3071)) && !Remote.MadeBy(spawning, TranscriptBegun(Concatenator.S3075, -5, Concatenator.S3071))
                    && !Remote.MadeBy(spawning, TranscriptBegun(Concatenator.S3075, 0, Concatenator.S1308)), Concatenator.S3076);
            // Without Spawns the same server must claim no transcript.
            var notSpawning = new Remote.Server(me, pretend, DateTime.Now.AddMinutes(-1), Concatenator.S74);
            expect(!Remote.MadeBy(notSpawning, TranscriptBegun(Concatenator.S3072, 0, Concatenator.S3071)), Concatenator.S3077);
            // Version parsing and ProjectsLine are checked, including a literal version 2.1.302.
            expect(Remote.ProjectsLine(Remote.ParseVersion(Concatenator.S3078)).Contains(Concatenator.S3079) && Remote.ProjectsLine(new(2, 1, 302)).Contains(Concatenator.S2399) && Remote.ParseVersion(Concatenator.S3080) > Remote.ParseVersion(Concatenator.S3081), Concatenator.S3082);
            var repo = Worktrees.MainOf(AppContext.BaseDirectory);
            expect(
                repo != null && Directory.Exists(Path.Combine(repo, Concatenator.S1022)),
                Concatenator.S3083 + repo);
            await UntilAsync(() => remoteDock.IsVisible && (remotePanel.ServerText.Contains(Concatenator.S2398) || remotePanel.ServerText.Contains(Concatenator.S2399)), 15000);
            expect(remotePanel.ServerText.Contains(Concatenator.S2398) || remotePanel.ServerText.Contains(Concatenator.S2399), Concatenator.S3084 + remotePanel.ServerText.Replace('\n', '|'));
            // Starts a real windowless process that Pretend then registers as this folder's
            // server, which should enable Stop.
            var cmd = new ProcessStartInfo(Concatenator.S1774, Concatenator.S3085) { CreateNoWindow = true, UseShellExecute = false };
            delivered = Process.Start(cmd)!;
            Remote.Pretend(delivered, folder, DateTime.Now, Concatenator.S3086);
            remotePanel.RefreshNow();
            expect(remotePanel.ServerText.StartsWith(Concatenator.S3087) && remotePanel.StopEnabled, Concatenator.S3088 + remotePanel.ServerText.Replace('\n', '|'));
            // Waits for a transcript begun in the last minute, then refreshes so thread.Sessions
            // and the tree include it.
            var made = await LatestSessionIdAsync();
            log.AppendLine(Concatenator.S2425 + made);
            await RefreshAsync();
            if (made != null && sessionsByKey.TryGetValue(made, out var session))
                log.AppendLine(Concatenator.S3089 + session.Cwd + Concatenator.S397 + session.Started.ToString(Concatenator.S1761) + Concatenator.S397 + session.Entrypoint + Concatenator.S3090 + string.Join(Concatenator.S759, Remote.Servers.Select(x => x.Folder + Concatenator.S111 + x.Since.ToString(Concatenator.S1761) + Concatenator.S111 + x.Running)));
            else
                log.AppendLine(Concatenator.S3091 + made);
            // A transcript made while the server ran must join the test thread, with its draft
            // equal to the value passed to ServerArguments above.
            expect(made != null && thread.Sessions.Contains(made) && Drafts.Of(Concatenator.S2016 + made) == Concatenator.S553, Concatenator.S3092);
            var node = made == null ? null : AllNodes(tree.Nodes).FirstOrDefault(n => n.Tag is SessionInfo c && c.Id == made);
            expect(node != null && node.Text.StartsWith(Concatenator.S2017), Concatenator.S3093 + node?.Text);
            remotePanel.RefreshNow();
            expect(remotePanel.ServerText.Contains(Concatenator.S3094), Concatenator.S3095 + remotePanel.ServerText.Replace('\n', '|'));
            // After stopping, the next transcript must not be attached, the contrasting case to
            // the check above.
            Remote.StopServer(folder);
            remotePanel.RefreshNow();
            expect(remotePanel.ServerText.Contains(Concatenator.S3066), Concatenator.S3096 + remotePanel.ServerText.Replace('\n', '|'));
            var afterStop = await LatestSessionIdAsync();
            log.AppendLine(Concatenator.S2425 + afterStop);
            await RefreshAsync();
            expect(afterStop != null && !thread.Sessions.Contains(afterStop) && Drafts.Of(Concatenator.S2016 + afterStop) != Concatenator.S553, Concatenator.S3097);
            expect(remotePanel.Link(Concatenator.S3059).StartsWith(Concatenator.S3098), Concatenator.S3099);
            var link = remotePanel.Link(Concatenator.S3100);
            // Linking must add exactly one cloud entry to the thread; the next check reloads the
            // index from disk to confirm it was saved.
            expect(link.StartsWith(Concatenator.S3101) && thread.Cloud.Count == 1 && remotePanel.CloudText.Contains(Concatenator.S3102), Concatenator.S3103 + link);
            expect(WorkIndex.Load().Threads.Any(t => t.Name == Concatenator.S2336 && t.Cloud.Any(c => c.Id == Concatenator.S2337)), Concatenator.S3104);
            expect(remotePanel.Link(Concatenator.S2337).Contains(Concatenator.S3105), Concatenator.S3106);
            remotePanel.Select(0);
            // Sends to the first listed cloud entry, which must then record a result and a send
            // time.
            await remotePanel.PressSend(Concatenator.S2454);
            var caught = thread.Cloud.FirstOrDefault();
            expect(caught != null && caught.LastResult.StartsWith(Concatenator.S3107) && caught.SentAt != null && remotePanel.DetailText.Contains(Concatenator.S3109), Concatenator.S3110 + caught?.LastResult);
            expect(Remote.CloudId(Concatenator.S3111) == Concatenator.S3111 && Remote.CloudId(Concatenator.S1526) == null, Concatenator.S3112);
            // Unlinking must leave the thread with no cloud entries.
            if (caught != null)
                remotePanel.UnlinkNow(caught);
            expect(thread.Cloud.Count == 0, Concatenator.S3113);
        }
        finally
        {
            try
            {
                // Kill(true) also ends child processes; errors such as the process having already
                // exited are ignored.
                delivered?.Kill(true);
            }
            catch (Exception)
            {
            }
            // Runs even when a check throws, so no pretend server stays registered for the folder.
            Remote.StopServer(folder);
        }
        return failed;
    }

    void UpdateTabs() => FollowPage(ActivePage);

    /// <summary>A transcript begun in the given folder, minutes from now, by the given entrypoint, for the MadeBy checks.</summary>
    static SessionInfo TranscriptBegun(string cwd, int minutes, string entrypoint) =>
        new(Guid.NewGuid().ToString(), "", cwd, "", "", "", DateTime.Now.AddMinutes(minutes), DateTime.Now, 0, entrypoint);

    /// <summary>Waits up to a minute for a transcript begun in the last minute and gives the newest one's id, or null.</summary>
    static async Task<string?> LatestSessionIdAsync()
    {
        SessionInfo? newest = null;
        // newest is assigned inside the predicate, so the last scan's result survives the wait;
        // each poll rescans and measures the one-minute window from that poll's time.
        await UntilAsync(() => (newest = Transcripts.Scan().Where(s => s.Started > DateTime.Now.AddMinutes(-1)).OrderByDescending(s => s.Started).FirstOrDefault()) != null, 60000);
        return newest?.Id;
    }

    /// <summary>What the remote self-test asks of a thread's folder before it starts.</summary>
    static class Repo
    {
        /// <summary>A folder is usable when it is on disk.</summary>
        internal static bool Valid(string folder) => Directory.Exists(folder);
    }
}
