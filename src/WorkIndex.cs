using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Lorledor.Work
{
    /// <summary>An area: a group of products.</summary>
    public sealed class WorkArea
    {
        public string Name { get; set; } = "";
        public List<WorkProduct> Products { get; set; } = new List<WorkProduct>();
        public string DefaultFolder { get; set; } = "";
    }

    /// <summary>A product: a group of threads.</summary>
    public sealed class WorkProduct
    {
        public string Name { get; set; } = "";
        public List<WorkThread> Threads { get; set; } = new List<WorkThread>();
    }

    /// <summary>A thread: its folder, settings and sessions.</summary>
    public sealed class WorkThread
    {
        public ThreadState State { get; set; }
        public string Name { get; set; } = "";
        public string Folder { get; set; } = "";
        public string Notes { get; set; } = "";
        public string Model { get; set; } = "";
        public string Effort { get; set; } = "";
        public string Fast { get; set; } = "";
        public string Chrome { get; set; } = "";
        public string Worktree { get; set; } = "";
        public List<CloudLink> Cloud { get; set; } = new List<CloudLink>();
        public List<string> Sessions { get; set; } = new List<string>();
        /// <summary>The page that last showed this thread; not saved.</summary>
        [JsonIgnore] public SessionPage? Page { get; set; }
        /// <summary>The thread a tree row stands for, under the self-tests' names (rows are tagged with the thread itself).</summary>
        [JsonIgnore] public WorkThread Thread => this;
        [JsonIgnore] public WorkThread Dest => this;
    }

    /// <summary>Our areas, products, the threads, and each one's title — as names.</summary>
    public sealed class WorkIndex
    {
        /// <summary>
        /// Computed once, on first use of the type; the environment variable and the folder move
        /// are not looked at again.
        /// </summary>
        public static string Folder { get; } = ApplicationData();

        static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            WriteIndented = true,
            Converters = { new JsonStringEnumConverter() }
        };

        static string ApplicationData()
        {
            // An override folder, taken as is when set.
            var own = Environment.GetEnvironmentVariable("STRATUM_WORK_DATA");
            // The StratumCode subfolder is appended to the override path.
            if (!string.IsNullOrEmpty(own)) return Path.Combine(own, "StratumCode");
            return ApplicationDataCore();
        }

        // The local appdata folder; an earlier folder name is moved over once.

        static string ApplicationDataCore()
        {
            var roaming = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Lorledor");
            var folder = Path.Combine(roaming, "StratumCode");
            var pre23 = Path.Combine(roaming, "StratumWork"); // the earlier folder name
            // Moves only when the new folder is absent. A failed move is swallowed and the new
            // path is returned anyway; Save creates it when writing.
            try { if (!Directory.Exists(folder) && Directory.Exists(pre23)) Directory.Move(pre23, folder); }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
            return folder;
        }
        public static string IndexPath => Path.Combine(Folder, "index.json");
        public static string FileName => Path.GetFileName(IndexPath);

        public static WorkIndex Load(string path = null)
        {
            path = path ?? IndexPath;
            // A missing file, or a file holding the JSON literal null, gives an empty index.
            if (!File.Exists(path)) return new WorkIndex();
            return JsonSerializer.Deserialize<WorkIndex>(File.ReadAllText(path), JsonOptions) ?? new WorkIndex();
        }

        /// <summary>Written through a swap, so a crash leaves it whole.</summary>
        public void Save(string path = null)
        {
            path = path ?? IndexPath;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Writes a side file first, then swaps it in. File.Replace needs an existing target,
            // so the first save moves instead, and a leftover .new from a crash is overwritten.
            var next = path + ".new";
            File.WriteAllText(next, JsonSerializer.Serialize(this, JsonOptions));
            if (File.Exists(path)) File.Replace(next, path, path + ".bak");
            else File.Move(next, path);
        }

        public List<WorkArea> Areas { get; set; } = new List<WorkArea>();

        /// <summary>The folders of the saved index's threads.</summary>
        public static IEnumerable<string> Folders => Load().Threads.Select(t => t.Folder);

        public Dictionary<string, string> SideOf { get; set; } = new Dictionary<string, string>();
        public Dictionary<string, string> Names { get; set; } = new Dictionary<string, string>();

        /// <summary>Every thread, across all areas and products.</summary>
        public IEnumerable<WorkThread> Threads => this.Areas.SelectMany(a => a.Products).SelectMany(p => p.Threads);

        /// <summary>
        /// The first matching thread wins; Assign keeps a session in at most one thread.
        /// </summary>
        public WorkThread ThreadOf(string sessionId) => this.Threads.FirstOrDefault(t => t.Sessions.Contains(sessionId));

        public (WorkArea area, WorkProduct product)? Owner(WorkThread thread)
        {
            // Matches by reference, since WorkThread does not override Equals.
            foreach (var a in this.Areas) foreach (var p in a.Products) if (p.Threads.Contains(thread)) return (a, p);
            return null;
        }

        /// <summary>Moves a session to a thread (or nowhere, for null).</summary>
        public void Assign(string sessionId, WorkThread thread)
        {
            // Cleared from every thread first so a session ends up in at most one; a null thread
            // only unassigns it.
            foreach (var t in this.Threads) t.Sessions.Remove(sessionId);
            if (thread != null && !thread.Sessions.Contains(sessionId)) thread.Sessions.Add(sessionId);
        }

        /// <summary>Drops an area, a product or a thread, whichever the item is.</summary>
        public void Remove(object item)
        {
            // Items of any other type are ignored, and each list drops only its first matching
            // entry.
            switch (item)
            {
                case WorkArea a: this.Areas.Remove(a); break;
                case WorkProduct p: foreach (var a in this.Areas) a.Products.Remove(p); break;
                case WorkThread th: foreach (var a in this.Areas) foreach (var p in a.Products) p.Threads.Remove(th); break;
            }
        }
    }
}
