namespace Lorledor.UI;

/// <summary>
/// The program's licence state. No licence key exists for this build and none is made: every key is refused, so
/// <see cref="Full"/> stays false whatever <see cref="Start"/> is given, and licensed features stay closed.
/// </summary>
public static class StratumLicensing
{
    /// <summary>True when fully licensed; never, here.</summary>
    public static bool Full { get; private set; }

    /// <summary>Raised when the licence state changes: a new application started, or the licence won or lost.</summary>
    public static event EventHandler? Changed;

    /// <summary>The application id given to <see cref="Start"/>, null before it.</summary>
    internal static string? AppId { get; private set; }

    /// <summary>The last key given, refused.</summary>
    internal static string? Key { get; private set; }

    /// <summary>Whether the clock may be trusted for a trial; recorded, but no date passes the licence.</summary>
    internal static bool AllowClock { get; private set; }

    /// <summary>Records the application and key and checks the key; raises <see cref="Changed"/> only when the state changes.</summary>
    public static void Start(string appId, string? key, bool allowClock = false)
    {
        var before = (AppId, Full);
        AppId = appId;
        Key = key;
        AllowClock = allowClock;
        Full = key != null && Accepts(appId, key);
        if ((AppId, Full) != before) Changed?.Invoke(null, EventArgs.Empty);
    }

    // There is no key this build can check against, so none passes.
    static bool Accepts(string appId, string key) => false;
}
