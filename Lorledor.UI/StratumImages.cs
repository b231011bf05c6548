namespace Lorledor.UI;

/// <summary>
/// The library's image set, by name. The maker's art is not here: the names the program asks for are known and drawn
/// as a plain glyph where one says it, and every other image is a blank placeholder of the same size.
/// </summary>
public static class StratumImages
{
    /// <summary>The size of every image in the set.</summary>
    public const int Size = 16;

    // The set's names; a glyph is drawn for the few whose meaning is plain, the rest are blank.
    static readonly Dictionary<string, string> Glyphs = new(StringComparer.OrdinalIgnoreCase)
    {
        ["plus"] = "+", ["arrow-right"] = "\u2192",
        [StratumIcons.ShellLayout] = "", [StratumIcons.ShellLayout1] = "",
        [StratumIcons.RightPanelOpen] = "", [StratumIcons.RightPanelClose] = "",
        [StratumIcons.LeftPanelOpen] = "", [StratumIcons.LeftPanelClose] = "",
        [StratumIcons.Lightning] = "\u26A1", [StratumIcons.LightningOff] = "",
        [StratumIcons.Globous] = "", [StratumIcons.GlobousOff] = "",
    };

    static readonly Dictionary<string, Image> Made = new();

    /// <summary>True when the set has an image of that name.</summary>
    public static bool Exists(string? name) => name != null && Glyphs.ContainsKey(name);

    /// <summary>The image of that name in the current theme's text colour; a blank placeholder for a name the set lacks.</summary>
    public static Image Get(string? name)
    {
        var glyph = name != null && Glyphs.TryGetValue(name, out var g) ? g : "";
        var key = glyph + "|" + StratumTheme.Current.Name;
        if (Made.TryGetValue(key, out var image)) return image;
        var bitmap = new Bitmap(Size, Size);
        if (glyph.Length > 0)
        {
            using var graphics = Graphics.FromImage(bitmap);
            using var font = new Font(FontFamily.GenericSansSerif, 10f, FontStyle.Bold, GraphicsUnit.Pixel);
            using var brush = new SolidBrush(StratumTheme.Text);
            using var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
            graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
            graphics.DrawString(glyph, font, brush, new RectangleF(0, 0, Size, Size), format);
        }
        return Made[key] = bitmap;
    }
}
