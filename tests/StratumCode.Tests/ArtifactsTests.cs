/*
 * Checks that Artifacts.Read rebuilds each page file's versions from the tool calls in a
 * transcript, followed by the file as it now is on disk, and that Artifacts.Restore writes a
 * chosen version back. Each test writes a transcript, sets the disk state that follows it, then
 * compares the versions' tools, contents, notes and labels.
 */
using System.IO;
using Lorledor.Work;
using static StratumCode.Tests.TestEnv;

namespace StratumCode.Tests;

/// <summary>Artifact versions rebuilt from the Write/Edit calls in transcripts (Artifacts.cs).</summary>
public class ArtifactsTests
{
    // A call as the CLI writes it, then its result; a call counts once answered, and not when the answer is an error.
    static object[] Call(string id, string name, object input, bool failed = false, string at = "2026-01-02T10:00:05Z") =>
        [Assistant([ToolUse(id, name, input)], "tool_use", at), User(new[] { new { type = "tool_result", tool_use_id = id, content = "done", is_error = failed } })];

    /// <summary>
    /// The first Write gives a relative path and CRLF text, yet the version carries the full path
    /// and LF text. Only one artifact comes back, so notes.txt isn't treated as a page and the
    /// failed m5 write adds nothing.
    /// </summary>
    [Fact]
    public void VersionsFollowEachWriteAndEditThenTheDisk()
    {
        var folder = NewDir("site");
        var page = Path.Combine(folder, "index.html");
        var path = Transcript("-site", [User("make a page", folder),
            .. Call("m1", "Write", new { file_path = "index.html", content = "<p>one</p>\r\n<p>two</p>" }, at: "2026-01-02T10:00:01Z"),
            .. Call("m2", "Edit", new { file_path = page, old_string = "one", new_string = "1" }, at: "2026-01-02T10:00:02Z"),
            .. Call("m3", "MultiEdit", new { file_path = page, edits = new object[] { new { old_string = "two", new_string = "2" }, new { old_string = "p>", new_string = "b>", replace_all = true } } }, at: "2026-01-02T10:00:03Z"),
            .. Call("m4", "Write", new { file_path = Path.Combine(folder, "notes.txt"), content = "not a page" }),
            .. Call("m5", "Write", new { file_path = Path.Combine(folder, "gone.html"), content = "x" }, failed: true)]);
        // The disk gains a line after the last edit, so a fourth version with tool Now follows the
        // three from calls.
        File.WriteAllText(page, "<b>1</b>\n<b>2</b>\n<!-- by hand -->");

        var all = Artifacts.Read([Session(path)]);

        var a = Assert.Single(all);
        Assert.Equal(page, a.Path);
        Assert.Equal(new[] { "Write", "Edit", "MultiEdit", "Now" }, a.Versions.Select(v => v.Tool));
        // Trace: Write gives <p>one</p> and <p>two</p>; Edit turns one into 1; MultiEdit turns two
        // into 2 and then every p> into b>, giving <b>1</b> and <b>2</b>.
        Assert.Equal(new[] { "<p>one</p>\n<p>two</p>", "<p>1</p>\n<p>two</p>", "<b>1</b>\n<b>2</b>" }, a.Versions.Take(3).Select(v => v.Content));
        Assert.Equal(new[] { "Wrote the whole file", "One edit", "2 edits at once" }, a.Versions.Take(3).Select(v => v.Note));
        // Made counts the three call versions, while the disk version is still labelled v4.
        Assert.Equal((3, "v4"), (a.Made, a.Versions[3].Label));
    }

    [Fact]
    public void WithoutAWriteTheOriginalIsWalkedBackFromDisk()
    {
        var folder = NewDir("walk");
        var page = Path.Combine(folder, "a.svg");
        // The disk holds <svg>new</svg> and the only call replaced old with new, so undoing that
        // replacement gives the original <svg>old</svg>.
        File.WriteAllText(page, "<svg>new</svg>");
        var path = Transcript("-walk", [.. Call("m1", "Edit", new { file_path = page, old_string = "old", new_string = "new" }),
            .. Call("m2", "Edit", new { file_path = Path.Combine(folder, "b.htm"), old_string = "x", new_string = "" })]);
        File.WriteAllText(Path.Combine(folder, "b.htm"), "y");

        var all = Artifacts.Read([Untitled(path, folder)]);
        var a = all.Single(x => x.Name == "a.svg");
        Assert.Equal(new[] { ("Original", "<svg>old</svg>"), ("Edit", "<svg>new</svg>") }, a.Versions.Select(v => (v.Tool, v.Content)));
        Assert.Equal("The original, before Work began", a.Versions[0].Label);
        // an edit that removed text can't be walked back: the original is unseen
        var b = all.Single(x => x.Name == "b.htm");
        Assert.Equal(new[] { ("Original", (string?)null), ("Edit", "y") }, b.Versions.Select(v => (v.Tool, v.Content)));
    }

    // An edit-only transcript has no prompt to title it, so its session is made by hand.
    static SessionInfo Untitled(string path, string cwd) => new(Path.GetFileNameWithoutExtension(path), path, cwd, "", "t", "", DateTime.Now, DateTime.Now, 0, "");

    [Fact]
    public void RestoreBacksUpTheCurrentFileAndKeepsItsLineEnds()
    {
        var page = Path.Combine(NewDir("restore"), "page.html");
        // The file on disk uses CRLF, so the LF text of the version must come back written with
        // CRLF.
        File.WriteAllText(page, "now\r\nhere");
        var a = new Artifact(page);
        var v = new ArtifactVersion(1, DateTime.Now, "Write", "s", "old\ntext", "");

        // Null means the restore worked; the text it overwrote is first copied to a before-restore
        // file in CopyFolder.
        Assert.Null(Artifacts.Restore(a, v));

        Assert.Equal("old\r\ntext", File.ReadAllText(page));
        var backup = Assert.Single(Directory.GetFiles(Artifacts.CopyFolder(page), "before-restore-*.html"));
        Assert.Equal("now\r\nhere", File.ReadAllText(backup));
        // A version without content is refused with a message, and CopyFolder gives the same
        // folder whatever the letter case of the path.
        Assert.Equal("There's no stored text for that version", Artifacts.Restore(a, v with { Content = null }));
        Assert.Equal(Artifacts.CopyFolder(page), Artifacts.CopyFolder(page.ToUpperInvariant()));
    }
}
