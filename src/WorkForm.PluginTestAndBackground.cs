/*
 * Gives the work form two routines: a self-test that drives the Plugins panel, and a pass that
 * tracks background sessions. The self-test adds a temporary area with one thread pointing at the
 * given folder and opens its page. It then installs, turns off, turns on, captures and uninstalls
 * a fixture plugin, and writes each failed check to the log. The session pass lists sessions,
 * keeps one entry per id, and compares the result with the previous pass through backgroundById,
 * backgroundSeen and backgroundSizes. From that comparison it raises notifications, refreshes
 * pages and feeds grown logs to open pages.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Lorledor.UI;

namespace Lorledor.Work;

public sealed partial class WorkForm : StratumRibbonForm, IWorkHost
{
    // -- Automated self-test -------------------------------------------------

    /// <summary>Installs a throw-away plugin through the real Plugins surface
    /// in the engine scope, turns it off and on again, captures the panel,
    /// then removes it and checks the removal. Finally checks how a preset
    /// file counts package entries and the always-on marks. Returns the
    /// recorded failures.</summary>
    internal async Task<int> PluginTestAsync(StringBuilder log, string folder)
    {
        var failed = 0;
        // Only failures are logged and counted; a passing check writes nothing, so the returned
        // count equals the number of [FAIL] lines added.
        void Check(bool ok, string message) { if (!ok) { failed++; log.AppendLine($"[FAIL] {message}"); } }
        // The scratch plugin folder is deleted afterwards only if it did not
        // exist before the run.
        var source = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            ".lorledor", "Lorledor.Scratch", "plugins", "file", "Console");
        var scratch = Directory.Exists(source);
        // This wait's outcome is not used directly; the catalog count is checked again after the
        // panel shows, so a wait that runs out still ends as a logged failure.
        await UntilAsync(() => pluginsPanel.Available.Count > 100, 20000);
        folder = Path.GetFullPath(folder);
        // The temporary area holds one product with this single thread, which gives the tree a
        // node whose Tag is the thread and which can be selected.
        var thread = new WorkThread { Name = "Rise", Folder = folder };
        workIndex.Areas.Add(new WorkArea
        {
            Name = "Rise",
            Products = { new WorkProduct { Name = "product.cs", Threads = { thread } } }
        });
        RefreshTree(null, false);
        // RefreshTree must run first so the new thread has a node; First throws if no node is
        // tagged with it.
        tree.SelectedNode = AllNodes(tree.Nodes).First(node => node.Tag == thread);
        await UntilAsync(() => thread.Page != null, 30000);
        ShowPlugins();
        await UntilAsync(() => pluginsDock.Visibility == StratumDockVisibility.Visible, 60000);
        Check(pluginsDock.Visibility == StratumDockVisibility.Visible, "rise: plugins panel did not show");
        Check(pluginsPanel.Available.Count > 100, $"rise: catalog lists only {pluginsPanel.Available.Count} plugins");
        log.AppendLine("installed: " + string.Join(", ", pluginsPanel.Installed.Select(p => $"{p.Id} ({p.Scope})")));
        Check(pluginsPanel.Installed.All(p => !string.IsNullOrEmpty(p.Scope)), "rise: an installed plugin carries no scope");
        Check(pluginsPanel.TitleText.Contains("enabled") || pluginsPanel.Installed.Count(p => p.Enabled) == 0,
            "rise: plugins title lacks the enabled count: " + pluginsPanel.TitleText.Replace('\n', '|'));
        // Stopping here skips install and uninstall, so a plugin the user already had is never
        // removed, and the scratch cleanup below does not run.
        if (pluginsPanel.Installed.Any(p => p.Id == "console"))
        {
            Check(false, "rise: fixture plugin was already installed");
            return failed;
        }
        pluginsPanel.Search("console");
        Check(pluginsPanel.ListText.Contains("Console"), "rise: Give listing lacks the package");
        pluginsPanel.Select("console");
        await UntilAsync(() => pluginsPanel.DetailText.Length > 0 && pluginsPanel.InstallEnabled, 30000);
        Check(pluginsPanel.DetailText.Contains("Distillate") && pluginsPanel.DetailText.Contains("Plugins") && pluginsPanel.InstallEnabled,
            "rise: package detail is missing its distillate or plugin summary or install disabled: " + pluginsPanel.DetailText.Replace('\n', '|'));
        await Guarded(pluginsPanel.InstallNowAsync("console", "engine"));
        var fixture = pluginsPanel.Installed.FirstOrDefault(p => p.Id == "console");
        // The expected title counts of 3 and, after uninstall, 2 assume exactly two plugins were
        // installed before the run.
        Check(fixture != null && fixture.Enabled && fixture.Scope == "engine"
              && pluginsPanel.TitleText.Contains("3 plugins"),
            $"rise: always-on install in the engine area failed ({fixture?.Scope}): {pluginsPanel.TitleText.Replace('\n', '|')}");
        Check(pluginsPanel.ListText.Contains("Console") && pluginsPanel.ListText.Contains("Uninstall") && pluginsPanel.Cost("console") > 0,
            "rise: installed Give listing lacks the uninstall control or the cost: " + pluginsPanel.ListText.Replace('\n', '|'));
        await UntilAsync(() => pluginsPanel.DetailText.Contains("Installed"), 15000);
        Check(pluginsPanel.DetailText.Contains("Installed") && pluginsPanel.DetailText.Contains("Scope"),
            $"rise: installed package detail lacks its status or scope:{string.Join("\n", pluginsPanel.DetailText.Split('\n').Take(4))}");
        Check(pluginsPanel.ToggleCaption == "Turn off here", "rise: shipped package did not list always-on");
        await Guarded(pluginsPanel.TurnHereAsync("console", false));
        // Turning the plugin off in its engine area is verified through the marker text in this
        // control file under the thread folder, not only through the Enabled flag.
        var control = Path.Combine(folder, ".lorledor", "updates.cs");
        fixture = pluginsPanel.Installed.FirstOrDefault(p => p.Id == "console");
        Check(fixture != null && !fixture.Enabled && File.ReadAllText(control).Contains("XXX-"),
              "rise: always-off install did not stop the background in its engine area");
        pluginsPanel.Select("console");
        Check(pluginsPanel.ToggleCaption == "Turn on here", "rise: off-here install did not list turn-on");
        await Guarded(pluginsPanel.TurnHereAsync("console", true));
        fixture = pluginsPanel.Installed.FirstOrDefault(p => p.Id == "console");
        Check(fixture != null && fixture.Enabled, "rise: always-on install from the always-off state failed");
        // The dockable just painted, so its client matches the export exactly.
        Application.DoEvents();
        // The bitmap matches the panel's current size, so the saved image covers the whole panel
        // as drawn at that moment.
        using (var capture = new Bitmap(pluginsPanel.Width, pluginsPanel.Height))
        {
            pluginsPanel.DrawToBitmap(capture, new Rectangle(0, 0, pluginsPanel.Width, pluginsPanel.Height));
            capture.Save(Path.Combine(folder, "plugins.png"));
        }
        await Guarded(pluginsPanel.UninstallNowAsync("console", "engine"));
        Check(pluginsPanel.Installed.All(p => p.Id != "console") && pluginsPanel.TitleText.Contains("2 plugins"),
            "rise: uninstall removed the wrong plugin set: " + pluginsPanel.TitleText.Replace('\n', '|'));
        // Deletion errors are ignored so cleanup cannot add failures or stop the preset checks
        // that follow.
        if (!scratch && Directory.Exists(source)) { try { Directory.Delete(source, true); } catch (Exception) { } }
        // A preset file counts its package entries per marker.
        var preset = Path.Combine(folder, "preset.cs");
        File.WriteAllLines(preset, [
            "StratumPackage.Embedded[StratumData[descriptions/plugins/Console.stratumplugin]]",
            "StratumPackage.Embedded[StratumData[xml/plugins/Example/Console.xml]]",
            "StratumPackage.Available[StratumData[descriptions/plugins/Console.stratumplugin]]",
            "StratumPackage.Embedded[StratumData[xml/plugins/Example/Inspector.xml]]"]);
        // Worked example: "Console" appears in the first three lines but not the Inspector line,
        // so 3 are expected; "StratumPackage.Available[" appears only in the third line, so 1.
        var uses = PluginsPanel.CountUse(preset, ["Console", "StratumPackage.Available["]);
        Check(uses["Console"] == 3 && uses["StratumPackage.Available["] == 1,
            $"rise: preset counts wrong: {uses["Console"]}/{uses["StratumPackage.Available["]}");
        Check(PluginsPanel.AlwaysOn("thread") == 259 && PluginsPanel.AlwaysOn("workspace") == 1200,
            "rise: preset did not mark the package on or the thread mark did not win");
        return failed;
    }

    /// <summary>Lists the background sessions once, refreshes the session
    /// views, reports sessions that became blocked or finished working, and
    /// lets open session pages follow logs that grew. A pass that is already
    /// running, or a form without an executable path, is skipped.</summary>
    private async Task RefreshSessionsAsync()
    {
        // Because the method awaits, another call can arrive while a pass is suspended; this flag,
        // set before the first await and cleared in finally, makes such calls return at once.
        if (refreshingSessions) return;
        var exe = claude.ExePath;
        if (exe == null || IsDisposed) return;
        refreshingSessions = true;
        try
        {
            try
            {
                var sessions = await Background.ListAsync(exe);
                // A null listing leaves all tracked state as it was; the return still passes
                // through finally.
                if (sessions == null || IsDisposed) return;
                // backgroundById is replaced by a new dictionary rather than changed in place, so
                // this reference stays an intact snapshot of the previous pass.
                var before = backgroundById;
                backgroundSessions = sessions;
                // Entries with an empty id are dropped, and duplicates collapse to one: alive
                // before dead, then the latest Started. For example, a dead entry started later
                // and an alive one started earlier under the same id keep the alive one.
                backgroundById = sessions
                    .Where(b => b.SessionId.Length > 0)
                    .GroupBy(b => b.SessionId)
                    .ToDictionary(g => g.Key, g => g.OrderByDescending(b => b.Alive).ThenByDescending(b => b.Started).First());
                backgroundPanel.Show(sessions);
                // A removed id paired with a new one keeps the count equal, but the new id fails
                // TryGetValue, so the change is still detected.
                var changed = backgroundById.Count != before.Count
                              || backgroundById.Any(pair => !before.TryGetValue(pair.Key, out var old)
                                                 || old.Alive != pair.Value.Alive
                                                 || old.Working != pair.Value.Working
                                                 || old.Blocked != pair.Value.Blocked);
                var notify = new List<(BgSession Session, bool Blocked)>();
                foreach (var (id, session) in backgroundById)
                {
                    if (session.Working)
                    {
                        // The stamp records the last pass in which the session was working; the
                        // finished report below depends on this entry existing.
                        backgroundSeen[id] = (DateTime.Now, true);
                    }
                    else if (session.Blocked)
                    {
                        // sessionsListed is false on the first pass, so sessions already blocked at startup
                        // are not reported. After that, only a transition into blocked is
                        // reported.
                        if (sessionsListed && (!before.TryGetValue(id, out var old) || !old.Blocked))
                            notify.Add((session, true));
                    }
                    else if (session.Alive && backgroundSeen.TryGetValue(id, out var seen))
                    {
                        // A session seen working that is now alive but neither working nor blocked
                        // is reported as finished once. Removing it from backgroundSeen stops repeat reports.
                        if (seen.Item2 || DateTime.Now - seen.Item1 > TimeSpan.FromSeconds(8))
                        {
                            notify.Add((session, false));
                            backgroundSeen.Remove(id);
                        }
                    }
                }
                // Set only after the loop, so no session blocked on the first pass is reported.
                sessionsListed = true;
                if (changed)
                {
                    RefreshTree(null, true);
                    foreach (var page in sessionPages.Values)
                    {
                        var sessionId = page.SessionId;
                        // Only pages whose session is still listed and known to sessionsByKey are
                        // refreshed.
                        if (sessionId != null && backgroundById.ContainsKey(sessionId) && sessionsByKey.TryGetValue(sessionId, out var info))
                            page.Refresh(Named(info));
                    }
                }
                var grown = new List<SessionInfo>();
                var unknownAlive = false;
                foreach (var (sessionId, session) in backgroundById)
                {
                    if (!sessionsByKey.TryGetValue(sessionId, out var info))
                    {
                        // A live session missing from sessionsByKey triggers a reload below.
                        unknownAlive |= session.Alive;
                    }
                    else if (sessionPages.Values.Any(p => p.SessionId == sessionId))
                    {
                        var file = new FileInfo(info.Path);
                        var size = file.Exists ? file.Length : 0L;
                        // The first pass for a page only records the size, so nothing counts as
                        // grown yet. Later, any difference counts, a shrink included: 1000 then
                        // 1500 bytes adds a copy with Size 1500.
                        if (backgroundSizes.TryGetValue(sessionId, out var last) && last != size)
                            grown.Add(info with { Size = size, LastWrite = DateTime.Now });
                        backgroundSizes[sessionId] = size;
                    }
                }
                var running = sessionPages.Values.Any(p => p.Running);
                // The reload is skipped while any session page reports Running, and it runs before
                // notifications, so reports see the reloaded state.
                if ((unknownAlive || notify.Count > 0) && !running) await RefreshAsync();
                foreach (var (session, blocked) in notify)
                {
                    // Each report is guarded on its own, so one failure does not drop the rest;
                    // only the latest error is kept.
                    try { ReportBackgroundSession(session, blocked); }
                    catch (Exception ex) { LastBackgroundError = ex.ToString(); }
                }
                foreach (var info in grown)
                {
                    // ToList snapshots the matching pages so the loop does not enumerate sessionPages
                    // across the await.
                    foreach (var page in sessionPages.Values.Where(p => p.SessionId == info.Id).ToList())
                    {
                        // Prefers the sessionsByKey entry as it stands now, falling back to the size-stamped
                        // copy.
                        try { await page.FollowAsync(sessionsByKey.TryGetValue(info.Id, out var current) ? current : info); }
                        catch (Exception ex) { LastBackgroundError = ex.ToString(); }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors from the pass are stored rather than thrown, so a failing listing cannot
                // stop later passes.
                LastBackgroundError = ex.ToString();
            }
        }
        finally
        {
            refreshingSessions = false;
        }
    }
}
