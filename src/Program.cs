/*
 * Main reads the first argument as a mode flag and either runs one self-check, screenshot or
 * scheduled mode and returns its exit code, or, with no recognised flag, claims the single
 * instance and runs the work window. The test modes share one pattern: a Shown handler awaits the
 * async check, counts failures, then closes the form so Application.Run returns and the log can be
 * written. Each log ends with PASS or "N failed", and the exit code is 1 whenever anything failed.
 * RunUiTest and ShotMain snapshot the settings they may touch before the form exists and put them
 * back in a finally block.
 */
using System.Diagnostics;
using System.Reflection;
using Microsoft.VisualBasic.ApplicationServices;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Lorledor.UI;

namespace Lorledor.Work;

internal static class Program {
    public const string ProductName = "StratumCode";
    [STAThread]
    static int Main(string[] args) {
        // Any failure to read the icon from the running executable is swallowed, so a missing or
        // unreadable icon never stops the program from starting.
        try { StratumForm.DefaultIcon = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath!); } catch { }
        // Each flag is matched case-insensitively against the whole first argument and also needs
        // its count of arguments; a flag with too few, such as "--shot" alone, matches nothing and
        // falls through to the ordinary window.
        if (args.Length >= 2 && args[0].Equals("--dock-scan", StringComparison.OrdinalIgnoreCase))
            return DockScanMain(args[1]);
        // Here args[1] is the log file and args[2] the working folder the two asks run in.
        if (args.Length >= 3 && args[0].Equals("--schedule-fire", StringComparison.OrdinalIgnoreCase))
            return InterruptMain(args[1], args[2]);
        if (args.Length >= 2 && args[0].Equals("--shot", StringComparison.OrdinalIgnoreCase))
            return ShotMain(args[1]);
        if (args.Length >= 2 && args[0].Equals("--gallery", StringComparison.OrdinalIgnoreCase))
            return GalleryMain(args[1]);
        if (args.Length >= 2 && args[0].Equals("--live", StringComparison.OrdinalIgnoreCase))
            return LiveMain(args[1]);
        // For every RunUiTest mode args[1] is the log file and args[2] is the folder handed to the
        // form's test method; the lambda only chooses which method runs.
        if (args.Length >= 3 && args[0].Equals("--permit-test", StringComparison.OrdinalIgnoreCase))
            return RunUiTest(args[1], args[2], (f, log, folder) => f.PermitTestAsync(log, folder));
        if (args.Length >= 3 && args[0].Equals("--title-test", StringComparison.OrdinalIgnoreCase))
            return RunUiTest(args[1], args[2], (f, log, folder) => f.TitleTestAsync(log, folder));
        if (args.Length >= 3 && args[0].Equals("--compose-test", StringComparison.OrdinalIgnoreCase))
            return RunUiTest(args[1], args[2], (f, log, folder) => f.ComposeTestAsync(log, folder)); if (args.Length >= 3 && args[0].Equals("--file-test", StringComparison.OrdinalIgnoreCase))
            return RunUiTest(args[1], args[2], (f, log, folder) => f.FileTestAsync(log, folder));
        if (args.Length >= 2 && args[0].Equals("--task-go", StringComparison.OrdinalIgnoreCase)) {
            // The installed, licensed dock on the real tree — what
            // Scheduled Tasks runs.
            StratumLicensing.Start("ralvadex.Lorledor.Work.StratumCode", null, allowClock: true);
            return ScheduledRun.RunAsync(args[1]).GetAwaiter().GetResult();
        }
        // This mode and --task-go start licensing first; the other UI tests and the screenshot
        // modes run without this call.
        if (args.Length >= 3 && args[0].Equals("--licence-test", StringComparison.OrdinalIgnoreCase)) {
            StratumLicensing.Start("ralvadex.Lorledor.Work.StratumCode", null, allowClock: true);
            return RunUiTest(args[1], args[2], (f, log, folder) => f.LicenceTestAsync(log, folder));
        }
        if (args.Length >= 3 && args[0].Equals("--schedule-test", StringComparison.OrdinalIgnoreCase))
            return RunUiTest(args[1], args[2], (f, log, folder) => f.ScheduleTestAsync(log, folder));
        if (args.Length >= 3 && args[0].Equals("--remote-test", StringComparison.OrdinalIgnoreCase))
            return RunUiTest(args[1], args[2], (f, log, folder) => f.RemoteTestAsync(log, folder));

