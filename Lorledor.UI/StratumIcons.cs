namespace Lorledor.UI;

/// <summary>Names of images in <see cref="StratumImages"/>, used as the on/off pictures of toggle buttons.</summary>
public static class StratumIcons
{
    public const string ShellLayout = "shell-layout";
    public const string ShellLayout1 = "shell-layout-1";
    public const string RightPanelOpen = "right-panel-open";
    public const string RightPanelClose = "right-panel-close";
    public const string LeftPanelOpen = "left-panel-open";
    public const string LeftPanelClose = "left-panel-close";
    public const string Lightning = "lightning";
    public const string LightningOff = "lightning-off";
    public const string Globous = "globous";
    public const string GlobousOff = "globous-off";
}
