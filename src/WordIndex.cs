using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;

namespace Lorledor.Work;

/// <summary>
/// Per session extracted transcript text, kept for fast word search.
/// </summary>
internal sealed class WordIndex
{
    public static string Folder => Path.Combine(WorkIndex.Folder, ".wordindex");

    private static string ManifestPath => Path.Combine(Folder, "words.json");

    private Dictionary<string, Read> entries = new();

    // Taken for the whole read-merge-write inside UpdateAsync. Each refresh resumes from an offset
    // it read at its own start, so two running at once would both write, and whichever lands first
    // has its new turns stepped around by the other's later write.
    private readonly SemaphoreSlim gate = new(1, 1);

    public WordIndex()
    {
        try
        {
            if (File.Exists(ManifestPath))
                entries = JsonSerializer.Deserialize<Dictionary<string, Read>>(File.ReadAllText(ManifestPath)) ?? new();
        }
        catch (Exception)
        {
            // An unreadable manifest counts as empty, so every session is behind and is rebuilt
            // from byte 0.
            entries = new();
        }
    }

    /// <summary>
    /// How many of these sessions have changed since the index last read them - new turns or words,
    /// or a brand new transcript.
    /// </summary>
    public int Behind(IEnumerable<SessionInfo> sessions)
    {
        return sessions.Count(IsBehind);
    }

    private bool IsBehind(SessionInfo session)
    {
        // A last line with no newline yet is never counted in Offset, so a file that has not been
        // written since the last read is not behind either.
        return !entries.TryGetValue(session.Id, out Read? last) || last.Path != session.Path || last.Offset != session.Size && last.Ticks != session.LastWrite.Ticks;
    }

