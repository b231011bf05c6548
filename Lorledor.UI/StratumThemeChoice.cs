using System.Text.Json;

namespace Lorledor.UI;

/// <summary>
/// The user's theme choice: a Light/Dark menu, and the choice kept as theme.json in the program's data folder so the
/// next start opens in it.
/// </summary>
public static class StratumThemeChoice
{
    /// <summary>Applies the saved theme; Light when none is saved or the file can't be read.</summary>
    public static void ApplySaved()
    {
        var theme = StratumTheme.Light;
        try
        {
            using var json = JsonDocument.Parse(File.ReadAllText(FilePath));
            if (json.RootElement.TryGetProperty("theme", out var name) && name.GetString() == StratumTheme.Dark.Name)
                theme = StratumTheme.Dark;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException) { }
        StratumTheme.Apply(theme);
    }

    /// <summary>Pops up the theme menu at the mouse; the picked theme is applied and saved.</summary>
    public static void ShowMenu()
    {
        var menu = new ContextMenuStrip();
        foreach (var theme in new[] { StratumTheme.Light, StratumTheme.Dark })
            menu.Items.Add(new ToolStripMenuItem(theme.Name, null, (_, _) => Choose(theme)) { Checked = StratumTheme.Current == theme });
        menu.Closed += (_, _) => menu.BeginInvoke(new Action(menu.Dispose));
        menu.Show(Cursor.Position);
    }

    /// <summary>Applies <paramref name="theme"/> and saves it as the choice.</summary>
    internal static void Choose(StratumTheme theme)
    {
        StratumTheme.Apply(theme);
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(new Dictionary<string, string> { ["theme"] = theme.Name }));
    }

    static string FilePath => Path.Combine(StratumVersion.DataFolder, "theme.json");
}
