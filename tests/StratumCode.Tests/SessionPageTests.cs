/*
 * Shows one written transcript in a SessionPage and checks that its prompt and its reply both
 * appear among the conversation control's entries. The page's awaits return through a Windows
 * Forms context. The test installs that context, pumps it with Application.DoEvents until showing
 * completes, then restores the previous one. Host is a minimal IWorkHost that answers with empty
 * or fixed values and ignores every notice.
 */
using Lorledor.UI;
using Lorledor.Work;

namespace StratumCode.Tests;

/// <summary>The session page: a session's transcript shown as its conversation (needs Xvfb).</summary>
[Collection("cli")]
public class SessionPageTests
{
    [Fact]
    public void ShowsASessionsTurns()
    {
        var session = TestEnv.Session(TestEnv.Transcript("page",
            TestEnv.User("Where do the otters sleep?"), TestEnv.Assistant([TestEnv.Text("In holts by the river.")])));
        // The current context is kept so the finally block can put it back for later tests.
        var outer = SynchronizationContext.Current;
        // The page reads the transcript off-thread and comes back through the Windows Forms context.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        try
        {
            using var page = new SessionPage(new Host(), false);
            // Blocking on the task here would stall it, since its continuations need this thread's
            // message pump, so DoEvents runs them until it completes.
            var shown = page.ShowAsync(session);
            while (!shown.IsCompleted) Application.DoEvents();
            // GetResult rethrows any exception raised while showing the page.
            shown.GetAwaiter().GetResult();

            // Exactly one StratumConversation is expected among the page's direct controls.
            var texts = page.Controls.OfType<StratumConversation>().Single().Entries.Select(e => e.Text).ToList();
            Assert.Contains("Where do the otters sleep?", texts);
            Assert.Contains("In holts by the river.", texts);
        }
        finally
        {
            SynchronizationContext.SetSynchronizationContext(outer);
        }
    }

    // Only what showing a session asks of its window.
    sealed class Host : IWorkHost
    {
        /// <summary>
        /// Members that showing a session does not use return null! or defaults, Licensed is always
        /// false, RecapOn is false and ChaptersOn is true.
        /// </summary>
        public ClaudeRunner Cli => null!;
        public bool Licensed(string what) => false;
        public string Mode => "default";
        public WorkIndex Index { get; } = new();
        public IReadOnlyList<SessionInfo> Sessions => [];
        public SessionInfo SessionById(string id) => null!;
        public bool IsOpenElsewhere(string id) => false;
        public HashSet<string> Ours { get; } = [];
        public string FolderFor(WorkThread t) => null!;
        public void SaveIndex() { }
        public void Status(string text) { }
        public void ShowUsage(Usage usage) { }
        public Task AfterSendAsync(string sessionId, bool select) => Task.CompletedTask;
        public void RunningChanged() { }
        public void ContextChanged(SessionPage page) { }
        public long? WindowFor(string model) => null;
        public void RememberWindow(string model, long window) { }
        public Choice ChoiceFor(object target) => null!;
        public void RememberModel(string modelId) { }
        public void OpenFile(string fullPath, int line, SessionPage from) { }
        public void ActivatePage(SessionPage page) { }
        public void SetMode(string mode) { }
        public bool RecapOn => false;
        public bool ChaptersOn => true;
        /// <summary>
        /// ChaptersWidth has a setter so the page can store a new width.
        /// </summary>
        public int ChaptersWidth { get; set; } = 200;
        public void SideAnswered(SessionPage side, string answer) { }
        public string TitleSession(string id, string title) => title;
        public void AnswerEnded(SessionPage page, string answer, bool stopped) { }
        public void Waiting(SessionPage page, string what) { }
        public string WorktreeName(object target, string folder, string prompt) => null!;
        public BgSession BackgroundOf(string sessionId) => null!;
        public void BackgroundChanged(string sentTo) { }
    }
}
