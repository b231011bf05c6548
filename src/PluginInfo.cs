namespace Lorledor.Work;

// `PluginInfo` — one plugin as listed, with a readable label for where it is installed.
internal sealed record PluginInfo(
    string   Id,
    string   Name,
    string   Marketplace,
    string   Description,
    string   Version,
    string   Scope,
    bool     Installed,
    bool     Enabled,
    string   LocalPath,
    int      Installs,
    string   Source)
{
    /// <summary>
    /// Known scopes map to fixed labels, an empty scope gets its own label, and any other value is
    /// shown unchanged.
    /// </summary>
    public string Where =>
          Scope == Module.ʘ(932)  ? Module.ʘ(945)
        : Scope == Module.ʘ(933)  ? Module.ʘ(1040)
        : Scope == Module.ʘ(779)  ? Module.ʘ(944)
        : Scope == Module.ʘ(1039) ? Module.ʘ(1041)
        : Scope == ""             ? Module.ʘ(74)
        : Scope;
}
