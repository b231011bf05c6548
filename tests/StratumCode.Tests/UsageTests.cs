/*
 * Feeds hand-written JSON to Usage.From and a sample server listing to Connector.Parse, then
 * checks the parsed limits, reset times, texts and connector fields.
 */
using System.Text.Json;
using Lorledor.Work;

namespace StratumCode.Tests;

/// <summary>Rate-limit usage and connector lists (UsageAndConnectors.cs).</summary>
public class UsageTests
{
    [Fact]
    public void UsageReadsBothLimitWindows()
    {
        // resets_at is in Unix seconds; the whole number is read as a local time.
        var u = Usage.From(JsonDocument.Parse("""
            {"rate_limits":{"claude_work":{"five_hour":{"utilization":42.5,"resets_at":1767268800},
                                           "seven_day":{"utilization":7,"resets_at":1767873600.5}}}}
            """).RootElement)!;

        Assert.Equal((42.5, DateTimeOffset.FromUnixTimeSeconds(1767268800).LocalDateTime), (u.FiveHour, u.FiveHourResets));
        // The fractional seven-day reset reads as DateTime.MinValue, while its utilization still
        // reads as 7.
        Assert.Equal((7.0, DateTime.MinValue), (u.SevenDay, u.SevenDayResets));
        Assert.StartsWith("5‑hour: 42.5% used · resets ", u.FiveHourText);
        Assert.StartsWith("Weekly: 7% used", u.SevenDayText);
    }

    [Fact]
    public void MissingLimitsGiveNullOrDashes()
    {
        // An empty rate_limits object gives null; an entry whose five_hour object is empty gives a
        // Usage whose two texts are en dashes.
        Assert.Null(Usage.From(JsonDocument.Parse("""{"rate_limits":{}}""").RootElement));
        var u = Usage.From(JsonDocument.Parse("""{"rate_limits":{"claude_work":{"five_hour":{}}}}""").RootElement)!;
        Assert.Equal(("–", "–"), (u.FiveHourText, u.SevenDayText));
    }

    [Fact]
    public void ConnectorListSplitsNameTargetAndStatus()
    {
        // The header and blank lines and the line starting with "!" are skipped. The name ends at
        // the first ": ", and a target may itself hold " - ", so only the last " - " before the
        // status splits it off.
        var list = Connector.Parse("Checking MCP server health...\r\n\r\n  claude.ai Gmail: https://gmail.mcp/x - ✓ Connected\n" +
            "  local-db: npx db-server --port 5 - 1 - ✗ Failed\n  web: https://w - ! Needs authentication\n! Server 'x': does not support - tools\n");

        Assert.Equal(new[] { "claude.ai Gmail", "local-db", "web" }, list.Select(c => c.Name));
        Assert.Equal("npx db-server --port 5 - 1", list[1].Target);
        Assert.Equal((true, true, false), (list[0].ClaudeAi, list[0].Connected, list[0].NeedsSignIn));
        Assert.True(list[2].NeedsSignIn);
        // In the tool prefix the name's dot and space become underscores between mcp__ and a
        // closing __.
        Assert.Equal("mcp__claude_ai_Gmail__", list[0].ToolPrefix);
    }
}
