using Lorledor.UI;
using Lorledor.Work;

namespace StratumCode.Tests;

/// <summary>The main window's tree: what the filter box lists.</summary>
public partial class WorkFormTests
{
    [Fact]
    public void OnlyTokensInTheFilterListTheSessionsTheirFilterKeeps()
    {
        var read = Session("only", "A read weasel");
        var unread = Session("only", "An unread stoat");
        Open(form =>
        {
            var tree = Field<StratumTree>(form, "tree");
            bool listed(string id) => Nodes(tree.Nodes).Any(n => (n.Tag as SessionInfo)?.Id == id);
            Assert.True(Pump(() => listed(read) && listed(unread)), "the sessions never came into the tree");
            var sessions = Field<List<SessionInfo>>(form, "sessions");
            Seen.MarkRead(sessions.Where(s => s.Id == read));
            Seen.MarkUnread(sessions.Where(s => s.Id == unread));
            var filter = Field<StratumTextBox>(form, "filterBox");
            try
            {
                filter.Text = "only:unanswered";
                Assert.True(listed(unread) && !listed(read));
                filter.Text = "only:worked";
                Assert.True(listed(read) && !listed(unread));
            }
            finally
            {
                filter.Text = "";
            }
        });
    }

    [Fact]
    public void AWordOnlyALaterPromptHoldsListsItsSession()
    {
        var id = Session("words", "Tell me of zebras", "And of quokkas too");
        Open(form =>
        {
            var tree = Field<StratumTree>(form, "tree");
            bool listed() => Nodes(tree.Nodes).Any(n => (n.Tag as SessionInfo)?.Id == id);
            Assert.True(Pump(listed), "the session never came into the tree");
            var filter = Field<StratumTextBox>(form, "filterBox");
            try
            {
                filter.Text = "quokkas";
                Assert.False(listed());
                Assert.True(Pump(listed), "the word search's session never came into the tree");
            }
            finally
            {
                filter.Text = "";
            }
        });
    }

    /// <summary>A transcript of the given prompts, each answered; its session id.</summary>
    static string Session(string project, params string[] prompts) => Path.GetFileNameWithoutExtension(
        TestEnv.Transcript(project, [.. prompts.SelectMany(p => new[] { TestEnv.User(p), TestEnv.Assistant([TestEnv.Text("Noted.")]) })]));
}
