namespace Lorledor.UI;

/// <summary>One choice in the <c>@</c>/<c>/</c> completion popup: what it shows and what it inserts.</summary>
public class StratumCompletionItem(string label, string insert, string description)
{
    public string Label { get; } = label;
    /// <summary>The text put into the box when the item is accepted.</summary>
    public string Insert { get; } = insert;
    /// <summary>Shown dim on the right, e.g. "modified".</summary>
    public string Description { get; } = description;
    /// <summary>Secondary text: the folder that holds it, or an argument hint.</summary>
    public string? Hint { get; init; }
    /// <summary>Evaluated only when the item is shown in the preview pane.</summary>
    public Func<string?>? Preview { get; init; }
    public object? Tag { get; init; }
    public override string ToString() => Label;
}
