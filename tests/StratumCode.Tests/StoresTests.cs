using System.IO;
using Lorledor.UI;
using Lorledor.Work;

namespace StratumCode.Tests;

/// <summary>What is kept between app sessions in the data folder: drafts (Drafts.cs), reading places (Places.cs),
/// selections (Selections.cs) and the desktop app's archived sessions (AppSessions.cs).</summary>
[Collection("cli")]
public class StoresTests
{
    [Fact]
    public void DraftsAreKeptAndCleared()
    {
        // (the pictures kept beside a draft are found by a hidden file pattern, so they are not reached here)
        Drafts.Set("s1:box", "half a thought");
        Assert.Equal("half a thought", Drafts.Of("s1:box"));
        Drafts.Set("s1:box", "");
        Assert.Null(Drafts.Of("s1:box"));
    }

    [Fact]
    public void PlacesAndSelectionsAreRememberedPerSession()
    {
        Places.Set("p1", new StratumConversationPlace(4, 0.5, "Hello"));
        Assert.Equal(new StratumConversationPlace(4, 0.5, "Hello"), Places.Of("p1"));
        Places.Set("p1", null);
        Assert.Null(Places.Of("p1"));

        Selections.Set("p2", new StratumConversationPlace(7, 0.9, "Line"));
        Assert.Equal(new StratumConversationPlace(7, 0, "Line"), Selections.Of("p2"));
        Assert.Contains("\"p2\"", File.ReadAllText(Path.Combine(WorkIndex.Folder, "selections.json")));
    }

    [Fact]
    public void ArchivedListsHeadlinesOfArtifactRecords()
    {
        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Core.CoreServices.Brand.DataDir, "projects", "p");
        Assert.StartsWith(TestEnv.Root, root);
        Directory.CreateDirectory(root);
        File.WriteAllText(Path.Combine(root, "a.json"), """{"kind":"artifact","headline":"Sales chart"}""");
        File.WriteAllText(Path.Combine(root, "b.json"), """{"kind":"chat","headline":"Just talk"}""");
        File.WriteAllText(Path.Combine(root, "c.json"), """{"kind":"artifact","headline":""}""");
        File.WriteAllText(Path.Combine(root, "d.json"), "{broken");

        Assert.Equal(new[] { "Sales chart" }, AppSessions.Archived());
    }
}
