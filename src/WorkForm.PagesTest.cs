/*
 * Runs an end-to-end check of the work form. It adds a scratch thread to the work index, sends
 * scripted prompts through the session page, and then inspects the browser pages, the artifacts
 * panel and the files on disk. Each step awaits WaitUntil so that the UI and the session settle
 * before the next check reads their state. The session id, the shown page and the copy page are
 * carried from step to step. The finally block puts back the permission mode, the setting, the
 * open pages, the tree and the copy folder.
 */
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Lorledor.UI;

namespace Lorledor.Work;

public sealed partial class WorkForm : StratumRibbonForm, IWorkHost
{
    /// <summary>
    /// Runs sample prompts in a scratch folder, then checks the written files open
    /// beside the session and show up as artifacts with versions, diffs, copies,
    /// restore and the whole-thread view.
    /// </summary>
    /// <param name="log">Collects the test findings.</param>
    /// <param name="folder">The scratch folder to work in.</param>
    /// <returns>The number of failed checks.</returns>
    internal async Task<int> PagesTestAsync(StringBuilder log, string folder)
    {
        var failed = 0;

        // Only failures leave a trace: a false condition adds one to the count and logs its
        // message, and a passing check writes nothing.
        void Check(bool ok, string what)
        {
            if (ok)
                return;
            failed++;
            log.AppendLine(what);
        }

        await WaitUntil(() => IsHandleCreated, 20000);
        // The folder is made absolute with no trailing backslash, so the combined paths and the
        // later prefix comparisons all use one form.
        folder = Path.GetFullPath(folder).TrimEnd('\\');
        Directory.CreateDirectory(folder);
        var planFile = Path.Combine(folder, Module.ʘ(2351));
        var notesFile = Path.Combine(folder, Module.ʘ(2352));
        var newFile = Path.Combine(folder, Module.ʘ(2358));
        // The notes file exists before any prompt runs, so its first artifact version holds this
        // exact text, which the notes check later compares against.
        File.WriteAllText(notesFile, Module.ʘ(2901));
        // The permission mode and the PagesOn value are saved here so the finally block can
        // restore them.
        var oldModel = permissionMode;
        var pagesOn = PagesOn;
        WriteSetting(Module.ʘ(2206), Module.ʘ(74));
        // The thread goes into a new area and product, and RefreshTree turns it into a tree node
        // that the selection below can find.
        var thread = new WorkThread { Name = Module.ʘ(2902), Folder = folder, Model = Module.ʘ(579), Effort = Module.ʘ(581) };
        workIndex.Areas.Add(new WorkArea { Name = Module.ʘ(2902), Products = { new WorkProduct { Name = Module.ʘ(2422), Threads = { thread } } } });
        RefreshTree(null, false);
        try
        {
            string? sid = null;
            KeyValuePair<StratumDockPanel, BrowserPage> shown = default;
            BrowserPage? copy = null;
            permissionMode = Module.ʘ(790);
            // Selecting the thread's node brings up the session page, and the wait gives it up to
            // 30 seconds to become visible.
            tree.SelectedNode = AllNodes(tree.Nodes).First(n => n.Tag == thread);
            await WaitUntil(() => sessionPage.Visible, 30000);
            ShowMainPage();
            // This count is the baseline: the first prompt should add exactly one browser page.
            var pagesBefore = browserPages.Count;
            await sessionPage.TestSend(Module.ʘ(2903));
            await WaitUntil(() => !sessionPage.Busy, 180000);
            // The first session id is kept so the later new-session step can tell a new session
            // from it and show it again.
            sid = sessionPage.SessionId;
            log.AppendLine(Module.ʘ(2425) + sid);
            Check(File.Exists(planFile) && File.ReadAllText(planFile).Contains(Module.ʘ(2904)), Module.ʘ(2905));
            await WaitUntil(() => LastPagesOpened.Any(), 5000);
            Check(LastPagesOpened.Any(p => p.EndsWith(Module.ʘ(2351), StringComparison.OrdinalIgnoreCase)),
                Module.ʘ(2906) + string.Join(Module.ʘ(233), LastPagesOpened));
            // If no page ends with the plan's name, this yields the default pair with a null
            // Value, which is why the following checks use null-conditional access.
            shown = browserPages.FirstOrDefault(kv => kv.Value.Address?.EndsWith(Module.ʘ(2351), StringComparison.OrdinalIgnoreCase) ?? false);
            await WaitUntil(() => shown.Value?.Visible == true, 15000);
            Check(browserPages.Count == pagesBefore + 1 && shown.Value != null, Module.ʘ(2907) + shown.Value?.Address);

            var sessionPanel = sessionPages.FirstOrDefault(kv => kv.Value == sessionPage).Key;
            var page = shown.Value;
            // With no page the rectangle is empty, so the width check fails. Otherwise the page
            // must have a width and must not overlap the session page on screen.
            var pageRect = page != null ? page.RectangleToScreen(page.ClientRectangle) : Rectangle.Empty;
            var sessionRect = sessionPage.RectangleToScreen(sessionPage.ClientRectangle);
            Check(shown.Value != null && shown.Value.Visible && sessionPage.Visible && pageRect.Width > 0 && !pageRect.IntersectsWith(sessionRect),
                $"{Module.ʘ(2908)}{pageRect}{Module.ʘ(2909)}{sessionRect}");
            // The page opens without taking over: the session's panel must still be the active
            // one.
            Check(dock.ActivePanel == sessionPanel, Module.ʘ(2910));

            await sessionPage.TestSend(Module.ʘ(2911));
            await WaitUntil(() => !sessionPage.Busy, 180000);
            Check(File.ReadAllText(planFile).Contains(Module.ʘ(2912)) && File.ReadAllText(notesFile).Contains(Module.ʘ(2913)), Module.ʘ(2914));
            // The second prompt edits files that are already tracked, so the number of browser
            // pages must not grow.
            Check(browserPages.Count == pagesBefore + 1, Module.ʘ(2915));

            ShowArtifactsPanel();
            await WaitUntil(() => artifactsPanel.Pages.Count > 0, 10000);
            log.AppendLine(Module.ʘ(2916) + artifactsPanel.TitleText.Replace('\n', '|') + Module.ʘ(1541) + artifactsPanel.ListText.Replace('\n', '|'));
            Check(artifactsDock.Visibility == StratumDockVisibility.Visible && artifactsPanel.Pages.Count == 2,
                Module.ʘ(2917) + artifactsPanel.ListText.Replace('\n', '|'));

            var index = artifactsPanel.Pages.ToList().FindIndex(a => a.Name == Module.ʘ(2351));
            // The checks below all read the plan's artifact, so without it they can't run.
            if (index < 0) { Check(false, "the plan is not among the artifacts"); return failed; }
            artifactsPanel.SelectPage(index);
            var artifact = artifactsPanel.Pages[index];
            // The plan must have been written twice, and its first and second versions must hold
            // the texts of the first and second prompts.
            Check(artifact.Made == 2
                  && (artifact.Versions[0].Content?.Contains(Module.ʘ(2904)) ?? false)
                  && (artifact.Versions[1].Content?.Contains(Module.ʘ(2912)) ?? false),
                Module.ʘ(2918) + artifactsPanel.VersionsText.Replace('\n', '|'));
            await WaitUntil(() => artifactsPanel.DiffText.Length > 0, 10000);
            Check(artifactsPanel.DiffText.Contains(Module.ʘ(2919)) && artifactsPanel.DiffText.Contains(Module.ʘ(2920)), Module.ʘ(2921));

            var notesIndex = artifactsPanel.Pages.ToList().FindIndex(a => a.Name == Module.ʘ(2352));
            var notes = notesIndex >= 0 ? artifactsPanel.Pages[notesIndex] : null;
            // For notes, the first version must match the text written before the prompts, and the
            // last version must carry the second prompt's edit.
            Check(notes != null
                  && notes.Versions[0].Tool == Module.ʘ(45)
                  && notes.Versions[0].Content == Module.ʘ(2901)
                  && (notes.Versions[^1].Content?.Contains(Module.ʘ(2913)) ?? false),
                Module.ʘ(2922) + string.Join(Module.ʘ(397),
                    notes?.Versions.Select(v => v.Tool + Module.ʘ(628) + v.Content?.Replace(Module.ʘ(65), Module.ʘ(2353))) ?? Array.Empty<string>()));

            // This edit happens outside any session. Reload(true) rereads the files so the change
            // shows up as a new last version, and the plan's index is looked up again afterwards.
            File.WriteAllText(planFile, Module.ʘ(2923));
            artifactsPanel.Reload(true);
            index = artifactsPanel.Pages.ToList().FindIndex(a => a.Name == Module.ʘ(2351));
            artifactsPanel.SelectPage(index);
            artifact = artifactsPanel.Pages[index];
            Check(artifact.Versions[^1].Tool == Module.ʘ(46) && artifact.Versions[^1].Content.Contains(Module.ʘ(2355)),
                Module.ʘ(2924) + artifactsPanel.VersionsText.Split('\n')[0]);
            // The version picked at position 2 must report version number 1.
            artifactsPanel.SelectVersion(2);
            Check(artifactsPanel.CurrentVersion?.Number == 1, Module.ʘ(2925) + artifactsPanel.CurrentVersion?.Note);

            var pagesBeforeView = browserPages.Count;
            artifactsPanel.PressView();
            copy = null;
            // The assignment inside the lambda captures the first page other than the shown one as
            // the copy that View opened.
            await WaitUntil(() => (copy = browserPages.Values.FirstOrDefault(p => p != shown.Value)) != null, 15000);
            Check(browserPages.Count == pagesBeforeView + 1 && copy != null, Module.ʘ(2926) + copy?.Address);
            var address = copy?.Address;
            // The copy's address is read as a file URI. The copy must hold the first version's
            // text and must live under WorkIndex.Folder.
            var copyPath = address != null ? new Uri(address).LocalPath : Module.ʘ(74);
            Check(copyPath.Length > 0 && File.ReadAllText(copyPath).Contains(Module.ʘ(2904)) && copyPath.StartsWith(WorkIndex.Folder, StringComparison.OrdinalIgnoreCase),
                Module.ʘ(2927) + copyPath);

            artifactsPanel.SetCompare(true);
            await WaitUntil(() => artifactsPanel.DiffText.Length > 0, 10000);
            Check(artifactsPanel.DiffText.Contains(Module.ʘ(2919)) && artifactsPanel.DiffText.Contains(Module.ʘ(2928)), Module.ʘ(2929) + artifactsPanel.DetailText);
            // Compare mode is switched back off so the restore checks start from the plain view.
            artifactsPanel.SetCompare(false);

            Check(artifactsPanel.RestoreEnabled, Module.ʘ(2930));
            // Restoring version 1 should return no error and bring back the first prompt's text.
            var error = artifactsPanel.RestoreNow(artifact, artifact.Versions.First(v => v.Number == 1));
            Check(error == null && File.ReadAllText(planFile).Contains(Module.ʘ(2904)), Module.ʘ(2931) + (error ?? File.ReadAllText(planFile)));
            // The content that the restore replaced, the outside edit checked earlier, must still
            // exist in one of the files in the plan's copy folder.
            var copies = Directory.GetFiles(Artifacts.CopyFolder(planFile), Module.ʘ(2932));
            Check(copies.Any(k => File.ReadAllText(k).Contains(Module.ʘ(2355))),
                Module.ʘ(2933) + string.Join(Module.ʘ(233), copies.Select(Path.GetFileName)));
            Check(artifactsPanel.VersionsText.Contains(Module.ʘ(2356))
                  && artifactsPanel.VersionsText.Split('\n').Any(l => l.StartsWith(Module.ʘ(2356)) && l.Contains(Module.ʘ(2357))),
                Module.ʘ(2934) + artifactsPanel.VersionsText.Replace('\n', '|'));

            // Selecting a child node of the thread clears the session id. The next send then
            // starts a session whose id must differ from the first one.
            tree.SelectedNode = AllNodes(tree.Nodes).First(n => n.Parent != null && n.Parent.Tag == thread);
            await WaitUntil(() => sessionPage.SessionId == null, 30000);
            await sessionPage.TestSend(Module.ʘ(2935));
            await WaitUntil(() => sessionPage.SessionId != null && sessionPage.SessionId != sid, 180000);
            var newSid = sessionPage.SessionId;
            log.AppendLine(Module.ʘ(2425) + newSid);
            Check(File.Exists(newFile), Module.ʘ(2936));

            // The first session is shown again. Without WholeThread it lists only its own two
            // artifacts; with WholeThread the new session's file joins them and the title changes.
            if (sid != null && sessionsByKey.TryGetValue(sid, out var info))
            {
                await sessionPage.ShowAsync(info);
                artifactsPanel.WholeThread = false;
                artifactsPanel.Follow(sessionPage);
                artifactsPanel.Reload(true);
                Check(artifactsPanel.Pages.Count == 2 && artifactsPanel.Pages.All(a => a.Name != Module.ʘ(2358)), Module.ʘ(2937));
                artifactsPanel.WholeThread = true;
                Check(artifactsPanel.Pages.Count == 3
                      && artifactsPanel.Pages.Any(a => a.Name == Module.ʘ(2358))
                      && artifactsPanel.TitleText.Contains(Module.ʘ(2938)),
                    Module.ʘ(2939) + artifactsPanel.ListText.Replace('\n', '|'));
                // WholeThread is switched off again before the finally block runs.
                artifactsPanel.WholeThread = false;
            }
            else
            {
                Check(false, Module.ʘ(2940));
            }
        }
        finally
        {
            permissionMode = oldModel;
            WriteSetting(Module.ʘ(2206), pagesOn ? Module.ʘ(74) : Module.ʘ(1106));
            // ToList takes a snapshot of the pages before any panel is closed.
            foreach (var kv in browserPages.ToList())
                kv.Key.Close();
            // The scratch area leaves the tree and the index, which the sends saved it into.
            workIndex.Areas.RemoveAll(a => a.Products.Any(p => p.Threads.Contains(thread)));
            RefreshTree(null, true);
            // A failed delete of the copy folder is ignored, so cleanup cannot throw.
            try
            {
                Directory.Delete(Artifacts.CopyFolder(planFile), true);
            }
            catch (Exception)
            {
            }
        }
        // Zero means every check passed.
        return failed;
    }
}
