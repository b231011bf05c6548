using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace Lorledor.Work;

/// <summary>
/// Saves between app sessions. One file beside the work index holds the draft of every exchange,
/// and one folder per exchange holds its pictures. Nothing throws — a context bar that forgets is
/// better than one that locks up the app.
/// </summary>
internal static class Drafts
{
    /// <summary>
    /// One file holds every exchange's draft, so a single corrupt or locked file loses or blocks
    /// all drafts together.
    /// </summary>
    private static readonly string Path = System.IO.Path.Combine(WorkIndex.Folder, PageText.Rule(976));
    private static Dictionary<string, string>? _loaded;
    /// <summary>
    /// The file is read once, on first use. After that, reads and writes go to this in-memory copy,
    /// and the disk is only written to.
    /// </summary>
    private static Dictionary<string, string> All => _loaded ??= Load();

    private static Dictionary<string, string> Load()
    {
        try
        {
            // A missing file, or one that holds JSON null, gives an empty set. Unreadable or
            // malformed content is swallowed the same way.
            return (File.Exists(Path)
                ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(Path))
                : null) ?? new();
        }
        catch (Exception) { return new(); }
    }

    public static string? Of(string key) => All.TryGetValue(key, out var text) ? text : null;

    private static string PictureFolder(string key) =>
        System.IO.Path.Combine(WorkIndex.Folder, PageText.Rule(971), key.Replace(':', '_'));

    /// <summary>The pictures kept for one exchange, oldest first. Empty when none were saved.</summary>
    public static List<Image> PicturesOf(string key)
    {
        var images = new List<Image>();
        var folder = PictureFolder(key);
        if (!Directory.Exists(folder)) return images;
        // Files are sorted by name ignoring case, so saved order depends on the names written by
        // SetPictures. A file that fails to load is skipped.
        foreach (var file in Directory.GetFiles(folder, PageText.Rule(972)).Order(StringComparer.OrdinalIgnoreCase))
            try
            {
                using var stream = File.OpenRead(file);
                using var image = Image.FromStream(stream);
                // The copy into a new Bitmap lets the stream and decoded image be disposed here.
                // An image from FromStream needs its stream kept open.
                images.Add(new Bitmap(image));
            }
            catch (Exception) { }
        return images;
    }

    /// <summary>Keeps the pictures for one exchange. An empty list removes what was kept.</summary>
    public static void SetPictures(string key, IReadOnlyList<Image> pictures)
    {
        var folder = PictureFolder(key);
        try
        {
            // The whole folder is cleared first, so a shorter list leaves no older pictures
            // behind.
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
            if (pictures.Count == 0) return;
            Directory.CreateDirectory(folder);
            for (int i = 0; i < pictures.Count; i++)
                pictures[i].Save(System.IO.Path.Combine(folder, (i + 1).ToString(PageText.Rule(973)) + PageText.Rule(974)), System.Drawing.Imaging.ImageFormat.Png);
        }
        catch (Exception) { }
    }

    public static void Set(string key, string text)
    {
        bool changed;
        if (text.Length == 0) changed = All.Remove(key);
        else
        {
            changed = !All.TryGetValue(key, out var old) || old != text;
            All[key] = text;
        }
        // Nothing is written when the text is unchanged or an absent key is removed.
        if (!changed) return;
        try
        {
            Directory.CreateDirectory(WorkIndex.Folder);
            // The file is written beside itself and then moved over, so a failed write leaves the
            // previous file whole. The in-memory copy is already changed either way.
            var temp = Path + PageText.Rule(975);
            File.WriteAllText(temp, JsonSerializer.Serialize(All));
            File.Move(temp, Path, true);
        }
        catch (Exception) { }
    }
}
