using System.Text.Json;
using Lorledor.UI;

namespace Lorledor.Work;

/// <summary>
/// The data the site's screenshots are taken over: conversations under real folders,
/// stored the way the shell reads them, so the pictures it publishes show what this shell
/// does rather than a mock-up of it.
///
/// It builds two git repositories and the work index that groups them under a folder of its
/// own, and the conversations held over them in the CLI's projects folder. Each build
/// replaces the last, so nothing of anyone's other work is touched.
/// </summary>
internal static class SiteDemo
{
    /// <summary>The session the screenshots centre on.</summary>
    public static string MainSession { get; private set; } = "";

    /// <summary>Builds the demo under <paramref name="home"/> and returns the main repository's folder.</summary>
    public static string Build(string home)
    {
        // These helpers build content blocks in the shape the transcript stores; Result's
        // tool_use_id must equal the id given to the matching Use.
        object Text(string s) => new Dictionary<string, object?> { ["type"] = "text", ["text"] = s };

        object Use(string id, string name, Dictionary<string, object?> input) => new Dictionary<string, object?> { ["type"] = "tool_use", ["id"] = id, ["name"] = name, ["input"] = input };

        object[] Result(string id, string content) => ["user", new object[] { new Dictionary<string, object?> { ["type"] = "tool_result", ["tool_use_id"] = id, ["content"] = content } }];

        object[] Ask(string s) => ["user", s];

        // Only this folder is wiped, so a wrong home would be deleted wholesale.
        if (Directory.Exists(home))
        {
            // git writes its object files read-only, and Directory.Delete fails on those
            foreach (var f in Directory.EnumerateFiles(home, "*", SearchOption.AllDirectories))
            {
                File.SetAttributes(f, FileAttributes.Normal);
            }
            Directory.Delete(home, recursive: true);
        }
        var repo = Path.Combine(home, "repos", "horizon-ops");
        var notesRepo = Path.Combine(home, "repos", "vault-notes");
        Directory.CreateDirectory(Path.Combine(repo, "api"));
        Directory.CreateDirectory(Path.Combine(repo, "web"));
        Directory.CreateDirectory(notesRepo);

        var report = Path.Combine(repo, "api", "order_report.py");
        var reportText = """
            def failed_orders(orders):
                # Orders that did not go through, largest first.
                failed = [o for o in orders if o["status"] != "confirmed"]
                failed.sort(key=lambda o: o["total"], reverse=True)
                return failed
            """;
        File.WriteAllText(report, reportText);
        File.WriteAllText(Path.Combine(repo, "api", "health.py"), """
            def health():
                return {"status": "ok"}
            """);
        File.WriteAllText(Path.Combine(repo, "status.html"), "<h1>Status</h1>\n");
        File.WriteAllText(Path.Combine(notesRepo, "runbook.md"), "# On-call runbook\n");

        // Real git repositories with a committed state plus edits in flight, so the work
        // view reads genuine changes.
        Worktrees.Git(repo, "init", "-q", "-b", "main");
        // The identity is passed per command with -c, so the commit does not depend on any git
        // configuration on the machine.
        Worktrees.Git(repo, "-c", "user.name=Maya", "-c", "user.email=maya@example.com", "add", ".");
        Worktrees.Git(repo, "-c", "user.name=Maya", "-c", "user.email=maya@example.com",
            "commit", "-q", "-m", "Order status report");
        // vault-notes gets no commit, so its runbook stays untracked.
        Worktrees.Git(notesRepo, "init", "-q", "-b", "main");
        // Rewriting the file after the commit leaves it modified against HEAD. log_module.py,
        // written below, is new and untracked, so the work view has both kinds of change.
        File.WriteAllText(report, """
            def failed_orders(orders):
                # Orders that did not go through, largest first.
                failed = [o for o in orders if o["status"] != "confirmed"]
                failed.sort(key=lambda o: o["total"], reverse=True)
                return failed

            def failed_summary(orders):
                failed = failed_orders(orders)
                total = sum(o["total"] for o in failed)
                return f"{len(failed)} failed, {total} total"
            """);
        var logModule = Path.Combine(repo, "web", "log_module.py");
        var logText = """
            import logging

            def get_logger(name):
                logger = logging.getLogger(name)
                logger.addHandler(logging.FileHandler("orders.log"))
                return logger
            """;
        File.WriteAllText(logModule, logText);

        // Conversations are stored as the CLI stores them: a folder per project with one
        // transcript per session. The titles carry the rename line, exactly as the
        // transcripts in use do.
        var projects = Transcripts.Root;
        // Drive, separators and dots all become dashes, e.g. C:\demo\repos\horizon-ops becomes
        // C--demo-repos-horizon-ops (and /tmp/demo/repos/horizon-ops -tmp-demo-repos-horizon-ops).
        string ProjectOf(string folder) => Path.Combine(projects, folder.Replace("\\", "-").Replace("/", "-").Replace(":", "-").Replace(".", "-"));
        // An earlier build's conversations go with the folders they were held over.
        if (Directory.Exists(projects))
            foreach (var old in Directory.GetDirectories(projects, Path.GetFileName(ProjectOf(home)) + "-*"))
                Directory.Delete(old, recursive: true);
        string Session(WorkThread thread, string folder, string title, DateTime when, List<object[]> turns)
        {
            var identity = Guid.NewGuid().ToString();
            var dir = ProjectOf(folder);
            Directory.CreateDirectory(dir);
            var file = Path.Combine(dir, identity + ".jsonl");
            var lines = new List<string>();
            var at = when;
            foreach (var turn in turns)
            {
                // Each turn is stamped 40 s after the one before it, the first 40 s after when.
                // The main session's 16 turns end 640 s in, about 14 minutes before now.
                at = at.AddSeconds(40);
                // Any role other than "assistant" is written as a user message, tool results
                // included.
                var who = (string)turn[0];
                lines.Add(JsonSerializer.Serialize(new Dictionary<string, object?>
                {
                    ["type"] = who,
                    ["cwd"] = folder,
                    ["sessionId"] = identity,
                    ["timestamp"] = at.ToUniversalTime().ToString("o"),
                    ["gitBranch"] = "main",
                    ["message"] = who == "assistant"
                        ? new Dictionary<string, object?> { ["role"] = "assistant", ["model"] = "demo-model", ["content"] = turn[1] }
                        : new Dictionary<string, object?> { ["role"] = "user", ["content"] = turn[1] },
                }));
            }
            // The title line comes after every turn and has no timestamp of its own.
            lines.Add(JsonSerializer.Serialize(new Dictionary<string, object> { ["type"] = "custom-title", ["customTitle"] = title, ["sessionId"] = identity }));
            File.WriteAllLines(file, lines);
            // The file's write time is set to the last turn, so sorting by file time agrees with
            // the transcript.
            File.SetLastWriteTime(file, at);
            // This must run before index.Save below, or the saved threads list no sessions.
            thread.Sessions.Add(identity);
            return identity;
        }

        // Local time, turned to UTC only when each timestamp is written.
        var now = DateTime.Now;
        var index = new WorkIndex();
        var threadA = Demo("Order reporting", repo, ThreadState.InProgress);
        var threadB = Demo("Logging", repo, ThreadState.InProgress);
        var threadC = Demo("Load demo", repo, ThreadState.Finished);
        var threadD = Demo("Backup job", notesRepo, ThreadState.InProgress);
        index.Areas.Add(new() { Name = "Order Reporting", Products = { new() { Name = "horizon-ops", Threads = { threadA, threadB, threadC } } } });
        index.Areas.Add(new() { Name = "Channel Backup", Products = { new() { Name = "vault-notes", Threads = { threadD } } } });

        MainSession = Session(threadA, repo, "Failed orders report", now.AddMinutes(-25),
        [
            Ask("Where is the failed orders report?"),
            Act(Text("Reading the report module"), Use("read", "Read", new() { ["file_path"] = report })),
            Result("read", reportText),
            Act(Text("Adding the summary function"), Use("edit", "Edit", new() { ["file_path"] = report, ["old_string"] = "    return failed", ["new_string"] = "    return failed\n\ndef failed_summary(orders):\n    failed = failed_orders(orders)\n    total = sum(o[\"total\"] for o in failed)\n    return f\"{len(failed)} failed, {total} total\"" })),
            Result("edit", "The file api/order_report.py has been updated."),
            Act(Text("Done.")),
            Ask("Where is the logging module from earlier?"),
            Act(Use("write", "Write", new() { ["file_path"] = logModule, ["content"] = logText })),
            Result("write", "The file web/log_module.py has been created."),
            Act(Use("test", "Bash", new() { ["command"] = "python -m pytest -q", ["description"] = "Run the tests" })),
            Result("test", "4 passed"),
            Act(Text("It is back in web/log_module.py, and the tests pass.")),
            Ask("Which files use the summary?"),
            Act(Use("search", "Grep", new() { ["pattern"] = "failed_summary", ["path"] = repo })),
            Result("search", "api/order_report.py"),
            Act(Text("Only api/order_report.py so far.")),
        ]);
        Session(threadA, repo, "Orders reporting in the horizon-ops repository", now.AddHours(-3),
        [Ask("Where did we leave the failed orders report?"), Act(Text("It lives in the horizon-ops repository."))]);
        Session(threadB, repo, "Logging the work to a file", now.AddDays(-1),
        [Ask("Is there a log file yet?"), Act(Text("Not yet; the handler writes to it from the next deploy."))]);
        Session(threadC, repo, "Flask demo for the load test", now.AddDays(-4),
        [Ask("Where is the HTTP demo?"), Act(Text("The same repository, behind the trigger run command."))]);
        Session(threadD, notesRepo, "Backup job", now.AddDays(-2),
        [Ask("How does the notes sync work?"), Act(Text("A job posts each change to the notes channel."))]);

        // Save is handed a path inside this folder, so the folder is created first.
        Directory.CreateDirectory(Path.Combine(home, WorkIndex.Folder));
        index.Save(Path.Combine(home, WorkIndex.Folder, WorkIndex.FileName));
        return repo;
    }

    internal static WorkThread Demo(string name, string folder, ThreadState state = ThreadState.InProgress) => new() { Name = name, Folder = folder, State = state };

    /// <summary>
    /// Same [role, content] pair as Ask and Result, with the content being a block array.
    /// </summary>
    internal static object[] Act(params object[] parts) => ["assistant", parts];
}
