/*
 * Checks that ToolDetail.Fence picks a backtick fence longer than any run in the text, three
 * backticks for plain text. Clip returns short text as the same instance but cuts a 9000-character
 * line after its first 8000.
 */
using Lorledor.Work;

namespace StratumCode.Tests;

/// <summary>Tool block bodies (ToolDetail.cs): the fence and the clip that keep them readable.</summary>
public class ToolDetailTests
{
    [Fact]
    public void FenceIsLongerThanAnyBacktickRunInside()
    {
        Assert.StartsWith("`````", ToolDetail.Fence("a ```` b", "x"));
        Assert.False(ToolDetail.Fence("plain", "x").StartsWith("````"));
        Assert.EndsWith("```", ToolDetail.Fence("plain", "x"));
    }

    [Fact]
    public void ClipKeepsShortTextAndCutsLongText()
    {
        var shortText = string.Join("\n", Enumerable.Repeat("line", 80));
        Assert.Same(shortText, ToolDetail.Clip(shortText));
        var longLine = new string('x', 9000);
        Assert.StartsWith(new string('x', 8000), ToolDetail.Clip(longLine));
        Assert.True(ToolDetail.Clip(longLine).Length < 9000);
    }
}