    /// <summary>
    /// Reads any transcripts new since the last pass into their word files. The expensive one-off
    /// is a session's first pass; after that each read starts where the last one finished, so only
    /// the newly written tail is parsed again.
    /// </summary>
    public async Task UpdateAsync(IReadOnlyList<SessionInfo> sessions, IProgress<(int Done, int Of)>? progress = null)
    {
        await gate.WaitAsync();
        try
        {
            List<SessionInfo> todo = sessions.Where(IsBehind).ToList();
            if (todo.Count == 0)
                return;

            Directory.CreateDirectory(Folder);

            int done = 0;
            Action<SessionInfo> takeIn = s =>
            {
                Read? previous = null;
                // Workers share entries, so every access takes the lock. Take runs outside it so
                // that file reads are not serialised.
                lock (entries)
                    entries.TryGetValue(s.Id, out previous);

                Read fresh = Take(s, previous);
                lock (entries)
                    entries[s.Id] = fresh;

                // Workers finish in any order, so the count is bumped atomically and reports may
                // arrive out of order.
                progress?.Report((Interlocked.Increment(ref done), todo.Count));
            };

            // Task.Run keeps the blocking Parallel.ForEach off the caller's thread. At most four
            // transcripts are read at once.
            await Task.Run(() => Parallel.ForEach(todo, new ParallelOptions { MaxDegreeOfParallelism = 4 }, takeIn));

            lock (entries)
                File.WriteAllText(ManifestPath, JsonSerializer.Serialize(entries));
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Reads one transcript from where this index last reached in it and appends the turns found
    /// there to whatever it already wrote. If the file is not as long as it was the old word file
    /// is simply thrown away and rebuilt.
    /// </summary>
    private static Read Take(SessionInfo session, Read? previous)
    {
        string wordFile = Path.Combine(Folder, session.Id + ".txt");
        try
        {
            using FileStream stream = new(session.Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);

            // Resume only when the path is unchanged and the saved offset still fits inside the
            // file. Otherwise read again from byte 0.
            long from = previous is not null && previous.Path == session.Path && previous.Offset <= stream.Length
                ? previous.Offset
                : 0;

            // The writer below appends, so a restart from 0 has to drop the old word file first or
            // its turns would appear twice.
            if (from == 0 && File.Exists(wordFile))
                File.Delete(wordFile);

            stream.Seek(from, SeekOrigin.Begin);

            using StreamWriter writer = new(wordFile, append: true, new UTF8Encoding(false));

            byte[] buffer = new byte[64 * 1024];
            MemoryStream line = new();
            long position = from;
            long lineStart = from;

            int read;

            while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
            {
                int start = 0;

                for (int i = 0; i < read; i++)
                {
                    if (buffer[i] != (byte)'\n')
                        continue;

                    line.Write(buffer, start, i - start);
                    AddLine(line, writer);
                    line.SetLength(0);

                    start = i + 1;
                    // position is the file offset of buffer[0], so with from = 100 and a newline
                    // at i = 49, the next line starts at byte 150.
                    lineStart = position + i + 1;
                }

                // Bytes after the last newline carry into the next buffer, so a line split across
                // two 64 KB reads is still handled as one line.
                line.Write(buffer, start, read - start);

                position += read;
            }

            // lineStart is where the last complete, written, line began - the resume point. Anything
            // still buffered in `line` was read but never counted, so stopping here means the next
            // pass rereads that partial line from the start rather than missing its first half.
            return new Read(session.Path, lineStart, session.LastWrite.Ticks);
        }
        catch (Exception)
        {
            // On failure the word file may already hold some of this pass's turns, so the offset
            // falls back to 0: the session stays behind and the next pass rebuilds it whole.
            return new Read(session.Path, 0, 0);
        }
    }

    /// <summary>
    /// Pulls one line's turns out of its JSON envelope and writes each as one line: a speaker
    /// letter, a tab, then the text.
    /// </summary>
    private static void AddLine(MemoryStream line, StreamWriter writer)
    {
        if (line.Length < 20)
            return;

        // GetBuffer can be longer than the written data, so the span is cut to Length.
        ReadOnlySpan<byte> bytes = line.GetBuffer().AsSpan(0, (int)line.Length);

        if (bytes.StartsWith("{\"type\":\"api-request"u8))
            return;

        // A plain byte search first, so most lines skip the JSON parse. The parsed type check
        // below is the one that decides.
        if (bytes.IndexOf("\"type\":\"user\""u8) < 0 && bytes.IndexOf("\"type\":\"assistant\""u8) < 0)
            return;

        try
        {
            using JsonDocument document = JsonDocument.Parse(line.GetBuffer().AsMemory(0, (int)line.Length));

            JsonElement root = document.RootElement;

            string type = Transcripts.Str(root, "type");

            if (type != "user" && type != "assistant")
                return;

            if (Transcripts.Str(root, "isMeta") == "True" || Transcripts.Str(root, "isSidechain") == "True")
                return;

            foreach (Turn turn in Transcripts.TurnsOf(root))
            {
                char who = turn.Who switch
                {
                    "You" => 'Y',
                    "Claude" => 'C',
                    "Tool" => 'T',
                    _ => '\0'
                };

                if (who == '\0' || turn.Text.Length == 0)
                    continue;

                writer.Write(who);
                writer.Write('\t');
                // Line breaks inside a turn become spaces, so each turn stays exactly one line in
                // the word file.
                writer.WriteLine(turn.Text.Replace('\r', ' ').Replace('\n', ' '));
            }
        }
        catch (JsonException)
        {
        }
    }

    /// <summary>
    /// How many times each of those sessions' extracted text contains <paramref name="words"/>,
    /// counted case-insensitively, from that extracted text rather than the JSONL itself. A blank
    /// search finds nothing.
    /// </summary>
    public async Task<Dictionary<string, int>> FindAsync(IReadOnlyList<SessionInfo> sessions, string words)
    {
        var hits = new ConcurrentDictionary<string, int>();

        // Only this check trims. The search below uses words exactly as passed.
        if (words.Trim().Length == 0)
            return new Dictionary<string, int>();

        await Task.Run(() => Parallel.ForEach(sessions, session =>
        {
            string wordFile = Path.Combine(Folder, session.Id + ".txt");

            if (!File.Exists(wordFile))
                return;

            string text;

            try
            {
                text = File.ReadAllText(wordFile);
            }
            catch (Exception)
            {
                return;
            }

            int where = 0, count = 0;

            while ((where = text.IndexOf(words, where, StringComparison.OrdinalIgnoreCase)) >= 0)
            {
                count++;
                where += words.Length;
            }

            if (count > 0)
                hits[session.Id] = count;
        }));

        return new(hits);
    }

    public void Forget(IEnumerable<string> liveIds)
    {
        HashSet<string> live = new(liveIds);

        lock (entries)
        {
            bool changed = false;

            // ToList takes a copy of the keys, so removing entries does not disturb the
            // enumeration.
            foreach (string id in entries.Keys.Where(k => !live.Contains(k)).ToList())
            {
                entries.Remove(id);
                changed = true;

                try
                {
                    File.Delete(Path.Combine(Folder, id + ".txt"));
                }
                catch (Exception)
                {
                }
            }

            if (changed)
            {
                try
                {
                    if (Directory.Exists(Folder))
                        File.WriteAllText(ManifestPath, JsonSerializer.Serialize(entries));
                }
                catch (Exception)
                {
                }
            }
        }
    }

    // Offset rather than a line or byte count because it's where the next Take picks up, so it has
    // to be a real position in the one file it's describing: past the last newline it converted,
    // whether or not that transcript has a newline at the very end at all.
    private sealed record Read(string Path, long Offset, long Ticks);
}
