namespace Lorledor.Work;

/// <summary>One stored version of an artifact – its number, when it was saved, the tool and session that saved it, the text,
/// and a note.</summary>
public sealed record ArtifactVersion(int Number, DateTime At, string Tool, string SessionId, string Content, string Note);

/// <summary>A file some agent has produced/edited, with its content version history.</summary>
public sealed class Artifact(string path)
{
    public string Path { get; } = path;
    /// <summary>
    /// Latest reads the last entry, so versions must be appended oldest first.
    /// </summary>
    public List<ArtifactVersion> Versions { get; } = [];
    public string Name => System.IO.Path.GetFileName(Path);
    /// <summary>
    /// Lowercased so InBrowser matches any casing, e.g. "Notes.MD" gives ".md".
    /// </summary>
    public string Ext => System.IO.Path.GetExtension(Path).ToLowerInvariant();
    /// <summary>
    /// Checks the disk on every read, so the value can change between calls.
    /// </summary>
    public bool Exists => File.Exists(Path);
    public bool InBrowser => Ext is ".md" or ".mermaid" or ".d2";

    /// <summary>When the newest version was written – MinValue with no versions.</summary>
    public DateTime Latest => Versions.Count == 0 ? DateTime.MinValue : Versions[^1].At;

    /// <summary>How many versions were saved by a tool, leaving out those with no tool and those saved by the user.</summary>
    public int Made => Versions.Count(v => v.Tool is not "" and not "user");
}
