namespace Lorledor.Work;

/// <summary>
/// A bridge, not new code: WorkForm.3.cs's Marker (word for word), which SessionPage calls, so that
/// SessionPage and the pages and panels that hold it build before the window does. Delete this file
/// when WorkForm*.cs joins the build.
/// </summary>
public sealed partial class WorkForm
{
    internal static string Marker(ThreadState s) => s switch
    {
        ThreadState.WaitingOnYou => "⚠",
        ThreadState.Finished => "✓",
        _ => "",
    };
}
