namespace Lorledor.UI;

/// <summary>A reading place in a conversation: the entry at the top, how far into it (0..1),
/// and optionally the start of its text so the place survives entries being dropped.</summary>
public sealed record StratumConversationPlace(int Entry, double Into, string? Start = null);
