using BriteVan;

namespace Lorledor.UI;

/// <summary>One chapter of a conversation: it starts at one of your messages and runs to the next.</summary>
public sealed record StratumConversationChapter(string Title, int Entry, int Tools);

/// <summary>
/// The side outline of a conversation: a chapter for each of your messages, with its tool calls and
/// find matches counted; the chapter being read is marked and follows the scrolling, a click goes to one.
/// </summary>
public class StratumConversationChapters : Control, IStratumSkinned
{
    public StratumConversationChapters(StratumConversation conversation)
    {
        Conversation = conversation;
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        Skin();
        Width = 200;
        // The outline is read from the conversation whenever it changes, so it is never out of step.
        conversation.Scrolled += (_, _) => Invalidate();
        conversation.MatchesChanged += (_, _) => Invalidate();
        conversation.Invalidated += (_, _) => Invalidate();
    }

    public void Skin()
    {
        BackColor = StratumTheme.WindowBack;
        ForeColor = StratumTheme.Text;
        Invalidate();
    }

    /// <summary>The conversation this outlines.</summary>
    public StratumConversation Conversation { get; }

    /// <summary>The chapters, from the entries as they are now.</summary>
    public IReadOnlyList<StratumConversationChapter> Chapters
    {
        get
        {
            var list = new List<StratumConversationChapter>();
            var entries = Conversation.Entries;
            for (var i = 0; i < entries.Count; i++)
            {
                // Whatever comes before your first message is a chapter of its own.
                if (i > 0 && entries[i].Kind is not (StratumConversationKind.You or StratumConversationKind.Ask)) continue;
                var end = i + 1;
                while (end < entries.Count && entries[end].Kind is not (StratumConversationKind.You or StratumConversationKind.Ask)) end++;
                var tools = 0;
                for (var j = i; j < end; j++) if (entries[j].Kind == StratumConversationKind.Tool) tools++;
                list.Add(new StratumConversationChapter(TitleOf(entries[i].Text), i, tools));
            }
            return list;
        }
    }

    // A title is the message's first line, cut short.
    private static string TitleOf(string text)
    {
        var line = text.Trim().Split('\n')[0].Trim();
        return line.Length > 80 ? line[..80] + "…" : line;
    }

    /// <summary>The chapter being read: the one at the top of the view, or the last while the view follows the end.</summary>
    public int CurrentChapter => ChapterOf(Conversation.Place == null ? Conversation.Entries.Count - 1 : Conversation.TopEntry);

    private int ChapterOf(int entry)
    {
        var chapters = Chapters;
        var at = -1;
        for (var c = 0; c < chapters.Count && chapters[c].Entry <= entry; c++) at = c;
        return chapters.Count == 0 ? -1 : Math.Max(0, at);
    }

    /// <summary>Scrolls the conversation to a chapter's first entry.</summary>
    public void ShowChapter(int index)
    {
        var chapters = Chapters;
        if (index < 0 || index >= chapters.Count) return;
        Conversation.GoTo(new StratumConversationPlace(chapters[index].Entry, 0));
    }

    /// <summary>How many of the conversation's find matches lie in a chapter.</summary>
    public int MatchesIn(int index)
    {
        var chapters = Chapters;
        if (index < 0 || index >= chapters.Count) return 0;
        var from = chapters[index].Entry;
        var to = index + 1 < chapters.Count ? chapters[index + 1].Entry : int.MaxValue;
        return Conversation.Matches.Count(m => m.Entry >= from && m.Entry < to);
    }

    private int RowHeight => Font.Height * 2 + 6;

    // The first row drawn: a long outline scrolls so the current chapter stays in sight.
    private int FirstRow(int current, int count)
    {
        var rows = Math.Max(1, ClientSize.Height / RowHeight);
        return Math.Max(0, Math.Min(count - rows, current - rows / 2));
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(BackColor);
        var chapters = Chapters;
        var current = CurrentChapter;
        var first = FirstRow(current, chapters.Count);
        using var bold = new Font(Font, FontStyle.Bold);
        for (var c = first; c < chapters.Count; c++)
        {
            var y = (c - first) * RowHeight;
            if (y > ClientSize.Height) break;
            if (c == current)
            {
                using var mark = new SolidBrush(StratumTheme.Accent);
                g.FillRectangle(mark, 0, y, 3, RowHeight);
            }
            var title = chapters[c].Title;
            while (title.Length > 1 && BriteVanText.Width(title, c == current ? bold : Font) > ClientSize.Width - 12) title = title[..^2] + "…";
            BriteVanText.Draw(g, title, c == current ? bold : Font, ForeColor, 8, y + 3);
            var matches = MatchesIn(c);
            var note = (chapters[c].Tools > 0 ? chapters[c].Tools + (chapters[c].Tools == 1 ? " tool" : " tools") : "")
                + (matches > 0 ? (chapters[c].Tools > 0 ? " · " : "") + matches + (matches == 1 ? " match" : " matches") : "");
            BriteVanText.Draw(g, note, Font, matches > 0 ? StratumTheme.Accent : StratumTheme.DisabledText, 8, y + 3 + Font.Height);
        }
    }

    protected override void OnMouseClick(MouseEventArgs e)
    {
        base.OnMouseClick(e);
        var chapters = Chapters;
        var c = FirstRow(CurrentChapter, chapters.Count) + e.Y / RowHeight;
        if (c < chapters.Count) ShowChapter(c);
    }
}
