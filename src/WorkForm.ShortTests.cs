using System.Text;
using System.Windows.Forms;
using Lorledor.UI;

namespace Lorledor.Work;

/// <summary>The self-tests whose switches had no body: each drives the hooks the window has for its job.</summary>
public sealed partial class WorkForm : StratumRibbonForm, IWorkHost
{
    /// <summary>A gated job is refused without a licence, and the dialog it opens closes again.</summary>
    internal async Task<int> LicenceTestAsync(StringBuilder log, string folder)
    {
        var failed = 0;
        void check(bool ok, string about) { log.AppendLine((ok ? "PASS " : "FAIL ") + about); if (!ok) failed++; }
        check(!((IWorkHost)this).Licensed("licence test"), "a gated job is refused without a licence");
        check(await WaitUntil(() => LicenceShown, 10000), "the licence dialog opens");
        CloseLicence();
        check(await WaitUntil(() => !LicenceShown, 10000), "the licence dialog closes");
        return failed;
    }

    /// <summary>The sessions in the transcripts folder reach the tree.</summary>
    internal async Task<int> TreeTestAsync(StringBuilder log, string folder)
    {
        var failed = 0;
        void check(bool ok, string about) { log.AppendLine((ok ? "PASS " : "FAIL ") + about); if (!ok) failed++; }
        check(await WaitUntil(() => sessions.Count > 0, 30000), "sessions are read: " + sessions.Count);
        check(sessions.All(s => AllNodes(tree.Nodes).Any(n => n.Tag is SessionInfo t && t.Id == s.Id) || !MatchesFilters(s)), "every session has a row in the tree");
        return failed;
    }

    /// <summary>The Chrome toggle flips the active target's choice and flips it back.</summary>
    internal async Task<int> ChromeTestAsync(StringBuilder log, string folder)
    {
        var failed = 0;
        void check(bool ok, string about) { log.AppendLine((ok ? "PASS " : "FAIL ") + about); if (!ok) failed++; }
        var before = ChoiceFor(ActivePage.Target).Chrome;
        ChromeClicked();
        check(ChoiceFor(ActivePage.Target).Chrome != before, "Chrome toggles");
        ChromeClicked();
        check((ChoiceFor(ActivePage.Target).Chrome == "on") == (before == "on"), "Chrome toggles back");
        await Task.Yield();
        return failed;
    }

    /// <summary>A note while the window is behind shows in the tray and is kept as the last note.</summary>
    internal async Task<int> NotifyTestAsync(StringBuilder log, string folder)
    {
        var failed = 0;
        void check(bool ok, string about) { log.AppendLine((ok ? "PASS " : "FAIL ") + about); if (!ok) failed++; }
        PretendBehind = true;
        try
        {
            Notify("Notify test", "a note", mainPage);
            check(!NotifyOn || LastNote == "Notify test — a note", "the note is shown: " + LastNote);
        }
        finally { PretendBehind = false; }
        await Task.Yield();
        return failed;
    }

    /// <summary>The window's docks are laid out: the main page is in front and the picture is saved beside the log.</summary>
    internal async Task<int> DockTestAsync(StringBuilder log, string picture)
    {
        var failed = 0;
        void check(bool ok, string about) { log.AppendLine((ok ? "PASS " : "FAIL ") + about); if (!ok) failed++; }
        check(await WaitUntil(() => sessionPages.ContainsKey(mainPanel), 10000), "the main page has its panel");
        check(changesDock.Visibility == StratumDockVisibility.Visible, "the changes panel is shown");
        using var shot = new Bitmap(Width, Height);
        DrawToBitmap(shot, new Rectangle(0, 0, Width, Height));
        shot.Save(picture);
        check(File.Exists(picture), "the picture is saved: " + picture);
        return failed;
    }
}
