/*
 * Checks the @-mention popup: items built from a git repository's files or from a walk of a plain
 * folder, changed files first, the Rank order, previews, and Resolve turning a typed mention into
 * a full path and line.
 */
using System.IO;
using Lorledor.Work;
using static StratumCode.Tests.TestEnv;

namespace StratumCode.Tests;

/// <summary>@-file mentions (Mentions.cs): the popup rows from a git listing or a folder walk, ranking and resolving.</summary>
public class MentionsTests
{
    static string Project()
    {
        // Commits three files, one with a space in its name, then edits src/ab.cs so that it shows
        // as modified.
        var repo = Repo();
        Directory.CreateDirectory(Path.Combine(repo, "src"));
        File.WriteAllText(Path.Combine(repo, "src", "b.cs"), "class B {}\n");
        File.WriteAllText(Path.Combine(repo, "src", "ab.cs"), "class AB {}\n");
        File.WriteAllText(Path.Combine(repo, "my notes.md"), "notes\n");
        Commit(repo, "files");
        File.WriteAllText(Path.Combine(repo, "src", "ab.cs"), "class AB { }\n");
        return repo;
    }

    [Fact]
    public void FileItemsPutChangedFilesFirstThenRankByName()
    {
        var repo = Project();
        File.WriteAllText(Path.Combine(repo, "src", "new.cs"), "");

        var bare = Mentions.FileItems(repo, "");
        // With nothing typed, the modified ab.cs comes first, a folder gets its own row ending in
        // a slash, and a path with a space is quoted.
        Assert.Equal("@src/ab.cs", bare[0].Insert);
        Assert.Contains(bare, i => i.Insert == "@src/" && i.Label == "src/");
        Assert.Contains(bare, i => i.Insert == "@\"my notes.md\"");

        var typed = Mentions.FileItems(repo, "b.cs");
        // b.cs, whose name starts with the text, ranks above ab.cs, whose name only contains it.
        Assert.Equal(new[] { "@src/b.cs", "@src/ab.cs" }, typed.Select(i => i.Insert));
        Assert.Equal("src", typed[0].Hint);
        Assert.Equal("class B {}\n", typed[0].Preview!());
        // The untracked new.cs is still listed, and a missing folder gives no items rather than an
        // error.
        Assert.Equal("@src/new.cs", Mentions.FileItems(repo, "new").Single().Insert);
        Assert.Empty(Mentions.FileItems(Path.Combine(repo, "missing"), ""));
    }

    [Fact]
    public void FileItemsOfASubfolderPutItsOwnChangedFilesFirst()
    {
        var repo = Project();
        File.WriteAllText(Path.Combine(repo, "a.txt"), "changed\n");

        var bare = Mentions.FileItems(Path.Combine(repo, "src"), "");
        // a.txt lies outside src, so only src's own modified ab.cs goes first, and its paths are
        // relative to src.
        Assert.Equal(new[] { "@ab.cs", "@b.cs" }, bare.Select(i => i.Insert));
        Assert.Equal("modified", bare[0].Description);
    }

    [Fact]
    public void RankPrefersNameStartThenNameThenPathThenLettersInOrder()
    {
        // Lower is better: 0 when the name starts with the text, 1 when the name contains it, 2
        // when a folder in the path does, 3 when the letters appear in order, as w, m, c and s in
        // Work/Mine.cs, and 9 for no match.
        Assert.Equal(new[] { 0, 1, 2, 3, 9 }, new[] { "src/Mentions.cs", "src/AllMentions.cs", "mentions/x.cs", "Work/Mine.cs", "a.txt" }
            .Select(p => Mentions.Rank(p, p == "Work/Mine.cs" ? "wmcs" : "mentions")));
        // The trailing slash is ignored when finding a folder's name, so to matches the start of
        // tools.
        Assert.Equal(0, Mentions.Rank("src/tools/", "to"));
    }

    [Fact]
    public void ResolveFindsPathsWithLinesAndByTheirTail()
    {
        var repo = Project();
        var b = Path.Combine(repo, "src", "b.cs");

        // A :12 suffix becomes the line, a leading slash counts from the project root, quotes are
        // dropped, a bare name is found by the tail of its path, and a name found nowhere gives
        // null.
        Assert.Equal((b, 12), Mentions.Resolve(repo, "b.cs:12"));
        Assert.Equal((b, 0), Mentions.Resolve(repo, "/src/b.cs"));
        Assert.Equal((Path.Combine(repo, "my notes.md"), 0), Mentions.Resolve(repo, "\"my notes.md\""));
        Assert.Null(Mentions.Resolve(repo, "c.cs"));
    }

    [Fact]
    public void FoldersOutsideGitAreWalkedSkippingBuildFolders()
    {
        var folder = NewDir("plain");
        Directory.CreateDirectory(Path.Combine(folder, "node_modules", "x"));
        Directory.CreateDirectory(Path.Combine(folder, "docs"));
        File.WriteAllText(Path.Combine(folder, "node_modules", "x", "index.js"), "");
        File.WriteAllText(Path.Combine(folder, "docs", "guide.md"), "");
        // 2000 zero bytes make a binary file, previewed by size as 1 KB, so the size is rounded
        // down.
        File.WriteAllBytes(Path.Combine(folder, "logo.bin"), new byte[2000]);

        // node_modules is skipped.
        Assert.Equal(new[] { "@docs/", "@docs/guide.md", "@logo.bin" }, Mentions.FileItems(folder, "").Select(i => i.Insert));
        Assert.Equal("(binary, 1 KB)", Mentions.PreviewOf(Path.Combine(folder, "logo.bin")));
        // A folder's preview lists its entries, here guide.md.
        Assert.Equal("guide.md", Mentions.PreviewOf(Path.Combine(folder, "docs")));
    }
}
