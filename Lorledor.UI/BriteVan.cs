namespace BriteVan;

/// <summary>
/// The text engine under the custom-drawn views of Lorledor.UI (conversation, code view, completion):
/// measures plain text with GDI+ and wraps it to a width. Widths of short pieces are cached, since a
/// conversation measures the same words over and over while it re-wraps.
/// </summary>
public static class BriteVanText
{
    private static readonly Graphics measurer = Graphics.FromImage(new Bitmap(1, 1));
    // Keyed by the font's name, size and style, not the font itself, so a font disposed on zoom leaves no stale key.
    private static readonly Dictionary<(string, float, FontStyle, string), float> widths = new();

    /// <summary>Typographic layout with trailing spaces counted, so a piece's width is where the next one starts.</summary>
    public static readonly StringFormat Format = MakeFormat();

    private static StringFormat MakeFormat()
    {
        var f = (StringFormat)StringFormat.GenericTypographic.Clone();
        f.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces | StringFormatFlags.NoWrap;
        return f;
    }

    /// <summary>How wide <paramref name="text"/> draws in <paramref name="font"/>.</summary>
    public static float Width(string text, Font font)
    {
        if (text.Length == 0) return 0;
        if (text.Length > 40) return measurer.MeasureString(text, font, PointF.Empty, Format).Width;
        var key = (font.Name, font.Size, font.Style, text);
        if (widths.TryGetValue(key, out var w)) return w;
        // The cache only ever holds words of the fonts in use; a bound keeps a long session from growing it forever.
        if (widths.Count > 50000) widths.Clear();
        return widths[key] = measurer.MeasureString(text, font, PointF.Empty, Format).Width;
    }

    /// <summary>Where <paramref name="what"/> occurs in <paramref name="text"/>, without overlaps.</summary>
    public static IEnumerable<int> Find(string text, string what, bool matchCase)
    {
        var how = matchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
        for (var p = text.IndexOf(what, how); p >= 0; p = text.IndexOf(what, p + what.Length, how))
            yield return p;
    }

    /// <summary>Draws one line as <see cref="Width"/> measures it.</summary>
    public static void Draw(Graphics g, string text, Font font, Color color, float x, float y)
    {
        using var brush = new SolidBrush(color);
        g.DrawString(text, font, brush, x, y, Format);
    }

    /// <summary>
    /// Splits <paramref name="text"/> into lines no wider than <paramref name="width"/>: at its line breaks,
    /// then between words, and inside a word only when the word alone is too wide. Each line is a
    /// (start, length) range of the text without its break.
    /// </summary>
    public static List<(int Start, int Length)> Wrap(string text, Font font, float width)
    {
        var lines = new List<(int, int)>();
        for (var p = 0; ; )
        {
            var nl = text.IndexOf('\n', p);
            var end = nl < 0 ? text.Length : nl;
            // A \r before the break is not drawn.
            WrapParagraph(text, p, end > p && text[end - 1] == '\r' ? end - 1 : end, font, width, lines);
            if (nl < 0) return lines;
            p = nl + 1;
        }
    }

    private static void WrapParagraph(string text, int start, int end, Font font, float width, List<(int, int)> lines)
    {
        var lineStart = start;
        float x = 0;
        for (var i = start; i < end; )
        {
            // A token is a run of non-spaces and the spaces after it; lines break only between tokens.
            var j = i;
            while (j < end && text[j] != ' ') j++;
            var k = j;
            while (k < end && text[k] == ' ') k++;
            var w = Width(text.Substring(i, j - i), font);
            if (x > 0 && x + w > width)
            {
                lines.Add((lineStart, i - lineStart));
                lineStart = i;
                x = 0;
            }
            // A word wider than the line (a long path or URL) is cut where it stops fitting.
            for (var a = i; w > width && j - a > 1; )
            {
                int lo = 1, hi = j - a - 1;
                while (lo < hi)
                {
                    var mid = (lo + hi + 1) / 2;
                    if (Width(text.Substring(a, mid), font) <= width) lo = mid; else hi = mid - 1;
                }
                lines.Add((lineStart, a + lo - lineStart));
                a += lo;
                lineStart = a;
                w = Width(text.Substring(a, j - a), font);
            }
            x += w + Width(text.Substring(j, k - j), font);
            i = k;
        }
        lines.Add((lineStart, end - lineStart));
    }
}
