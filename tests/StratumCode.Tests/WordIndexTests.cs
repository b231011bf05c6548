using System.IO;
using Lorledor.Work;
using static StratumCode.Tests.TestEnv;

namespace StratumCode.Tests;

/// <summary>The word index (WordIndex.cs): transcripts read into word files, searched, and read on from where they stopped.</summary>
public class WordIndexTests
{
    [Fact]
    public async Task FindCountsWordsPerSessionAndUpdatesReadOnlyTheNewTail()
    {
        var one = Transcript("-words", User("Fix the LOGIN page"), Assistant([Text("The login form is fixed."), ToolUse("t", "Bash", new { command = "run login tests" })]));
        var two = Transcript("-words", User("Nothing relevant"), User("login as a side note", meta: true));
        var sessions = new[] { Session(one), Session(two) };
        var index = new WordIndex();

        await index.UpdateAsync(sessions);

        Assert.Equal(0, index.Behind(sessions));
        Assert.Equal(new Dictionary<string, int> { [sessions[0].Id] = 3 }, await index.FindAsync(sessions, "login"));

        Append(one, User("and the login link"), "{\"type\":\"user\",\"message\":{\"content\":\"half a li");
        sessions[0] = Session(one);
        Assert.Equal(1, index.Behind(sessions));
        await index.UpdateAsync(sessions);
        Assert.Equal(4, (await index.FindAsync(sessions, "LOGIN"))[sessions[0].Id]);

        // a fresh index picks up the saved manifest; a blank search finds nothing
        Assert.Equal(0, new WordIndex().Behind([sessions[1]]));
        Assert.Empty(await index.FindAsync(sessions, "  "));
    }
}
