namespace Core.CoreServices;

/// <summary>The desktop app whose stored sessions <see cref="Lorledor.Work.AppSessions"/> reads: its folder under the
/// roaming application data, the same one <see cref="Lorledor.Work.ClaudeRunner.Find"/> searches for the CLI.</summary>
public static class Brand
{
    public const string DataDir = "Claude";
}
