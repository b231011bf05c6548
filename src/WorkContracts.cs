using System.Collections.Generic;
using System.Threading.Tasks;

namespace Lorledor.Work
{
    // The host Shell is what can hand out licences and list sessions. UI is what is actually
    // on screen right now, so a page that gets torn away can find its way back.

    /// <summary>What a page can ask of the Work surface that owns it.</summary>
    public interface IWorkHost
    {
        ClaudeRunner Cli { get; }
        bool Licensed(string what);
        string Mode { get; }                         // autopilot, plan, ...
        WorkIndex Index { get; }                     // persisted threads: meta, pin
        IReadOnlyList<SessionInfo> Sessions { get; } // the sessions CLI's own history (titles, preview)
        SessionInfo SessionById(string id);
        bool IsOpenElsewhere(string id);             // another running program is holding this session
        HashSet<string> Ours { get; }                // session ids we hold; protected from cleanup
        string FolderFor(WorkThread t);              // workspace, else worktree, else launch folder
        void SaveIndex();
        void Status(string text);
        void ShowUsage(Usage usage);                 // the Cost strip under a finished turn
        /// <summary>
        /// Returns a Task, so a caller that needs the list re-read and the session protected must
        /// await it first.
        /// </summary>
        System.Threading.Tasks.Task AfterSendAsync(string sessionId, bool select); // list, re-read, protect
        void RunningChanged();                       // some turn just started or stopped
        void ContextChanged(SessionPage page);       // that turn's context window, once
        /// <summary>
        /// Nullable, so there is room to say no window has been measured for that model yet.
        /// </summary>
        long? WindowFor(string model);               // what this model's window measured, last time
        void RememberWindow(string model, long window);
        Choice ChoiceFor(object target);             // this thread's model+effort, else the seed
        void RememberModel(string modelId);          // a catalogue of names costs nothing: record it
        void OpenFile(string fullPath, int line, SessionPage from); // a badge or reference, any surface
        void ActivatePage(SessionPage page);         // bring one session's page to the front
        void SetMode(string mode);                   // reissue the UI with ?mode=, same machine
        bool RecapOn { get; }                        // the away-recap here, not prefs.os.recap
        bool ChaptersOn { get; }
        /// <summary>
        /// Settable, unlike the two flags above, so a page can hand back a width it changed.
        /// </summary>
        int ChaptersWidth { get; set; }
        void SideAnswered(SessionPage side, string answer);   // a /btw titled and not to resume
        string TitleSession(string id, string title);         // write Title to that session's .jsonl
        void AnswerEnded(SessionPage page, string answer, bool stopped); // a send stopped; feed the mixer
        void Waiting(SessionPage page, string what);          // a tool says why it stopped (plan, for now)
        string WorktreeName(object target, string folder, string prompt); // git when sure, else a name for it
        BgSession BackgroundOf(string sessionId);             // the channel doing that resume, if one is
        void BackgroundChanged(string sentTo);                // roll it up, tell the idle pages again
    }

    /// <summary>
    /// InProgress is the first member and so the default value; a ThreadState that was never
    /// assigned reads as InProgress, not Finished. Adding a state anywhere but the end renumbers
    /// the others.
    /// </summary>
    public enum ThreadState { InProgress, WaitingOnYou, Finished }
}
