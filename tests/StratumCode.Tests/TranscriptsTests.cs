/*
 * Writes .jsonl transcripts with TestEnv's builders and checks what Transcripts reads from them.
 * That covers scan order, titles and folders, a conversation's turns, whether a session is still
 * working, the context size of its last reply, and short labels for folders and tool calls. Each
 * transcript is a separate file, so tests filter Transcripts.Scan's shared results down to their
 * own files by path.
 */
using System.IO;
using System.Text.Json;
using Lorledor.Work;
using static StratumCode.Tests.TestEnv;

namespace StratumCode.Tests;

/// <summary>Transcript scanning, titles and reading (Transcripts.cs) over .jsonl files the test writes.</summary>
public class TranscriptsTests
{
    [Fact]
    public void ScanListsTitledSessionsNewestFirst()
    {
        var older = Transcript("-src-app", User("Fix the login page\nplease"), Assistant([Text("Done.")]));
        var newer = Transcript("-src-app", User("Something"),
            new { type = "custom-title", customTitle = "<b>Deploy</b> the fix" });
        var untitled = Transcript("-src-app", Assistant([Text("nobody asked")]));
        // Moving the older file's write time an hour back puts newer ahead of it in the scan.
        File.SetLastWriteTimeUtc(older, DateTime.UtcNow.AddHours(-1));

        var found = Transcripts.Scan();
        var mine = found.Where(s => s.Path == older || s.Path == newer || s.Path == untitled).ToList();

        // untitled has no user prompt and no title, so the scan leaves it out.
        Assert.Equal(new[] { newer, older }, mine.Select(s => s.Path));
        // Markup is stripped from a custom title, and a prompt's newline becomes a space.
        Assert.Equal("Deploy the fix", mine[0].Title);
        Assert.Equal("Fix the login page please", mine[1].Title);
        Assert.Equal("/src/app", mine[1].Cwd);
        Assert.Equal("main", mine[1].Branch);
        Assert.Equal(Path.GetFileNameWithoutExtension(older), mine[1].Id);
        // a second scan answers from the cache and gives the same list
        Assert.Equal(mine.Select(s => s.Title), Transcripts.Scan().Where(s => s.Path == older || s.Path == newer).Select(s => s.Title));
    }

    [Fact]
    public void TitleSkipsMetaAndHarnessPromptsAndPrefersAiTitleOverPrompt()
    {
        // Meta entries, command-name wrappers and Caveat messages are skipped when finding the
        // first prompt, and an ai-title entry wins over the prompt as the title.
        var path = Transcript("-titles",
            User("an injected reminder", meta: true),
            User("<command-name>/clear</command-name>"),
            User("Caveat: the messages below"),
            User(new[] { Text("Write the report") }),
            new { type = "ai-title", aiTitle = "Report writing" });
        var info = Session(path);
        Assert.Equal("Report writing", info.Title);
        Assert.Equal("Write the report", info.FirstPrompt);

        // A 100-character prompt becomes 80 characters plus an ellipsis, and a transcript whose
        // only prompt is harness-wrapped reads as null.
        Assert.Equal(new string('x', 80) + "…", Session(Transcript("-titles", User(new string('x', 100)))).Title);
        Assert.Null(Transcripts.Read(new FileInfo(Transcript("-titles", User("<only harness>")))));
    }

    [Fact]
    public void TitlesAppendedPastTheHeadAreFoundInTheTail()
    {
        // 1300 lines of 1000 characters push the file past 1 MiB, so the custom title at the end
        // lies beyond the head of the file.
        var filler = Enumerable.Range(0, 1300).Select(_ => Assistant([Text(new string('z', 1000))])).ToArray();
        var path = Transcript("-long", [User("Start the long job"), .. filler, new { type = "custom-title", customTitle = "Long job" }]);
        Assert.True(new FileInfo(path).Length > 1024 * 1024);
        Assert.Equal(("Long job", "Start the long job"), (Session(path).Title, Session(path).FirstPrompt));
    }

    [Fact]
    public void ReadConversationGivesTurnsWithToolResultsFolded()
    {
        var path = Transcript("-conv",
            User("Make a page"),
            User("hidden reminder", meta: true),
            Assistant([Text("Writing it."), ToolUse("t1", "Write", new { file_path = "/src/app/web/index.html", content = "<p>hi</p>" })], "tool_use"),
            User(new[] { ToolResult("t1", "File created") }),
            Assistant([Text("Done.")]));

        var turns = Transcripts.ReadConversation(path);

        // The meta entry is dropped, and the tool result gets no turn of its own.
        Assert.Equal(new[] { "You", "Claude", "Tool", "Claude" }, turns.Select(t => t.Who));
        // The tool turn shows the file's leaf name after the tool name.
        Assert.Equal("Write — index.html", turns[2].Text);
        Assert.Equal("t1", turns[2].Id);
        Assert.Equal("Write", turns[2].Name);
        Assert.Equal("claude-opus-4-7", turns[1].Model);
        // the result is folded into the tool turn's detail, not a turn of its own
        var alone = Transcripts.ReadConversation(Transcript("-conv", Assistant([ToolUse("t2", "Read", new { })], "tool_use")));
        // The same tool with no result has a shorter detail, which shows the result text was
        // folded in.
        Assert.True(turns[2].Detail!.Length > alone[0].Detail!.Length);
        // over the budget, the newest turns are kept
        Assert.Equal(new[] { "Claude", "Tool", "Claude" }, Transcripts.ReadConversation(path, 3).Select(t => t.Who));
    }