        if (args.Length >= 3 && args[0].Equals("--worktree-test", StringComparison.OrdinalIgnoreCase))
            return RunUiTest(args[1], args[2], (f, log, folder) => f.WorktreeTestAsync(log, folder));

        if (args.Length >= 3 && args[0].Equals("--icon-test", StringComparison.OrdinalIgnoreCase))
            return RunUiTest(args[1], args[2], (f, log, folder) => f.IconTestAsync(log, folder));

        if (args.Length >= 3 && args[0].Equals("--chapter-test", StringComparison.OrdinalIgnoreCase))
            return RunUiTest(args[1], args[2], (f, log, folder) => f.ChapterTestAsync(log, folder));

        if (args.Length >= 3 && args[0].Equals("--tree-test", StringComparison.OrdinalIgnoreCase))
            return RunUiTest(args[1], args[2], (f, log, folder) => f.TreeTestAsync(log, folder));
        if (args.Length >= 3 && args[0].Equals("--ci-test", StringComparison.OrdinalIgnoreCase))
            return RunUiTest(args[1], args[2], (f, log, folder) => f.CiTestAsync(log, folder));
        if (args.Length >= 3 && args[0].Equals("--pages-test", StringComparison.OrdinalIgnoreCase))
            return RunUiTest(args[1], args[2], (f, log, folder) => f.PagesTestAsync(log, folder));
        if (args.Length >= 3 && args[0].Equals("--chrome-test", StringComparison.OrdinalIgnoreCase))
            return RunUiTest(args[1], args[2], (f, log, folder) => f.ChromeTestAsync(log, folder));
        if (args.Length >= 3 && args[0].Equals("--background-test", StringComparison.OrdinalIgnoreCase))
            return RunUiTest(args[1], args[2], (f, log, folder) => f.BackgroundTestAsync(log, folder));
        if (args.Length >= 3 && args[0].Equals("--background-worktree-test", StringComparison.OrdinalIgnoreCase))
            return RunUiTest(args[1], args[2], (f, log, folder) => f.BackgroundWorktreeTestAsync(log, folder));
        if (args.Length >= 3 && args[0].Equals("--plugin-test", StringComparison.OrdinalIgnoreCase))
            return RunUiTest(args[1], args[2], (f, log, folder) => f.PluginTestAsync(log, folder));
        if (args.Length >= 3 && args[0].Equals("--connect-test", StringComparison.OrdinalIgnoreCase))
            return RunUiTest(args[1], args[2], (f, log, folder) => f.ConnectTestAsync(log, folder));
        if (args.Length >= 3 && args[0].Equals("--notify-test", StringComparison.OrdinalIgnoreCase))
            return RunUiTest(args[1], args[2], (f, log, folder) => f.NotifyTestAsync(log, folder));
        if (args.Length >= 3 && args[0].Equals("--side-test", StringComparison.OrdinalIgnoreCase))
            return RunUiTest(args[1], args[2], (f, log, folder) => f.SideTestAsync(log, folder));
        if (args.Length >= 3 && args[0].Equals("--preview-test", StringComparison.OrdinalIgnoreCase))
            return RunUiTest(args[1], args[2], (f, log, folder) => f.PreviewTestAsync(log, folder));
        if (args.Length >= 3 && args[0].Equals("--git-test", StringComparison.OrdinalIgnoreCase))
            return RunUiTest(args[1], args[2], (f, log, folder) => f.GitTestAsync(log, folder));
        if (args.Length >= 3 && args[0].Equals("--plan-test", StringComparison.OrdinalIgnoreCase))
            return RunUiTest(args[1], args[2], (f, log, folder) => f.PlanTestAsync(log, folder));

