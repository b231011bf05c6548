/*
 * Checks the work index's round trip and removal. A fixed tree of one area, one product and two
 * threads is built. Sessions are assigned, reassigned and unassigned between two saves to one
 * path, then loaded back. Remove is then given a thread, its product and its area in turn.
 */
using System.IO;
using Lorledor.Work;

namespace StratumCode.Tests;

/// <summary>The work index (WorkIndex.cs): its data folder, saving, loading and assigning sessions to threads.</summary>
public class WorkIndexTests
{
    /// <summary>
    /// Only the first thread carries a folder and a model, so loading it back shows those fields
    /// survive the save.
    /// </summary>
    static (WorkIndex index, WorkThread a, WorkThread b) Sample()
    {
        var a = new WorkThread { Name = "Login", Folder = "/src/app", Model = "opus" };
        var b = new WorkThread { Name = "Billing" };
        var index = new WorkIndex { Areas = [new WorkArea { Name = "Web", Products = [new WorkProduct { Name = "Shop", Threads = [a, b] }] }] };
        return (index, a, b);
    }

    [Fact]
    public void SavedIndexLoadsWithEachSessionInOneThread()
    {
        Assert.Equal(Path.Combine(TestEnv.Root, "data", "StratumCode"), WorkIndex.Folder);
        var (index, a, b) = Sample();
        index.Assign("s1", a);
        index.Assign("s2", a);
        // Reassigning moves the session rather than adding it, so after loading, s1 belongs to
        // Billing alone.
        index.Assign("s1", b);
        index.Names["s2"] = "Renamed";
        var path = Path.Combine(TestEnv.NewDir("index"), "index.json");
        index.Save(path);
        // Unassigning after the first save while keeping the name shows the second save holds the
        // assignment and the name apart.
        index.Assign("s2", null);
        index.Save(path);

        var loaded = WorkIndex.Load(path);

        Assert.Equal("Billing", loaded.ThreadOf("s1").Name);
        Assert.Null(loaded.ThreadOf("s2"));
        Assert.Equal("/src/app", loaded.Threads.First().Folder);
        Assert.Equal("Renamed", loaded.Names["s2"]);
        Assert.Equal("Shop", loaded.Owner(loaded.ThreadOf("s1"))!.Value.product.Name);
        Assert.True(File.Exists(path + ".bak"));   // the second save swapped the first aside
        // A path that does not exist loads as an empty index rather than failing.
        Assert.Empty(WorkIndex.Load(path + ".missing").Areas);
    }

    [Fact]
    public void RemoveDropsWhicheverItemItIsGiven()
    {
        var (index, a, b) = Sample();
        index.Remove(a);
        Assert.Equal(new[] { b }, index.Threads);
        Assert.Null(index.Owner(a));
        // Remove also takes a product or an area, dropping every thread beneath it.
        index.Remove(index.Areas[0].Products[0]);
        Assert.Empty(index.Threads);
        index.Remove(index.Areas[0]);
        Assert.Empty(index.Areas);
    }
}
