/*
 * Puts the conversation view, its chapter list, the code view and the completion popup into small
 * off-screen windows and drives them through their public members. Window shows the control and
 * pumps messages once, so layout has run before anything is measured. After each step the tests
 * read back the scroll place, find counts, current chapter or line state. The code view test loads
 * a temporary file and deletes it in finally. The completion test types through the box's
 * selection, so its change handling runs as it would for keystrokes.
 */
using Lorledor.UI;

namespace StratumCode.Tests;

/// <summary>The conversation, its chapters, the code view and completion, shown in a window as the program shows them (needs Xvfb).</summary>
[Collection("cli")]
public class UiConversationTests
{
    /// <summary>
    /// Sixty entries alternate You and Assistant, each with twenty repeated phrases, so they wrap
    /// over several lines, the view can scroll, and narrowing forces a rewrap.
    /// </summary>
    private static readonly List<(StratumConversationKind, string)> Sixty = Enumerable.Range(0, 60)
        .Select(i => (i % 2 == 0 ? StratumConversationKind.You : StratumConversationKind.Assistant, $"message {i}: " + string.Join(" ", Enumerable.Repeat("a word of the reader", 20))))
        .ToList();

    private static Form Window(Control c, int width = 700, int height = 500)
    {
        // Placed at -3000,-3000 and kept off the taskbar, so the window has a real size without
        // appearing on screen.
        var f = new Form { ClientSize = new Size(width, height), StartPosition = FormStartPosition.Manual, Location = new Point(-3000, -3000), ShowInTaskbar = false };
        f.Controls.Add(c);
        f.Show();
        // One pump lets the form lay out its child before the caller reads sizes or places.
        Application.DoEvents();
        return f;
    }

    [Fact]
    public void PlaceHoldsAcrossNarrowingAndDroppedEntries()
    {
        var view = new StratumConversation { Dock = DockStyle.Fill };
        using var f = Window(view);
        view.SetEntries(Sixty);
        Application.DoEvents();
        // Place is null right after loading, as it is again after ScrollToEnd at the end of the
        // test.
        Assert.Null(view.Place);
        view.GoTo(new StratumConversationPlace(20, 0.5));
        var place = view.Place;
        // A place is an entry index and a fraction into that entry; GoTo(20, 0.5) must read back
        // within 0.05 of halfway.
        Assert.True(place is { Entry: 20, Into: var half } && Math.Abs(half - 0.5) < 0.05, $"{place}");
        // Narrowing to 420 pixels rewraps every entry, yet entry 20 and a fraction within 0.1 of
        // half must be kept.
        f.ClientSize = new Size(420, 500);
        Application.DoEvents();
        Assert.True(view.Place is { Entry: 20, Into: var held } && Math.Abs(held - 0.5) < 0.1, $"{view.Place}");
        // With the first five entries dropped, the saved place for entry 20 lands on index 15, the
        // same message at its new position.
        view.SetEntries(Sixty.Skip(5));
        view.GoTo(place);
        Assert.Equal(15, view.Place?.Entry);
        view.ScrollToEnd();
        Assert.Null(view.Place);
    }

    [Fact]
    public void FindCountsMatchesWithCaseAndWraps()
    {
        var view = new StratumConversation { Dock = DockStyle.Fill };
        using var f = Window(view);
        // In any case "alpha" matches three times, twice in the first entry and once as ALPHA;
        // with MatchCase on, only the lower-case one counts.
        view.SetEntries([(StratumConversationKind.You, "Alpha and alpha"), (StratumConversationKind.Assistant, "no match"), (StratumConversationKind.Assistant, "ALPHA")]);
        var changes = 0;
        view.MatchesChanged += (_, _) => changes++;
        view.FindText = "alpha";
        Assert.Equal(3, view.MatchCount);
        // Setting FindText counts matches but selects none, so CurrentMatch is -1.
        Assert.Equal(-1, view.CurrentMatch);
        view.MatchCase = true;
        Assert.Equal(1, view.MatchCount);
        view.MatchCase = false;
        // FindNext(1) from no match goes to the first, 0; FindNext(-1) from 0 wraps to the last,
        // 2.
        view.FindNext(1);
        Assert.Equal(0, view.CurrentMatch);
        view.FindNext(-1);
        Assert.Equal(2, view.CurrentMatch);
        view.FindText = "";
        Assert.Equal(0, view.MatchCount);
        // Six steps changed the matches, but only at least five events are required, not an exact
        // count.
        Assert.True(changes >= 5);
    }