        // When Claim returns null the process ends with exit code 0 before any window, theme or
        // licensing setup.
        var instance = StratumSingleInstance.Claim("ralvadex.Lorledor.Work.StratumCode");
        try {
            if (instance is null) return 0;
            Application.EnableVisualStyles();
            Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
            StratumThemeChoice.ApplySaved();
            StratumLicensing.Start("ralvadex.Lorledor.Work.StratumCode", null, allowClock: true);
            var form = new WorkForm();
            // The form is handed to the claim before the message loop starts.
            instance.Watch(form);
            Application.Run(form);
            return 0;
        } finally {
            // The finally block also runs on the early null return, hence the null-conditional
            // dispose.
            instance?.Dispose();
        }
    }

    // --live builds the demo data in a folder of its own and lets the
    // form photograph the site screens into the given folder.
    private static int LiveMain(string folder) {
        // The demo folder is a fixed name under the temp path, so every run reuses the same
        // location.
        var dataRoot = Path.Combine(Path.GetTempPath(), "StratumCode-live");
        // This is set before the demo is built and the form is created, so anything that reads
        // STRATUM_WORK_DATA from here on sees the demo folder.
        Environment.SetEnvironmentVariable("STRATUM_WORK_DATA", dataRoot);
        SiteDemo.Build(dataRoot);
        Application.EnableVisualStyles();
        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
        Directory.CreateDirectory(folder);

        // failed is captured by the Shown handler and only read after Application.Run returns,
        // which happens once the handler closes the form.
        int failed = 0;
        using var form = new WorkForm();
        // The form closes only once the shot has really finished.
        form.Shown += async (_, _) => {
            // A thrown exception is written to demo.log inside the output folder and counts as a
            // single failure; the form is closed on both paths, so the process never hangs on the
            // loop.
            try { failed = await form.SiteShotAsync(Path.GetFullPath(folder), SiteDemo.MainSession); }
            catch (Exception e) {
                File.WriteAllText(Path.Combine(folder, "demo.log"), e.ToString());
                failed = 1;
            }            form.Close();
        };
        Application.Run(form);
        return failed;
    }

    // --gallery photographs the recent stretch of a real session (or,
    // with --demo, a fixed short one) in both palettes.
    private static int GalleryMain(string folder) {
        Application.EnableVisualStyles();
        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
        Directory.CreateDirectory(folder);
        // Takes the first of at most ten sessions whose Size exceeds 100000 that, read with a
        // limit of 600, holds at least three "You" turns; First throws if none qualify. This runs
        // even with --demo, so real sessions are still needed.
        var mainTurns = Transcripts.Scan().Where(s => s.Size > 100000).Take(10)
            .Select(s => Transcripts.ReadConversation(s.Path, 600))
            .First(t => t.Count(x => x.Who == "You") >= 3);
        // Start at the third-last prompt, and keep at most two work steps in a row.
        var start = mainTurns.Select((t, i) => (t, i)).Where(x => x.t.Who == "You").Select(x => x.i).Reverse().Skip(2).First();
        var shown = new List<Turn>();
        int workRun = 0;
        foreach (var t in mainTurns.Skip(start)) {
            // workRun counts consecutive "Tool" turns and resets on any other speaker. Example:
            // Tool, Tool, Tool, You gives runs 1, 2, 3, 0, so the third Tool is dropped.
            // Collection stops at 14 kept turns.
            workRun = t.Who == "Tool" ? workRun + 1 : 0;
            if (workRun <= 2) shown.Add(t);
            if (shown.Count >= 14) break;
        }
        mainTurns = shown;
        var caption = "StratumCode gallery · role to prompt · this session is from {PROJECT}";
        // The --demo switch is read from the full process command line, not from args, so it can
        // appear anywhere after the folder.
        if (Environment.GetCommandLineArgs().Contains("--demo")) {
            mainTurns = new List<Turn> {
                new("You", "What did we decide about the read-only gate on CodeRadar?", null, null, null, null, null),
                new(Transcripts.Assistant, "It stays read-only: the gate runs only mechanical, ungated, non-writing test commands; anything else needs a launcher. A native launcher.", null, null, null, null, null),
                new("Tool", "Research/Decisions.md", null, null, null, null, null)
            };
        }
        // One picture per palette. The theme is applied before the form and control are built, and
        // the form sits off screen at -3000,-3000 outside the taskbar. It is 860 high for the
        // three-turn demo and 420 otherwise.
        foreach (var item in new[] { StratumTheme.Light, StratumTheme.Dark }) {
            StratumTheme.Apply(item);
            using var f = new Form {
                ClientSize = new Size(900, Environment.GetCommandLineArgs().Contains("--demo") ? 860 : 420),
                StartPosition = FormStartPosition.Manual,
                Location = new Point(-3000, -3000),
                ShowInTaskbar = false
            };
            var c = new StratumConversation { Dock = DockStyle.Fill };
            f.Controls.Add(c);
            // Show gives the control a handle and a real size, and DoEvents below lets layout and
            // painting finish before DrawToBitmap copies it.
            f.Show();
            // Speakers map to kinds by exact string; any speaker other than "You", the assistant
            // or "Tool" is drawn as a System entry.
            c.SetEntries(mainTurns.Select(t => (
                t.Who == "You" ? StratumConversationKind.You
                : t.Who == Transcripts.Assistant ? StratumConversationKind.Assistant
                : t.Who == "Tool" ? StratumConversationKind.Work
                : StratumConversationKind.System, t.Text)));
            c.Add(StratumConversationKind.System, caption);
            Application.DoEvents();
            using var bitmap = new Bitmap(c.Width, c.Height);
            c.DrawToBitmap(bitmap, new Rectangle(Point.Empty, c.Size));
            // Files are named from the theme's Name in lower case, one PNG per palette, written
            // into the output folder.
            bitmap.Save(Path.Combine(folder, "stratumcode-" + item.Name.ToLowerInvariant() + ".png"), ImageFormat.Png);
        }
        return 0;
    }

    // Runs one test of the live form and puts back the settings files
    // and the folder the test may have changed.
    private static int RunUiTest(string outFile, string folder, Func<WorkForm, System.Text.StringBuilder, string, Task<int>> test) {
        Application.EnableVisualStyles();
        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
        StratumThemeChoice.ApplySaved();
        // The seven settings files are kept as text, or as null when absent. A null is restored by
        // deleting the file, so a file the test created disappears again. The snapshot is taken
        // before the form is constructed, which also undoes anything the constructor writes.
        var files = new[] { "index.json", "index.json.bak", "work-settings.json", "theme.json", "schedule.json", "seen.json", "selections.json" }
            .Select(n => Path.Combine(WorkIndex.Folder, n)).ToArray();
        var keptFolder = Path.Combine(WorkIndex.Folder, "cache", "images");
        // Cached images are kept as raw bytes keyed by full path, since they are binary and are
        // rewritten byte for byte.
        var keptFiles = Directory.Exists(keptFolder)
            ? Directory.GetFiles(keptFolder).ToDictionary(p => p, File.ReadAllBytes)
            : new Dictionary<string, byte[]>();
        var saved = files.Select(f => File.Exists(f) ? File.ReadAllText(f) : null).ToArray();
        var log = new System.Text.StringBuilder();
        int failed = 0;
        try {
            using var form = new WorkForm();
            form.Shown += async (_, _) => {
                // The test returns its own failure count. An exception replaces it with 1, because
                // failed is still 0 until the await completes.
                try { failed = await test(form, log, folder); }
                catch (Exception e) {
                    log.AppendLine("FAIL " + e);
                    failed++;
                }
                form.Close();
            };
            Application.Run(form);
        } finally {
            // Restoring runs in finally, so the settings come back even if constructing or running
            // the form throws.
            for (int i = 0; i < files.Length; i++) {
                if (saved[i] != null) File.WriteAllText(files[i], saved[i]);
                else File.Delete(files[i]);
            }
            // The image folder is deleted outright and rebuilt from the snapshot, which removes
            // images the test added. If it held nothing before, it stays deleted. Errors while
            // restoring images are ignored, unlike the settings files above.
            try {
                if (Directory.Exists(keptFolder)) Directory.Delete(keptFolder, true);
                if (keptFiles.Count > 0) {
                    Directory.CreateDirectory(keptFolder);
                    foreach (var (path, bytes) in keptFiles) File.WriteAllBytes(path, bytes);
                }
            } catch { }
        }
        log.AppendLine(failed != 0 ? $"{failed} failed" : "PASS");
        File.WriteAllText(outFile, log.ToString());
        // Any non-zero count maps to exit code 1; the detail is only in the written log.
        return failed != 0 ? 1 : 0;
    }

    // --shot runs the form's dock test, with its picture beside the log,
    // and puts the work index back afterwards.
    private static int ShotMain(string outFile) {
        Application.EnableVisualStyles();
        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
        StratumThemeChoice.ApplySaved();
        // Only the work index file is snapshotted here, not the other settings RunUiTest protects.
        var indexFile = WorkIndex.IndexPath;
        var saved = File.Exists(indexFile) ? File.ReadAllText(indexFile) : null;
        var log = new System.Text.StringBuilder();
        int failed = 0;
        try {
            using var form = new WorkForm();
            form.Shown += async (_, _) => {
                // The picture goes beside the log under the same name with a .png extension; for
                // example "out/dock.txt" gives "out/dock.png".
                try { failed = await form.DockTestAsync(log, Path.ChangeExtension(outFile, ".png")); }
                catch (Exception e) {
                    log.AppendLine("FAIL " + e);
                    failed++;
                }
                form.Close();
            };
            Application.Run(form);
        } finally {
            if (saved != null) File.WriteAllText(indexFile, saved);
            else File.Delete(indexFile);
        }
        log.AppendLine(failed != 0 ? $"{failed} failed" : "PASS");
        File.WriteAllText(outFile, log.ToString());
        return failed != 0 ? 1 : 0;
    }

    // Asks, interrupts the running turn, and then resumes the same
    // session with a second ask.
    private static int InterruptMain(string outFile, string folder) {
        var log = new System.Text.StringBuilder();
        int failed = 0;
        // Local checker: writes one PASS or FAIL line per check and counts failures, so later
        // checks still run after one fails.
        void ok(bool ok, string what) { log.AppendLine((ok ? "PASS " : "FAIL ") + what); if (!ok) failed++; }
        try {
            var runner = new ClaudeRunner();
            // The model and allowed-tool arguments are shared by both asks, so the resumed session
            // runs under the same settings.
            string[] tools = { "--model", "haiku", "--allowedTools", "Read", "Glob", "Grep", "Bash" };
            string? sessionId = null;
            string? resultType = null;
            string? answer = "";
            var turn = new ClaudeRunner.Turn();
            var sw = Stopwatch.StartNew();
            // The ask is started but not awaited. Its event callback records the session id from
            // the system "init" event and the subtype and text of the "result" event, which the
            // checks read afterwards.
            var asking = runner.AskAsync(folder, "Count slowly from 1 to 500, one number per line.", null, "default", e => {
                var type = Transcripts.Str(e, "type");
                if (type == "system" && Transcripts.Str(e, "subtype") == "init")
                    sessionId = Transcripts.Str(e, "session_id");
                if (type == "result") {
                    resultType = Transcripts.Str(e, "subtype");
                    answer = Transcripts.Str(e, "result");
                }
            }, _ => { }, CancellationToken.None, false, null, tools, AllowAll, null, turn);
            // The four-second wait lets the long counting turn get under way, so the interrupt
            // meets a turn that is really running.
            Task.Delay(4000).Wait();
            ok(turn.InterruptAsync().GetAwaiter().GetResult(), "the running turn takes the interrupt");
            ok(asking.Wait(TimeSpan.FromSeconds(20)), "the ask ends after the interrupt");
            log.AppendLine($"interrupted: {resultType} [{answer}] {sw.Elapsed.TotalSeconds:0.00}s");
            // The stopwatch started before the ask, so this twelve-second limit includes the
            // four-second wait before the interrupt.
            ok(sw.Elapsed < TimeSpan.FromSeconds(12), "it stopped within 12 seconds");
            ok(resultType == "error_during_execution", "the turn ends as interrupted");
            // Interrupting the same turn again must now report false, since the turn has already
            // ended.
            ok(!turn.InterruptAsync().GetAwaiter().GetResult(), "a finished turn has nothing to interrupt");
            ok(sessionId != null, "the session has an id");

            string? second = null;
            // Resumes with the recorded session id and passes no Turn object. A wait longer than
            // 90 seconds is not treated as an error here; it shows up as a null answer that fails
            // the check below.
            runner.AskAsync(folder, "Reply with the single word resumed.", sessionId, "default", e => {
                if (Transcripts.Str(e, "type") == "result")
                    second = Transcripts.Str(e, "result");
            }, _ => { }, CancellationToken.None, false, null, tools, AllowAll, null, null).Wait(TimeSpan.FromSeconds(90));
            log.AppendLine($"second answer: {second}");
            ok(second?.Contains("resumed") ?? false, "the session answers again after the interrupt");
        } catch (Exception e) {
            failed++;
            log.AppendLine("FAIL " + e);
        }
        log.AppendLine(failed != 0 ? $"{failed} failed" : "PASS");
        File.WriteAllText(outFile, log.ToString());
        return failed != 0 ? 1 : 0;
    }

    /// <summary>
    /// Permission callback that answers every request with "allow" and echoes the request's "input"
    /// property back as the updated input. GetProperty throws when that property is absent.
    /// </summary>
    internal static Task<object> AllowAll(System.Text.Json.JsonElement request) =>
        Task.FromResult<object>(new { behavior = "allow", updatedInput = request.GetProperty("input") });

    // --dock-scan checks the transcript reading, the image message and the
    // work index against the real sessions, one PASS/FAIL line each.
    private static int DockScanMain(string outFile) {
        var log = new System.Text.StringBuilder();
        int failed = 0;
        // Same checker as in InterruptMain. An exception still ends the whole scan and is counted
        // as one more failure in the catch below.
        void ok(bool ok, string what) { log.AppendLine((ok ? "PASS " : "FAIL ") + what); if (!ok) failed++; }
        try {
            var sw = Stopwatch.StartNew();
            // The scan is timed twice; the second pass must finish within three seconds, and both
            // passes must return the same count.
            var scan = Transcripts.Scan();
            var first = sw.Elapsed;
            sw.Restart();
            var again = Transcripts.Scan();
            var second = sw.Elapsed;

            // Sizes are divided by 1048576 to print megabytes; for example 52428800 prints 50.0
            // MB.
            log.AppendLine($"session {scan.Count} ({scan.Sum(s => s.Size) / 1048576.0:0.0} MB) first {first.TotalSeconds:0.00}s second {second.TotalSeconds:0.00}s");
            ok(scan.Count > 0, "scanned sessions");
            ok(again.Count == scan.Count, "scan is stable");
            ok(second < TimeSpan.FromSeconds(3), "second scan is fast");
            ok(scan.All(s => s.Title.Length > 0), "view -> title");
            ok(!scan.Any(s => s.Title.StartsWith("<command-")), "view session title is no longer <command-..");
            // Both cases are checked: a command wrapper is stripped down to the text that follows
            // it, and ordinary text passes through unchanged.
            ok(Transcripts.CleanTitle("<command-name>/x</command-name> real text") == "real text" && Transcripts.CleanTitle("a real b") == "a real b", "view clean title");
            var archived = AppSessions.Archived();
            log.AppendLine($"archive {archived.Count} of {scan.Count(s => archived.Contains(s.Id))}");
            ok(archived.Count > 0, "the board's own sessions are counted and kept separate");
            log.AppendLine($"titling {scan.Count(s => !s.Title.EndsWith("…") && s.Title != s.FirstPrompt)} of {scan.Count}");
            foreach (var s in scan.Take(12))
                log.AppendLine($"  {s.LastWrite:MM-dd HH:mm}  {s.FolderName,-40}  {s.Title}");

            // Read the conversation of the largest session, and time it.
            var longest = scan.OrderByDescending(s => s.Size).First();
            sw.Restart();
            var turns = Transcripts.ReadConversation(longest.Path, 600);
            log.AppendLine($"readconversation {longest.Size / 1048576.0:0.0} MB -> {turns.Count} turns, {sw.Elapsed.TotalSeconds:0.00}s [{longest.Title}]");
            ok(turns.Count > 0, "conversation has turns");
            ok(turns.Any(t => t.Who == "You") && turns.Any(t => t.Who == Transcripts.Assistant), "both speakers");
            log.AppendLine("  first five of the end");
            foreach (var t in turns.TakeLast(6)) log.AppendLine($"  {t.Who}: {Transcripts.Shorten(t.Text, 120)}");

            // The sessions that are open right now.
            sw.Restart();
            var running = ClaudeRunner.OpenSessions(scan);
            log.AppendLine($"open {running.Count} {sw.Elapsed.TotalSeconds:0.00}s");
            foreach (var id in running) log.AppendLine("  " + (scan.FirstOrDefault(s => s.Id == id)?.Title ?? id));
            // The background check runs only when STRATUMCODE_BACKGROUND is set to a non-empty
            // session id.
            var background = Environment.GetEnvironmentVariable("STRATUMCODE_BACKGROUND");
            if (!string.IsNullOrEmpty(background))
                ok(running.Contains(background), $"background session {background} is among the open ones");

            // An image is scaled before it is sent, and rides in the user
            // message itself.
            using (var probe = new Bitmap(4000, 100)) {
                var (file, image) = ClaudeRunner.Prepare(probe);
                using var measured = Image.FromStream(new MemoryStream(image));
                ok(file == "image/jpeg" && measured.Width == 1568 && measured.Height == 39,
                    $"an image is measured before it is spent: [{measured.Width}×{measured.Height}]");

                // Two images and one prompt must produce three content blocks, with the image
                // first and the text last at index 2. The first block's base64 data must decode to
                // exactly the prepared bytes.
                var shown = System.Text.Json.JsonDocument.Parse(ClaudeRunner.UserMessage("What does this show?", [(file, image), (file, image)])).RootElement;
                var sent = shown.GetProperty("message").GetProperty("content");
                ok(Transcripts.Str(shown, "type") == "user" && sent.GetArrayLength() == 3
                    && Transcripts.Str(sent[0], "type") == "image"
                    && Convert.FromBase64String(sent[0].GetProperty("source").GetProperty("data").GetString()!).Length == image.Length
                    && Transcripts.Str(sent[2], "text") == "What does this show?",
                    "an image is a block of the user message itself, measured and all");

                // Reading the message back yields one "You" card whose text is the image notice.
                // With an empty prompt, the card instead carries the notice that no words came
                // with the image.
                var cards = Transcripts.TurnsOf(shown).ToList();
                ok(cards.Count == 1 && cards[0].Who == "You" && cards[0].Text == StratumConversation.ImageNotice,
                    "a card is a legible entry by itself — the label a reader sees");
                var bare = Transcripts.TurnsOf(System.Text.Json.JsonDocument.Parse(ClaudeRunner.UserMessage("", [(file, image)])).RootElement).ToList();
                ok(bare.Count == 1 && bare[0].Text == StratumConversation.ImageBackNotice, "an image with no words says it brought none — so ask about the image");
            }

            sw.Restart();
            var total0 = Transcripts.Scan().Count;
            // This is a live call. The subject must be non-empty and on one line, must arrive
            // within 20 seconds, and must leave the session count unchanged.
            var suggestion = new ClaudeRunner().SuggestAsync("Add a thumbnail to the Redo menu item so the curator sees the eleven screens before it runs.", "Choose a turn to redo", CancellationToken.None).GetAwaiter().GetResult();
            log.AppendLine($"suggest {sw.Elapsed.TotalSeconds:0.00}s -> {suggestion ?? "<none>"}");
            ok(suggestion is { Length: > 0 } && !suggestion.Contains('\n'), "the reader makes a subject for an untitled ask");
            ok(sw.Elapsed < TimeSpan.FromSeconds(20), "the suggestion beats an 18-second client timeout");
            ok(Transcripts.Scan().Count == total0, "titling leaves no session behind");

            using (var wrap = new Form { ClientSize = new Size(700, 500), StartPosition = FormStartPosition.Manual, Location = new Point(-3000, -3000), ShowInTaskbar = false }) {
                var view = new StratumConversation { Dock = DockStyle.Fill };
                wrap.Controls.Add(view);
                wrap.Show();
                // Sixty long entries alternate between You and Assistant, so the view has to
                // scroll and wrap.
                var entries = Enumerable.Range(0, 60).Select(i => (i % 2 == 0 ? StratumConversationKind.You : StratumConversationKind.Assistant, $"message {i}: " + string.Join(" ", Enumerable.Repeat("a word of the reader", 20)))).ToList();
                view.SetEntries(entries);
                Application.DoEvents();
                ok(view.Place == null, "placed on the newest message");
                // GoTo(20, 0.5) asks for halfway into entry 20. Narrowing the form to 420 wide
                // re-wraps the text, and the place must stay on that entry, within 0.05 before and
                // 0.1 after.
                view.GoTo(new StratumConversationPlace(20, 0.5));
                var place = view.Place;
                ok(view.Place is { Entry: 20, Into: var half } && Math.Abs(half - 0.5) < 0.05, $"a place names the spot it named: [{view.Place}]");
                wrap.ClientSize = new Size(420, 500);
                Application.DoEvents();
                ok(view.Place is { Entry: 20, Into: var held } && Math.Abs(held - 0.5) < 0.1, $"narrowing held it on the message: [{view.Place}]");
                // The place saved before narrowing is reused after dropping the first five
                // entries, so entry 20 must now be named 15.
                view.SetEntries(entries.Skip(5)); view.GoTo(place);
                ok(view.Place is { Entry: 15 }, $"after 5 turns the same place named the same message: [{view.Place}]");
                // Scrolling to the end clears the place back to null, the same state a fresh view
                // starts in.
                view.ScrollToEnd();
                ok(view.Place == null, "cleared with the name");
            }
            // The index is built in a temp file, not the real one. Saving it twice leaves a .bak
            // beside it, and both files are deleted once the checks finish.
            var indexPath = Path.Combine(Path.GetTempPath(), "StratumCode-paths");
            var paths = new WorkIndex();
            var pathThread = new WorkThread { Name = "Transcript tests", State = ThreadState.WaitingOnYou };
            paths.Areas.Add(new WorkArea { Name = "CodeRadar rename", Products = { new WorkProduct { Name = "StratumCode", Threads = { pathThread } } } });
            // The thread is assigned to the first scanned session's id; assigning null to that id
            // later must remove the link.
            paths.Assign(scan[0].Id, pathThread);
            paths.Save(indexPath); paths.Save(indexPath);
            var loaded = WorkIndex.Load(indexPath);
            ok(loaded.ThreadOf(scan[0].Id)?.Name == "Transcript tests", "thread recorded");
            ok(loaded.Threads.First().State == ThreadState.WaitingOnYou, "reader state persisted");
            loaded.Assign(scan[0].Id, null);
            ok(loaded.ThreadOf(scan[0].Id) == null, "plain chat clears it");
            File.Delete(indexPath); File.Delete(indexPath + ".bak");

            var find = ClaudeRunner.Find();
            // Copies whose version can't be parsed, the found one too, count as 0.0. The check passes when nothing is
            // nearby or nothing is found; otherwise the found copy must be at least as new as the
            // newest nearby one.
            var nearby = ClaudeRunner.AppCopies().Append(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "bin", "claude.exe"))
                .Where(File.Exists).Select(p => Version.TryParse(ClaudeRunner.VersionOf(p), out var v) ? v : new Version(0, 0)).ToList();
            // Example: with nearby versions 1.2 and 1.5, a found copy at 1.5 passes and one at 1.4
            // fails.
            var newest = nearby.Count == 0 || find == null || (Version.TryParse(ClaudeRunner.VersionOf(find), out var found) ? found : new Version(0, 0)) >= nearby.Max();
            ok(newest, $"finds {find} ({(find == null ? "" : ClaudeRunner.VersionOf(find))}), nearby [{string.Join(" ", nearby)}]");
        } catch (Exception e) {
            log.AppendLine("FAIL " + e);
            failed++;
        }
        // Every mode ends the same way: a summary line, the log written to the output file, and an
        // exit code of 1 on any failure.
        log.AppendLine(failed != 0 ? $"{failed} failed" : "PASS");
        File.WriteAllText(outFile, log.ToString());
        return failed != 0 ? 1 : 0;
    }
}
