using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace Lorledor.Work;

internal sealed record LaunchConfig(string Name, string Executable, IReadOnlyList<string> Args, int Port, string? Url)
{
    /// <summary>The URL page this config opens first, falling back to the port.</summary>
    public string Address => Url ?? $"http://localhost:{Port}";

    /// <summary>Every launch configuration in a folder's .vscode/launch.json. Reads the
    /// file directly (comments and trailing commas allowed); an unreadable file gives
    /// an empty list.</summary>
    public static List<LaunchConfig> Read(string? folder)
    {
        var result = new List<LaunchConfig>();
        if (folder == null) return result;
        var path = Path.Combine(folder, ".vscode", "launch.json");
        if (!File.Exists(path)) return result;
        // A read or parse failure ends the scan, but entries added before it stay in the list.
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(path), new JsonDocumentOptions
            {
                CommentHandling = JsonCommentHandling.Skip,
                AllowTrailingCommas = true
            });
            if (!document.RootElement.TryGetProperty("configurations", out var configurations)
                || configurations.ValueKind != JsonValueKind.Array)
                return result;
            foreach (var configuration in configurations.EnumerateArray())
            {
                var args = new List<string>();
                // Non-string arguments are dropped.
                if (configuration.TryGetProperty("args", out var argsElement)
                    && argsElement.ValueKind == JsonValueKind.Array)
                    foreach (var arg in argsElement.EnumerateArray())
                        if (arg.ValueKind == JsonValueKind.String) args.Add(arg.GetString()!);
                // A missing port, one that is not a number, or one that does not fit in an int,
                // counts as 0.
                var port = configuration.TryGetProperty("port", out var portElement)
                           && portElement.ValueKind == JsonValueKind.Number && portElement.TryGetInt32(out var port0) ? port0 : 0;
                var name = Transcripts.Str(configuration, "name");
                var executable = Transcripts.Str(configuration, "executable");
                var url = Transcripts.Str(configuration, "url");
                // Entries without a name, or with neither a positive port nor a URL, are skipped,
                // since there would be no page to open.
                if (name.Length == 0 || (port <= 0 && url.Length == 0)) continue;
                // An empty URL is stored as null so Address falls back to localhost on the port.
                result.Add(new LaunchConfig(name, executable, args, port, url.Length > 0 ? url : null));
            }
        }
        catch (Exception) { }
        return result;
    }
}
