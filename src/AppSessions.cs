using System.Text.Json;

namespace Lorledor.Work;

public static class AppSessions
{
    // file path → (file mtime, headline, isArtifact) – each file re-parsed only when it changes
    static readonly Dictionary<string, (long mtime, string title, bool artifact)> Cache = new(StringComparer.OrdinalIgnoreCase);

    static string Root => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Core.CoreServices.Brand.DataDir, "projects");

    /// <summary>Headlines of the stored sessions whose record marks them as artifacts, so that they can be kept out of the
    /// session list.</summary>
    public static HashSet<string> Archived()
    {
        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (!Directory.Exists(Root)) return ids;
        // Cache is static and shared, so the whole scan and every cache update run under its lock.
        lock (Cache)
            foreach (var f in Directory.EnumerateFiles(Root, "*.json", SearchOption.AllDirectories))
                try
                {
                    // An IO, access or JSON error skips that file and leaves its cache entry as it
                    // was.
                    var t = File.GetLastWriteTimeUtc(f).Ticks;
                    // Only a changed write time causes a re-parse. The file is opened with
                    // read-write and delete sharing, so other writers holding it do not block the
                    // scan.
                    if (!Cache.TryGetValue(f, out var hit) || hit.mtime != t)
                        using (var s = File.Open(f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                        using (var doc = JsonDocument.Parse(s))
                        {
                            var r = doc.RootElement;
                            hit = (t, Transcripts.Str(r, "headline"), Transcripts.Str(r, "kind") == "artifact");
                            Cache[f] = hit;
                        }
                    // A record with an empty headline is never reported.
                    if (hit.artifact && hit.title.Length > 0) ids.Add(hit.title);
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { }
        return ids;
    }
}
