/*
 * Rebuilds the version history of web-page files (HTML, SVG and similar) from session transcript
 * logs, and lets the user copy, restore or diff those versions. Read scans each session's JSON
 * lines for Write, Edit and MultiEdit tool calls that got a non-error result, then groups them by
 * file, ignoring case. FillVersions rebuilds each version's text, replaying forward from the first
 * whole-file write or, when there is none, walking back from the text on disk. Texts are held with
 * LF line endings, and WriteCopy and Restore put CRLF back when the file on disk uses it. Copies
 * and backups go in a per-file folder under WorkIndex.Folder.
 */
namespace Lorledor.Work;

using System.Security.Cryptography;
using System.IO;
using System.Text.Json;

public sealed record Artifact(string Path) {
	public string Key => Path.ToLowerInvariant();
	public string Name => System.IO.Path.GetFileName(Path);
	public string Folder => System.IO.Path.GetDirectoryName(Path) ?? "";
	public string Ext => System.IO.Path.GetExtension(Path).ToLowerInvariant();
	public List<ArtifactVersion> Versions { get; } = [];
	public bool Exists => File.Exists(Path);
	public bool InBrowser => Ext is ".md" or ".mermaid" or ".d2";
	/// <summary>
	/// The last version saved by an editing tool, so the rebuilt "Original" and "Now" versions
	/// never match.
	/// </summary>
	public ArtifactVersion? Edited => Versions.LastOrDefault(v => v.Tool is "Edit" or "MultiEdit" or "Write" or "NotebookEdit");
	/// <summary>When the newest version was written – MinValue with no versions.</summary>
	public DateTime Latest => Versions.Count == 0 ? DateTime.MinValue : Versions[^1].At;

	/// <summary>How many versions were saved by a tool, leaving out those with no tool, those saved by the user,
	/// and the rebuilt "Original" and "Now" versions, which no tool saved.</summary>
	public int Made => Versions.Count(v => v.Tool is not "" and not "user" and not "Original" and not "Now");
}

/// <summary>One stored version of an artifact – its number, when it was saved, the tool and session that saved it, the text,
/// and a note.</summary>
public sealed record ArtifactVersion(int Number, DateTime At, string Tool, string SessionId, string? Content, string Note) {
	/// <summary>
	/// The rebuilt original shows its note in place of "v0"; every other version shows "v" and its
	/// number, such as "v3".
	/// </summary>
	public string Label => Tool == "Original" ? Note : "v" + Number;
	public bool HasContent => Content != null;
}

public static class Artifacts {
	static readonly string[] pageExts = [".html", ".htm", ".svg", ".xhtml", ".mhtml"];

	public static bool IsPage(string path) => pageExts.Contains(System.IO.Path.GetExtension(path).ToLowerInvariant());

	/// <summary>
	/// The ordinal runs across all sessions, so Order breaks ties between calls with the same
	/// timestamp in reading order. The newest-touched artifacts come first.
	/// </summary>
	public static List<Artifact> Read(IEnumerable<SessionInfo> sessions) {
		var ops = new List<Op>();
		var ordinal = 0;
		foreach (var s in sessions) ordinal = ReadOne(s, ops, ordinal);

		var byFile = new List<Artifact>();
		foreach (var g in ops.GroupBy(o => o.File, StringComparer.OrdinalIgnoreCase)) {
			var a = new Artifact(g.Key);
			FillVersions(a, g.OrderBy(o => o.At).ThenBy(o => o.Order).ToList());
			if (a.Versions.Count > 0) byFile.Add(a);
		}
		return byFile.OrderByDescending(a => a.Latest).ToList();
	}