    [Fact]
    public void PicturesAreNotedOnThePrompt()
    {
        // Images in a prompt are counted into a bracketed note above its text, and a single image
        // reads as [Pasted image].
        var image = new { type = "image", source = new { type = "base64", media_type = "image/png", data = "AA==" } };
        var turns = Transcripts.ReadConversation(Transcript("-pics",
            User(new object[] { image, image, Text("What is this?") }), User(new object[] { image })));
        Assert.Equal(new[] { "[2 pasted images]\nWhat is this?", "[Pasted image]" }, turns.Select(t => t.Text));
    }

    [Fact]
    public void WorkingFollowsTheNewestTurn()
    {
        // A session is working when its newest turn is a user prompt, or an assistant turn stopped
        // for a tool or with no stop reason. A finished reply or a Caveat entry is not working,
        // and a missing file gives null.
        Assert.True(Transcripts.Working(Transcript("-w", User("go"))));
        Assert.True(Transcripts.Working(Transcript("-w", User("go"), Assistant([Text("reading")], "tool_use"))));
        Assert.True(Transcripts.Working(Transcript("-w", User("go"), Assistant([Text("typing")], null))));
        Assert.False(Transcripts.Working(Transcript("-w", User("go"), Assistant([Text("done")]))));
        Assert.False(Transcripts.Working(Transcript("-w", User("Caveat: local command"))));
        Assert.Null(Transcripts.Working(Path.Combine(Root, "missing.jsonl")));
    }

    [Fact]
    public void LastContextAddsInputAndCacheTokensOfTheLastResponse()
    {
        object Reply(int input) => new
        {
            type = "assistant", isApiErrorMessage = false,
            message = new
            {
                model = "claude-sonnet-4-6", content = Array.Empty<object>(),
                usage = new { input_tokens = input, cache_read_input_tokens = 45000, cache_creation_input_tokens = 800, output_tokens = 99 },
            },
        };
        // Context is input plus cache read plus cache creation from the last reply with usage:
        // 1200 + 45000 + 800 = 47000. The trailing entry with empty usage is passed over, and a
        // transcript with no reply gives null.
        var path = Transcript("-ctx", User("hi"), Reply(10), Reply(1200), new { type = "assistant", isApiErrorMessage = false, message = new { usage = new { } } });
        Assert.Equal((47000L, "claude-sonnet-4-6"), Transcripts.LastContext(path));
        Assert.Null(Transcripts.LastContext(Transcript("-ctx", User("hi"))));
    }

    [Fact]
    public void FriendlyFolderNamesWorktreesAndShortLeaves()
    {
        // A path under .claude\worktrees shows as the repository leaf plus the worktree name. A
        // short leaf such as web keeps its parent, a trailing slash is ignored, and a blank path
        // reads as Chat.
        Assert.Equal("app (fix-x)", Transcripts.FriendlyFolder(@"C:\src\app\.claude\worktrees\fix-x"));
        Assert.Equal("repos/web", Transcripts.FriendlyFolder("/home/me/repos/web/"));
        Assert.Equal("billing", Transcripts.FriendlyFolder("/home/me/billing"));
        Assert.Equal("Chat", Transcripts.FriendlyFolder(" "));
    }

    [Fact]
    public void ToolLineShowsTheToolAndItsFirstMeaningfulInput()
    {
        JsonElement Block(string json) => JsonDocument.Parse(json).RootElement;
        // The mcp__files__ prefix is dropped from the name and a file path shows as its leaf. Bash
        // shows its command rather than its description, and an empty pattern leaves only the name
        // and the dash.
        Assert.Equal("read — notes.md", Transcripts.ToolLine(Block("""{"name":"mcp__files__read","input":{"file_path":"/a/b/notes.md","pattern":"x"}}""")));
        Assert.Equal("Bash — ls -la", Transcripts.ToolLine(Block("""{"name":"Bash","input":{"description":"list","command":"ls -la"}}""")));
        Assert.Equal("Glob —", Transcripts.ToolLine(Block("""{"name":"Glob","input":{"pattern":""}}""")));
    }
}