    [Fact]
    public void ChaptersComeFromYourMessagesAndFollowTheView()
    {
        var view = new StratumConversation { Dock = DockStyle.Fill };
        // The chapter list is made over the view and later docked to the left in the same window.
        var chapters = new StratumConversationChapters(view) { Dock = DockStyle.Left };
        using var f = Window(view);
        f.Controls.Add(chapters);
        var entries = new List<StratumConversationEntry>();
        for (var i = 0; i < 12; i++)
        {
            // Twelve Ask entries, one per chapter; only chapter 1 also gets a Tool entry, an edit
            // with old and new text.
            entries.Add(new StratumConversationEntry(StratumConversationKind.Ask, $"Request {i}\nwith more words"));
            if (i == 1) entries.Add(new StratumConversationEntry(StratumConversationKind.Tool, "Edit: a.txt", "old\nnew", null));
            entries.Add(new StratumConversationEntry(StratumConversationKind.Answer, $"Answer {i}: " + string.Join(" ", Enumerable.Repeat("long enough to scroll", 30)), null, "model"));
        }
        view.SetEntries(entries);
        Application.DoEvents();
        // One chapter per Ask, titled by the request's first line, with Tools counting the Tool
        // entries inside that chapter: 0 for chapter 0, 1 for chapter 1.
        Assert.Equal(12, chapters.Chapters.Count);
        Assert.Equal("Request 1", chapters.Chapters[1].Title);
        Assert.Equal((0, 1), (chapters.Chapters[0].Tools, chapters.Chapters[1].Tools));
        // Loading leaves the view at its end, so the current chapter is the last, 11; after
        // ShowChapter(1) it follows the view to 1.
        Assert.Equal(11, chapters.CurrentChapter);
        chapters.ShowChapter(1);
        Assert.Equal(1, chapters.CurrentChapter);
        view.FindText = "Answer 4:";
        // MatchesIn counts find matches per chapter; "Answer 4:" occurs once, in chapter 4's
        // answer.
        Assert.Equal((1, 0), (chapters.MatchesIn(4), chapters.MatchesIn(5)));
    }

    [Fact]
    public void CodeViewFindsGoesToLinesAndCapsAppends()
    {
        // 80 lines of plain text in a file ending in .cs; the contents aren't C#, yet Language
        // reads csharp.
        var path = Path.Combine(Path.GetTempPath(), $"codeview-{Guid.NewGuid():N}.cs");
        File.WriteAllLines(path, Enumerable.Range(1, 80).Select(i => $"line {i}"));
        var view = new StratumCodeView { Dock = DockStyle.Fill };
        using var f = Window(view, 600, 300);
        try
        {
            view.LoadFile(path);
            Assert.Equal(80, view.Lines.Count);
            Assert.Equal("csharp", view.Language);
            view.FindText = "line 1";
            Assert.Equal(11, view.MatchCount);
            view.FindNext(-1);
            Assert.Equal(10, view.CurrentMatch);
            view.GoToLine(40);
            Assert.True(view.MarkedLine == 40 && view.TopLine <= 40 && view.TopLine + 5 >= 30 && view.Pause, $"{view.TopLine}");
            view.Text = "";
            // Thirty lines are appended, then a line in two pieces, 31 lines in all. With a cap of
            // 20 the first eleven go, so out 12 comes first. Text without a newline is joined by
            // the next append, and the final newline adds no empty line.
            view.AppendText(string.Concat(Enumerable.Range(1, 30).Select(i => $"out {i}\n")), 20);
            view.AppendText("out 31", 20);
            view.AppendText(" and more\n", 20);
            Assert.Equal(20, view.Lines.Count);
            Assert.Equal(("out 12", "out 31 and more"), (view.Lines[0], view.Lines[^1]));
            // It follows the end: the last line is in view.
            Assert.True(view.TopLine > 1 && view.TopLine <= 20, $"{view.TopLine}");
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void CompletionAsksForTheTypedWordAndInsertsTheChosenRow()
    {
        // Rows are matched on the start of the file name, so "no" keeps the two notes files and
        // drops docs/plan.md.
        var files = new[] { "docs/plan.md", "notes.md", "notes-old.md" };
        var asked = new List<string>();
        var box = new TextBox { Multiline = true, Dock = DockStyle.Bottom, Height = 60 };
        using var f = Window(box);
        // The first callback serves words after @ and the second words after /; each row has a
        // label, the text to insert, and a preview.
        var completion = new StratumCompletion(box,
            q => { asked.Add(q); return files.Where(p => Path.GetFileName(p).StartsWith(q)).Select(p => new StratumCompletionItem(Path.GetFileName(p), "@" + p, "") { Preview = () => "# " + p }).ToList(); },
            q => [new StratumCompletionItem("/help", "/help", "")]);
        // @ opens the list with an empty word, which every file name starts with, so all three
        // rows show.
        box.SelectedText = "see @";
        Assert.True(completion.IsOpen);
        Assert.Equal(3, completion.Items.Count);
        box.SelectedText = "no";
        // The word asked for is the text after the @, here "no".
        Assert.Equal("no", asked[^1]);
        Assert.Equal(2, completion.Items.Count);
        // Down moves from notes.md to notes-old.md; Tab puts that row's text and a space in place
        // of the typed word and closes the list.
        Assert.True(completion.Press(Keys.Down));
        Assert.True(completion.Press(Keys.Tab));
        Assert.Equal("see @notes-old.md ", box.Text);
        Assert.False(completion.IsOpen);
        // A slash typed after other text opens nothing; in an empty box a slash asks the second
        // callback, which gives the single /help row.
        box.SelectedText = "/x";
        Assert.False(completion.IsOpen);
        box.Text = "";
        box.SelectedText = "/";
        Assert.Equal("/help", completion.Items.Single().Label);
        // Escape is handled, so Press returns true, and the list closes.
        Assert.True(completion.Press(Keys.Escape) && !completion.IsOpen);
    }
}
