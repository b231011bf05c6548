using Lorledor.Work;

namespace StratumCode.Tests;

/// <summary>Model, effort, fast and Chrome choices (Choices.cs): their layering, labels and the CLI arguments they make.</summary>
public class ChoicesTests
{
    [Fact]
    public void ArgumentsCarryEachChosenAxis()
    {
        Assert.Equal(new[] { "--model", "opus", "--effort", "high", "--settings", """{"fastMode":true}""", "--no-chrome" },
            Choices.Arguments(new Choice("opus", "high", "on", "off")));
        Assert.Equal(new[] { "--settings", """{"fastMode":false}""", "--chrome" }, Choices.Arguments(new Choice("", "", "off", "on")));
        Assert.Empty(Choices.Arguments(Choice.None));
    }

    [Fact]
    public void OverKeepsWhatTheUpperLayerDecided()
    {
        var session = new Choice("haiku", "", "", "on");
        var thread = new Choice("opus", "low", "off", "off");
        Assert.Equal(new Choice("haiku", "low", "off", "on"), session.Over(thread));
        Assert.Equal(thread, Choice.None.Over(thread));
    }

    [Fact]
    public void LabelsAndValuesMapBothWays()
    {
        Assert.Equal("sonnet", Choices.ValueOf(Choices.Models, Choices.LabelOf(Choices.Models, "sonnet")));
        Assert.Equal("opus 4.7", Choices.LabelOf(Choices.Models, "opus"));
        Assert.Equal("", Choices.ValueOf(Choices.Models, "nothing"));
        Assert.Equal("", Choices.ValueOf(Choices.Efforts, "Inherit"));
        Assert.Equal("claude-x", Choices.LabelOf(Choices.Models, "claude-x"));
        Assert.Equal("high", Choices.ValueOf(Choices.Efforts, "high"));
        // a version that does not parse leaves the list as it was
        Assert.Equal(Choices.Models, Choices.ModelsAsSeen(new Dictionary<string, string> { ["opus"] = "claude-opus-9" }));
    }

    [Fact]
    public void FastReasonIsPlainWords()
    {
        Assert.Equal(new[] { "cancelled", "stopped", "rate limited" }, new[] { "user_cancel", "", "rate_limited" }.Select(Choices.FastReason));
    }
}