	// Each session file can be appended to while it's being read, so it's opened with full sharing.
	static int ReadOne(SessionInfo s, List<Op> ops, int ordinal) {
		if (!File.Exists(s.Path)) return ordinal;

		var edits = new List<(string Path, Op Op)>();
		var failed = new HashSet<string>();
		var answered = new HashSet<string>();
		try {
			using var fs = new FileStream(s.Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
			using var sr = new StreamReader(fs);
			while (sr.ReadLine() is { } line) {
				// A cheap substring check, so lines without either marker are never parsed as
				// JSON.
				var mightCall = line.Contains("\"tool_use\"");
				var mightSummarise = line.Contains("\"isSidechain\":false");
				if (!mightCall && !mightSummarise) continue;

				JsonDocument doc;
				try { doc = JsonDocument.Parse(line); } catch (JsonException) { continue; }
				using (doc) {
					var root = doc.RootElement;
					if (!root.TryGetProperty("message", out var msg) || !msg.TryGetProperty("content", out var content) || content.ValueKind != JsonValueKind.Array) continue;
					// A missing or unparsable timestamp falls back to the session's start time.
					var at = DateTime.TryParse(Transcripts.Str(root, "timestamp"), out var t) ? t.ToLocalTime() : s.Started;
					foreach (var c in content.EnumerateArray()) {
						var type = Transcripts.Str(c, "type");
						// A result can come on a later line than its call, so ids are collected
						// here and matched against the calls only after the whole file is read.
						if (type == "tool_result") {
							var id = Transcripts.Str(c, "tool_use_id");
							answered.Add(id);
							if (c.TryGetProperty("is_error", out var error) && error.ValueKind == JsonValueKind.True) failed.Add(id);
						} else if (type == "tool_use") {
							var name = Transcripts.Str(c, "name");
							if (name is not ("Write" or "Edit" or "MultiEdit")) continue;
							if (!c.TryGetProperty("input", out var input)) continue;
							var raw = Transcripts.Str(input, "file_path");
							if (raw.Length == 0 || !IsPage(raw)) continue;
							string full;
							// Relative paths are resolved against the session's working folder; a
							// path that can't be made full drops the call.
							try { full = System.IO.Path.GetFullPath(System.IO.Path.IsPathRooted(raw) ? raw : System.IO.Path.Combine(s.Cwd, raw)); } catch { continue; }
							// The input is cloned because the document it belongs to is disposed
							// at the end of the using block.
							edits.Add((Transcripts.Str(c, "id"), new Op(full, at, name, s.Id, input.Clone(), ordinal++)));
						}
					}
				}
			}
		} catch (IOException) {
			// a file that can't be read this pass is skipped
		}

		// Only calls that were answered and not marked as errors are kept; a call still waiting
		// for its result is left out.
		foreach (var (id, op) in edits) if (answered.Contains(id) && !failed.Contains(id)) ops.Add(op);
		return ordinal;
	}

	sealed record Op(string File, DateTime At, string Tool, string SessionId, JsonElement Input, int Order);

	static string ToLf(string s) => s.Replace("\r\n", "\n");

	/// <summary>
	/// Edit yields one change; any other tool yields one change per entry of its "edits" array, or
	/// none.
	/// </summary>
	static List<(string Old, string New, bool All)> Changes(Op op) {
		var list = new List<(string Old, string New, bool All)>();
		if (op.Tool == "Edit") list.Add(Edit(op.Input));
		else if (op.Input.TryGetProperty("edits", out var edits) && edits.ValueKind == JsonValueKind.Array)
			foreach (var e in edits.EnumerateArray()) list.Add(Edit(e));
		return list;
	}

	/// <summary>
	/// Returns null when the old string is empty or absent. With "aXbX", "X" and "Y", this gives
	/// "aYbX", or "aYbY" when replaceAll is set.
	/// </summary>
	static string? Substitute(string text, string oldStr, string newStr, bool replaceAll) {
		if (oldStr.Length == 0) return null;
		var idx = text.IndexOf(oldStr, StringComparison.Ordinal);
		if (idx < 0) return null;
		return replaceAll ? text.Replace(oldStr, newStr, StringComparison.Ordinal)
		                  : text[..idx] + newStr + text[(idx + oldStr.Length)..];
	}

	// takes one call's changes back out, last first, to get the text as it was before the call
	static string? Unapply(string? text, Op op) {
		// A Write can't be undone because the call doesn't hold the text it replaced.
		if (text is null || op.Tool == "Write") return null;
		var changes = Changes(op);
		for (var i = changes.Count - 1; i >= 0; i--) {
			var (oldStr, newStr, all) = changes[i];
			// An empty new string can't be found again to put the old text back.
			if (newStr.Length == 0) return null;
			text = Substitute(text, newStr, oldStr, all);
			if (text is null) return null;
		}
		return text;
	}

	static string? Apply(Op op, string? text) {
		if (op.Tool == "Write") return ToLf(Transcripts.Str(op.Input, "content"));
		// An edit needs the text before it; a null state stays null until the next Write.
		if (text is null) return null;
		foreach (var (oldStr, newStr, all) in Changes(op)) {
			text = Substitute(text, oldStr, newStr, all);
			if (text is null) return null;
		}
		return text;
	}

	static string? ReadCurrent(string path) {
		try {
			var info = new FileInfo(path);
			// Files of 8,000,000 bytes or more, and unreadable ones, count as having no current
			// text.
			return info.Exists && info.Length < 8_000_000 ? ToLf(File.ReadAllText(path)) : null;
		} catch {
			return null;
		}
	}

	static string Describe(Op op) {
		if (op.Tool == "Write") return "Wrote the whole file";
		if (op.Tool == "Edit") return "One edit";
		return $"{Changes(op).Count} edits at once";
	}

	static void FillVersions(Artifact a, List<Op> ops) {
		var current = ReadCurrent(a.Path);
		var states = new string?[ops.Count];
		// states[i] holds the text after call i, or null where it can't be known.
		var firstWrite = ops.FindIndex(o => o.Tool == "Write");
		string? before = null;
		for (var i = 0; i < ops.Count; i++) {
			// Before the first Write the text is unknown. For the calls [Edit, Write, Edit], the
			// states are [null, the written text, that text with the edit applied].
			before = i < firstWrite || firstWrite < 0 ? null : Apply(ops[i], before);
			states[i] = before;
		}

		string? baseline = null;
		var haveOriginal = false;
		// A backward pass runs only with no Write and a readable file. One failed Unapply leaves
		// every earlier state, and the baseline, null.
		if (firstWrite < 0 && current is not null) {
			// no call wrote the file whole, so walk back from what's on disk through every change
			var rev = current;
			for (var i = ops.Count - 1; i >= 0; i--) {
				states[i] = rev;
				rev = Unapply(rev, ops[i]);
			}
			baseline = rev;
			haveOriginal = true;
		}

		// The original is stamped one second before the first call, so it sorts ahead of it.
		if (haveOriginal) a.Versions.Add(new ArtifactVersion(0, ops[0].At.AddSeconds(-1), "Original", ops[0].SessionId, baseline, baseline is null ? "The original, unseen" : "The original, before Work began"));

		for (var i = 0; i < ops.Count; i++)
			a.Versions.Add(new ArtifactVersion(i + 1, ops[i].At, ops[i].Tool, ops[i].SessionId, states[i], states[i] is null ? Describe(ops[i]) + " (failed to apply against the other saved versions)" : Describe(ops[i])));

		// the file may have moved on since (other sessions, manual edits) without any of this
		var last = a.Versions[^1];
		// This also adds "Now" when the last rebuilt state is null. It is numbered after the calls
		// and dated by the file's last write time.
		if (current is not null && last.Content != current)
			a.Versions.Add(new ArtifactVersion(ops.Count + 1, File.GetLastWriteTime(a.Path), "Now", "", current, "As it is right now"));
	}

	public static string CopyFolder(string path) {
		// The first 12 hex characters of a SHA-1 of the lowercased path, so paths that differ only
		// in case share a folder, matching Artifact.Key.
		var hash = Convert.ToHexString(SHA1.HashData(System.Text.Encoding.UTF8.GetBytes(path.ToLowerInvariant()))).Substring(0, 12);
		var folder = System.IO.Path.Combine(WorkIndex.Folder, "copies", hash);
		Directory.CreateDirectory(folder);
		return folder;
	}

	public static string? WriteCopy(Artifact a, ArtifactVersion v) {
		if (v.Content is null) return null;
		var folder = CopyFolder(a.Path);
		// Named after the version number and extension, such as "v3.html", and overwritten on each
		// call.
		var path = System.IO.Path.Combine(folder, $"v{v.Number}{a.Ext}");
		File.WriteAllText(path, RestoreNewlines(a.Path, v.Content), new System.Text.UTF8Encoding(false));
		return path;
	}

	// copies are plain LF text, so put the original's CRLF back before writing
	static string RestoreNewlines(string path, string content) {
		try {
			// If the file on disk holds any CRLF, every LF in the content becomes CRLF; a missing
			// or unreadable file leaves the content as it is.
			if (File.Exists(path) && File.ReadAllText(path).Contains("\r\n")) return content.Replace("\n", "\r\n");
		} catch { }
		return content;
	}

	/// <summary>Restores one version, backing the current file up first.</summary>
	public static string? Restore(Artifact a, ArtifactVersion v) {
		// Returns null on success, or a message saying why the restore didn't happen.
		if (v.Content is null) return "There's no stored text for that version";
		try {
			// The backup name carries the local time to the second, so each restore keeps its own
			// backup; a missing parent folder is created in its place.
			if (File.Exists(a.Path)) File.Copy(a.Path, System.IO.Path.Combine(CopyFolder(a.Path), $"before-restore-{DateTime.Now:yyyyMMdd-HHmmss}{a.Ext}"), true);
			else Directory.CreateDirectory(System.IO.Path.GetDirectoryName(a.Path)!);
			File.WriteAllText(a.Path, RestoreNewlines(a.Path, v.Content), new System.Text.UTF8Encoding(false));
			return null;
		} catch (Exception ex) {
			return ex.Message;
		}
	}

	/// <summary>
	/// Writes both texts, with null as empty, into a fresh random folder as "a" and "b", then runs
	/// git diff --no-index on them. The result is "" when git can't be started.
	/// </summary>
	public static async Task<string> DiffAsync(string name, string? from, string? to, string fromLabel, string toLabel) {
		var dir = System.IO.Path.Combine(WorkIndex.Folder, "copies", "diff", System.IO.Path.GetRandomFileName());
		Directory.CreateDirectory(dir);
		var left = System.IO.Path.Combine(dir, "a");
		var right = System.IO.Path.Combine(dir, "b");
		await File.WriteAllTextAsync(left, from ?? "", new System.Text.UTF8Encoding(false));
		await File.WriteAllTextAsync(right, to ?? "", new System.Text.UTF8Encoding(false));

		var psi = new System.Diagnostics.ProcessStartInfo("git") { WorkingDirectory = dir, UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = System.Text.Encoding.UTF8 };
		// Arguments go through ArgumentList, so labels and paths need no quoting.
		foreach (var arg in new[] { "-c", "core.safecrlf=false", "diff", "--no-index", "--no-prefix", "--", "a", "b" }) psi.ArgumentList.Add(arg);

		try {
			using var git = System.Diagnostics.Process.Start(psi)!;
			var output = await git.StandardOutput.ReadToEndAsync();
			await git.WaitForExitAsync();
			// git names the files as given, so the "--- a" and "+++ b" header lines carry the labels.
			return output.Replace("\n--- a\n+++ b\n", "\n--- " + fromLabel + " · " + name + "\n+++ " + toLabel + " · " + name + "\n");
		} catch (Exception) {
			return "";
		} finally {
			// The temporary folder is removed on every path, and any failure to remove it is
			// ignored.
			try { Directory.Delete(dir, true); } catch { }
		}
	}

	/// <summary>
	/// Both strings are brought to LF so they match the stored texts, and replace_all counts only
	/// when it is literally true.
	/// </summary>
	internal static (string Old, string New, bool All) Edit(JsonElement e) =>
		(ToLf(Transcripts.Str(e, "old_string")), ToLf(Transcripts.Str(e, "new_string")),
		 e.TryGetProperty("replace_all", out var all) && all.ValueKind == JsonValueKind.True);
}
