/*
 * Checks ClaudeRunner's message building and recap reading without starting the CLI. Prepare
 * halves a large bitmap into PNG bytes. UserMessage puts those pictures ahead of the prompt text
 * on one JSON line. ParseRecap cuts a recap object out of the text around it and cleans its
 * fields.
 */
using System.Text.Json;
using Lorledor.Work;

namespace StratumCode.Tests;

/// <summary>What ClaudeRunner builds and reads without running the CLI: the stream-json user message with its
/// pictures, and the recap read back out of a reply. (Its CLI calls are tested in ClaudeRunnerTests.)</summary>
public class MessagesTests
{
    [Fact]
    public void PicturesAreScaledAndSentAheadOfThePrompt()
    {
        // A 3136 by 1764 bitmap comes back as 1568 by 882, half on each side, while the source
        // bitmap keeps its size.
        using var big = new Bitmap(3136, 1764);
        var (format, data) = ClaudeRunner.Prepare(big);
        using (var sent = Image.FromStream(new System.IO.MemoryStream(data)))
            Assert.Equal((1568, 882), (sent.Width, sent.Height));
        Assert.Equal("image/png", format);
        Assert.Equal((3136, 1764), (big.Width, big.Height));

        var line = ClaudeRunner.UserMessage("What is this?", [(format, data)]);

        // The whole message must stay one line, so no newline may appear in it.
        Assert.DoesNotContain("\n", line);
        var content = JsonDocument.Parse(line).RootElement.GetProperty("message").GetProperty("content");
        Assert.Equal(new[] { "image", "text" }, content.EnumerateArray().Select(b => b.GetProperty("type").GetString()));
        Assert.Equal(data, content[0].GetProperty("source").GetProperty("data").GetBytesFromBase64());
        // An empty prompt with no pictures gives an empty content array rather than an empty text
        // block.
        Assert.Empty(JsonDocument.Parse(ClaudeRunner.UserMessage("", [])).RootElement.GetProperty("message").GetProperty("content").EnumerateArray());
    }

    [Fact]
    public void RecapIsCutOutOfTheReplyAndTrimmedToShape()
    {
        // Only "Yes" and "No, wait" survive: the empty string and the number are dropped and
        // "Later" is left off.
        var r = ClaudeRunner.ParseRecap("""Sure: {"text":" Tests pass. ","ask":"Ship it?","replies":["Yes", "", 3, "No, wait", "Later"]} hope that helps""")!;
        Assert.Equal(("Tests pass.", "Ship it?"), (r.Text, r.Ask));
        Assert.Equal(new[] { "Yes", "No, wait" }, r.Replies);

        // When the ask is empty, the replies are cleared too.
        var noAsk = ClaudeRunner.ParseRecap("""{"text":"Done","ask":"","replies":["Yes"]}""")!;
        Assert.Empty(noAsk.Replies);
        // 600 characters of text come back as 501, so long text is cut.
        Assert.Equal(501, ClaudeRunner.ParseRecap("{\"text\":\"" + new string('a', 600) + "\"}")!.Text.Length);
        // A recap with no text, or a reply with no JSON that parses, gives null.
        Assert.Null(ClaudeRunner.ParseRecap("""{"ask":"only a question"}"""));
        Assert.Null(ClaudeRunner.ParseRecap("no json {here"));
    }
}
