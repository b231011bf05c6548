using Lorledor.Work;

namespace StratumCode.Tests;

public class TranscriptsTests
{
    [Fact]
    public void RootFollowsConfigDir()
    {
        Assert.EndsWith("projects", Transcripts.Root);
    }
}
