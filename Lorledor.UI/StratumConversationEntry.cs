namespace Lorledor.UI;

/// <summary>What an entry of a <see cref="StratumConversation"/> is; it decides how the entry is drawn.</summary>
public enum StratumConversationKind { You, Assistant, Work, System, Ask, Answer, Tool, Info, Note, Notice, Exchange }

/// <summary>
/// One message of a conversation: its kind and text, an expandable detail (a tool's input and output),
/// a small caption under it (model, cost, time) and a tag for the caller. The conversation changes it
/// through its own methods, so it can lay it out again.
/// </summary>
public class StratumConversationEntry(StratumConversationKind kind, string text, string? detail = null, string? caption = null)
{
    public StratumConversationKind Kind { get; } = kind;
    public string Text { get; internal set; } = text ?? "";
    public string? Detail { get; internal set; } = detail;
    public string? Caption { get; internal set; } = caption;
    public object? Tag { get; set; }
    /// <summary>Whether the detail is showing.</summary>
    public bool Expanded { get; internal set; }

    // The layout for the width and zoom last used (null once stale), in pixels from the entry's top.
    internal List<(int Start, int Length, float Y, bool Detail)>? Lines;
    internal List<(int Start, int Length, string Target)> Links = [];
    internal float Top, Height, CaptionY;
}

/// <summary>A link clicked in a conversation: a file path, <c>path:line</c> or URL. Unhandled web links are opened.</summary>
public class StratumLinkEventArgs(string target) : EventArgs
{
    public string Target { get; } = target;
    public bool Handled { get; set; }
}
