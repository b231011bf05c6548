using System.Diagnostics;
using System.Net;
using System.Text.Json;

namespace Lorledor.UI;

/// <summary>
/// Asks the update server whether a newer release is out, offers it, and shows release notes. The server's address is
/// the STRATUM_UPDATE_SERVER setting (here the stand-in under stubs/update/); without it nothing is asked. For a
/// product the server answers &lt;address&gt;/&lt;product&gt;/latest.json, {"version": "1.2.3", "download": "…",
/// "notes": "…"}.
/// </summary>
public static class StratumUpdate
{
    /// <summary>The running version.</summary>
    public static Version Current() => StratumVersion.Current;

    /// <summary>The newer release the server offers, or null when this one is current or the server can't be asked.</summary>
    public static async Task<StratumUpdateInfo?> CheckAsync(string product, Version current) =>
        await LatestAsync(product) is { } latest && latest.Version > current ? latest : null;

    /// <summary>Shows the offer; Yes opens its download.</summary>
    public static Task OfferAsync(IWin32Window owner, StratumUpdateInfo offer, string title, Version current)
    {
        var text = $"{title} {offer.Version} is out (this is {current}).\n\n{offer.Notes}\n\nDownload it now?";
        if (StratumMessageBox.Show(owner, text, title, MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes
            && offer.Download is { Length: > 0 } download)
            Process.Start(new ProcessStartInfo(download) { UseShellExecute = true });
        return Task.CompletedTask;
    }

    /// <summary>Once after an update, shows what is new in the running release.</summary>
    public static async Task ShowAfterUpdateAsync(IWin32Window owner, string product, string title)
    {
        // The last version this ran as; the first run only records it.
        var seen = Path.Combine(StratumVersion.DataFolder, "version-seen.txt");
        var before = File.Exists(seen) ? File.ReadAllText(seen).Trim() : null;
        var now = Current().ToString();
        if (before == now) return;
        Directory.CreateDirectory(StratumVersion.DataFolder);
        File.WriteAllText(seen, now);
        if (before != null && await LatestAsync(product) is { } latest && latest.Version == Current())
            StratumMessageBox.Show(owner, latest.Notes, $"{title} {now}", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>Shows the notes of the latest release.</summary>
    public static async Task ShowReleasesAsync(IWin32Window owner, string product, string title)
    {
        var latest = await LatestAsync(product);
        StratumMessageBox.Show(owner, latest is null ? "The release notes can't be fetched now." : $"{latest.Version}\n\n{latest.Notes}",
            title, MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    static async Task<StratumUpdateInfo?> LatestAsync(string product)
    {
        if (Environment.GetEnvironmentVariable("STRATUM_UPDATE_SERVER") is not { Length: > 0 } server) return null;
        try
        {
            using var web = new WebClient { Encoding = System.Text.Encoding.UTF8 };
            var body = await web.DownloadStringTaskAsync(server.TrimEnd('/') + "/" + Uri.EscapeDataString(product) + "/latest.json");
            using var json = JsonDocument.Parse(body);
            var root = json.RootElement;
            string? Field(string name) => root.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
            return Version.TryParse(Field("version"), out var version) ? new StratumUpdateInfo(version, Field("download"), Field("notes") ?? "") : null;
        }
        catch (Exception e) when (e is WebException or JsonException) { return null; }
    }
}

/// <summary>A release the update server offers.</summary>
public sealed class StratumUpdateInfo(Version version, string? download, string notes)
{
    public Version Version { get; } = version;

    /// <summary>Where the release is downloaded from.</summary>
    public string? Download { get; } = download;

    /// <summary>What is new in it.</summary>
    public string Notes { get; } = notes;
}
