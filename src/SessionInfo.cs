/*
 * Records for a saved conversation transcript and its turns; SessionInfo computes recency, display
 * folder and text on every access, rereading the file each time Text is read.
 */
using System;

namespace Lorledor.Work {
    public sealed record SessionInfo(string Id, string Path, string Cwd, string Branch, string Title, string FirstPrompt, DateTime Started, DateTime LastWrite, long Size, string Entrypoint) {
        public bool RecentlyWritten {
            get {
                // Compares against local time, so LastWrite must be local: written 2.5 minutes ago
                // gives true, exactly 3 gives false.
                return DateTime.Now - LastWrite < TimeSpan.FromMinutes(3.0);
            }
        }
        public string FolderName {
            get {
                return Transcripts.FriendlyFolder(Cwd);
            }
        }
        /// <summary>The conversation's turns as text, one a line (empty while the transcript is missing).</summary>
        public string Text => System.IO.File.Exists(Path) ? string.Join("\n", Transcripts.ReadConversation(Path).Select(t => t.Text)) : "";
    }
    public sealed record Turn(string Who, string Text, string? Detail = null, string? Id = null, string? Model = null, string? Name = null, string? Input = null);
}
