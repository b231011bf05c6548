/*
 * Runs an end-to-end self-test of the Work page and returns the number of failed checks, writing
 * one PASS or FAIL line per check to the log. It seeds the folder with a page file, a console
 * launcher and a decoy launcher in a subfolder, then adds a temporary thread and selects its tree
 * node. It then opens the web app and checks loading, console capture, width stepping, screenshots
 * and errors sent to the prompt, and that closing the app stops its server. Last, it checks that a
 * loose page file and a page under a site both reload when their files change. Each step builds on
 * the state the previous steps left, so their order matters.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Lorledor.UI;
namespace Lorledor.Work;
public sealed partial class WorkForm : StratumRibbonForm, IWorkHost
{
    /// <summary>
    /// A self-validating end-to-end test of the Work-page stack: the real <see cref="BrowserPage"/>
    /// (own WebView2), the console server a launch config starts, and the file pages with their watchers.
    /// Each check is written to <paramref name="log"/>; the result is the number of failed checks.
    /// </summary>
    internal async Task<int> PreviewTestAsync(StringBuilder log, string folder)
    {
        // Only failed checks raise this count, so a return value of 0 means every check passed.
        var failed = 0;

        void Check(bool ok, string what)
        {
            if (!ok) failed++;
            log.AppendLine((ok ? "PASS  " : "FAIL  ") + what);
        }

        // The steps below drive controls and WebView pages, so they wait up to 20 seconds for the
        // form's window handle.
        await WaitUntilAsync(() => IsHandleCreated, 20000);
        // The folder is made absolute because later checks compare it as a string against watched
        // folders and site roots.
        folder = Path.GetFullPath(folder);

        // The values are copied first, so closing panels does not change the collection being
        // looped over; the next wait expects browserPages to end up empty.
        foreach (var stale in browserPages.Values.ToList())
            PanelOf(stale).Close();
        await WaitUntilAsync(() => browserPages.Count == 0, 3000);

        // The title and heading written here are read back later through the tab title and a
        // script.
        File.WriteAllText(Path.Combine(folder, "Default.htm"),
            "<!doctype html><title>badge.test</title><body><h1>SELFTEST 47123</h1><p>Work forms earns a badge here.</p>");
        // The echoed address is what the launch-config check expects as the config's Address, with
        // the file name without its extension as the Name.
        File.WriteAllText(Path.Combine(folder, "Console_Server.cmd"),
            "@echo off\r\ntitle badge test console 47123\r\necho console server listening on http://localhost:47123\r\npause\r\n");

        // SPAN has its own console launcher, which must not be taken for this folder's.
        Directory.CreateDirectory(Path.Combine(folder, "SPAN"));
        // This launcher echoes the same port, so the one-config check below fails if subfolders
        // are scanned too.
        File.WriteAllText(Path.Combine(folder, "SPAN", "Console_Todo.cmd"),
            "@echo off\r\necho console listening on http://localhost:47123\r\npause\r\n");

        // Auto-launch is turned off so that selecting the node does not open the app before
        // OpenSelectedApp does. Both saved values are restored on the early return and at the end.
        var savedStatus = statusText.Text;
        var savedAutoLaunch = autoLaunch;
        statusText.Text = "";
        autoLaunch = false;

        var thread = new WorkThread { Name = "selftest", Folder = folder };

        workIndex.Areas.Add(new WorkArea
        {
            Name = "selftest",
            Products = { new WorkProduct { Name = "main", Threads = { thread } } }
        });
        RefreshTree(null, false);
        // The node is matched by reference on its Tag, so only the node of this exact thread is
        // selected.
        tree.SelectedNode = AllNodes(tree.Nodes).First(nd => ReferenceEquals(nd.Tag, thread));

        await WaitUntilAsync(() => LaunchConfig.Read(folder).Count > 0, 15000);

        var cfgs = LaunchConfig.Read(folder);
        Check(cfgs.Count == 1 && cfgs[0].Name == "Console_Server" && cfgs[0].Address == "http://localhost:47123",
            "folder seeded with one console launch config, got " + string.Join(", ", cfgs));

        // Every page was closed above, so the first page in browserPages should be the one this
        // call opens.
        OpenSelectedApp(null);
        var web = browserPages.Values.FirstOrDefault();
        Check(web is not null && web.Launch?.Name == "Console_Server" && ReferenceEquals(web.From, mainPage),
            "the selected node's web app opens in the agent pane");
        // Every later check needs this page, so the test stops here after restoring the saved
        // settings.
        if (web is null) { autoLaunch = savedAutoLaunch; statusText.Text = savedStatus; return failed; }

        var loaded = false;
        web.Loaded += (_, _) => loaded = true;
        // Up to a minute is allowed, because the console server must start before the page can
        // load.
        await WaitUntilAsync(() => loaded, 60000);
        // The expected address has a trailing slash, the normalized form of the config's address.
        Check(loaded && web.Address == "http://localhost:47123/", "the web app loaded — " + web.Address);
        Check(web.ServerRunning && web.ConsoleText.Contains("console server") && web.ConsoleText.Contains("localhost:47123"),
            "the console server is running and its output is captured");

        await WaitUntilAsync(() => web.Errors.Count > 0, 5000);
        Check(web.Errors.Count == 1 && web.Errors[0].Contains("error") && web.ConsoleCaption == "Console_Server",
            "the web app reported its error under the console's caption — " + web.ConsoleCaption);
        Check(web.ConsoleText.Contains("badge.test console closed"), "rd reads the web app's console, reds word by word");

        // The script result comes back JSON-encoded, so the expected string includes its quotes.
        var heading = await EvalScriptAsync(web, "document.querySelector('h1').textContent");
        Check(heading == "\"SELFTEST 47123\"" && web.TabTitle == "badge.test", "the page's title reached its tab — " + web.TabTitle);

        // StepWidth cycles through the widths: one press gives "phone", and two more return to
        // "full".
        web.StepWidth();
        await WaitUntilAsync(() => web.FrameSide > 0, 2000);
        Check(web.WidthCaption == "phone" && web.FrameSide > 0,
            $"one press narrows the page into a frame — {web.WidthCaption}, {web.FrameSide}");

        var clientWidth = await EvalScriptAsync(web, "document.documentElement.clientWidth");
        // The width must parse as an integer strictly between 300 and 460.
        Check(int.TryParse(clientWidth, out var width) && width > 300 && width < 460, "the page inside the frame is phone-wide — " + clientWidth);

        web.StepWidth();
        web.StepWidth();
        Check(web.WidthCaption == "full" && web.FrameSide == 0, "two more presses bring the page back to full width");

        // The prompt is cleared so the Contains checks below only see text this test added.
        mainPage.PromptBox.Text = "";
        var pictured = await web.PictureToPromptAsync();
        await WaitUntilAsync(() => mainPage.PictureCount > 0, 3000);
        Check(pictured && mainPage.PictureCount == 1 &&
              mainPage.PromptBox.Text.Contains("screenshot of http://localhost:47123/"),
            "the screenshot is attached and named in the prompt — " + mainPage.PromptBox.Text);

        web.ErrorsToPrompt();
        Check(mainPage.PromptBox.Text.Contains("console errors") && mainPage.PromptBox.Text.Contains("badge.test"),
            "the errors are IN the box as text, under a line the message stays above");

        // The capture is saved as a PNG beside the fixtures only when bytes came back; no check
        // depends on it.
        using (var ms = new MemoryStream())
        {
            var cap = web.Capture(ms);
            await WaitUntilAsync(() => cap.IsCompleted, 5000);
            if (ms.Length > 0)
                File.WriteAllBytes(Path.Combine(folder, "badge.test.width324.png"), ms.ToArray());
        }

        PanelOf(web).Close();
        await WaitUntilAsync(() => web.IsDisposed, 3000);

        // This probes the server's port up to 30 times. A connection that succeeds means the
        // server is still up, and the test waits 100 ms before the next try. The first failed
        // connection counts as the server having stopped.
        var refused = false;
        for (var i = 0; i < 30 && !refused; i++)
        {
            try
            {
                using var probe = new TcpClient();
                await probe.ConnectAsync("localhost", 47123);
                await Task.Delay(100);
            }
            catch (Exception)
            {
                refused = true;
            }
        }
        Check(browserPages.Count == 0 & refused, "closing the web app stopped its console server");

        // The page is opened by its bare file name, and the check expects a file: address.
        var filePage = OpenBrowser(mainPage, null, "Default.htm", null);
        var fileLoaded = false;
        filePage.Loaded += (_, _) => fileLoaded = true;
        await WaitUntilAsync(() => fileLoaded, 15000);
        Check(fileLoaded && filePage.Address != null && filePage.Address.StartsWith("file:"),
            "the page file opened from disk — " + filePage.Address);

        // The flag is reset before the edit so that only a load after the change satisfies the
        // wait.
        fileLoaded = false;
        File.WriteAllText(Path.Combine(folder, "Default.htm"),
            File.ReadAllText(Path.Combine(folder, "Default.htm")).Replace("SELFTEST 47123", "SELFTEST RELOADED"));
        await WaitUntilAsync(() => fileLoaded, 8000);
        heading = await EvalScriptAsync(filePage, "document.querySelector('h1').textContent");
        Check(heading == "\"SELFTEST RELOADED\"", "the page file reloaded when it changed on disk");
        // ReadBridgeState joins the pages' watched folders as "dir:<folder>|", so this folder must
        // come first.
        Check(ReadBridgeState("watch").StartsWith("dir:" + folder + "|"),
            "the page file's folder is watched — " + ReadBridgeState("watch"));

        PanelOf(filePage).Close();
        await WaitUntilAsync(() => filePage.IsDisposed, 3000);
        // With no page open, the watch state must be the empty string.
        Check(ReadBridgeState("watch") == "", "the watch ended with its page");

        // The page sits one level below the site root and loads ../app.js, so the script only runs
        // if the page is served from that root.
        var siteRoot = Path.Combine(folder, "site");
        Directory.CreateDirectory(Path.Combine(siteRoot, "pages"));
        File.WriteAllText(Path.Combine(siteRoot, "app.js"), "window.answer = 'one';");
        var pagePath = Path.Combine(siteRoot, "pages", "page.html");
        File.WriteAllText(pagePath, "<!doctype html><title>page</title><script src=\"../app.js\"></script>");
        Check(BrowserPage.SiteRoot(pagePath) == siteRoot, "a page under a site resolves to the site's root — " + BrowserPage.SiteRoot(pagePath));
        Check(BrowserPage.SiteRoot(Path.Combine(folder, "Default.htm")) == null, "a loose page file has no site root");

        // A site page is expected to be served over HTTP on port 47121, with its path relative to
        // the site root.
        var served = OpenPageFile(pagePath, mainPage, false);
        var servedLoaded = false;
        served.Loaded += (_, _) => servedLoaded = true;
        await WaitUntilAsync(() => servedLoaded, 15000);
        Check(served.Address == "http://localhost:47121/pages/page.html", "the site page is served, not opened from disk — " + served.Address);

        var answer = await EvalScriptAsync(served, "String(window.answer)");
        var firstAnswerOk = answer == "\"one\"";
        var again = await EvalScriptAsync(served, "String(window.answer)");
        Check(firstAnswerOk, "the served page ran the site's script — " + again);
        // KeepAddress holds the page's file URI. Opening the same file again must return the same
        // instance and leave exactly one page open.
        Check(served.KeepAddress == new Uri(pagePath).ToString() && ReferenceEquals(OpenPageFile(pagePath, mainPage, false), served) && browserPages.Count == 1,
            "opening the same page file again reuses its browser");

        // Changing the script, not the page, must still trigger a reload of the served page.
        servedLoaded = false;
        File.WriteAllText(Path.Combine(siteRoot, "app.js"), "window.answer = 'two';");
        await WaitUntilAsync(() => servedLoaded, 8000);
        again = await EvalScriptAsync(served, "String(window.answer)");
        Check(again == "\"two\"", "the served page reloaded when the site's script changed");

        PanelOf(served).Close();
        await WaitUntilAsync(() => served.IsDisposed, 3000);

        // The prompt and the saved settings are restored so the form is left as the test found it.
        mainPage.PromptBox.Text = "";
        autoLaunch = savedAutoLaunch;
        statusText.Text = savedStatus;
        return failed;
    }

    /// <summary>Whether a thread's web app opens by itself; the preview self-test turns it off and opens the app itself.</summary>
    bool autoLaunch;

    /// <summary>The pages' shared state the preview self-test reads: "watch" is "dir:&lt;folder&gt;|" for each folder an
    /// open page watches, empty when none does.</summary>
    string ReadBridgeState(string key) =>
        key == "watch" ? string.Concat(browserPages.Values.Select(b => b.WatchedFolder).OfType<string>().Select(f => "dir:" + f + "|")) : "";
}
