/*
 * Runs a self-test of this window and returns how many checks failed. It first checks the ribbon
 * structure: every button has an icon, the title bar items, the send button image and the window
 * icon. It then hides the chats panel with Ctrl+B and brings it back with the layout button,
 * checking the saved setting and the layout after each step. Next it checks the status bar's
 * progress panels. Last, it saves screenshots of the status bar, the ribbon and the send button
 * under the light and dark themes, and puts the original theme back afterwards.
 */
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using Lorledor.UI;

namespace Lorledor.Work;

public sealed partial class WorkForm : StratumRibbonForm, IWorkHost
{
    /// <summary>
    /// Runs the structure and live checks against this window, writing each result to
    /// <paramref name="log"/> and the screenshots into <paramref name="folder"/>.
    /// Returns the number of failed checks.
    /// </summary>
    internal async Task<int> IconTestAsync(StringBuilder log, string folder)
    {
        var failed = 0;
        // The local helper writes a PASS or FAIL line to the log and counts each failure in the
        // captured `failed` variable, which the method returns.
        void Check(bool ok, string msg)
        {
            log.Append(ok ? "PASS  " : "FAIL  ").AppendLine(msg);
            if (!ok) failed++;
        }
        // Waits before the first check so that pending UI work can finish. The later 200 and 300
        // ms waits do the same after each change.
        await Task.Delay(500);
        // Structure checks first.
        var missing = ButtonsWithoutIcons();
        Check(missing.Count == 0,
            Module.ʘ(2841)
            + (missing.Count > 0 ? Module.ʘ(2842) + string.Join(Module.ʘ(233), missing) : Module.ʘ(74)));
        var titles = Ribbon.TitleBarItems.Select(i => i.Text).ToList();
        // Passes only if the title bar texts match the three expected ones, in that order, and
        // every item is a StratumRibbonButton with an image.
        Check(titles.SequenceEqual([Module.ʘ(1960), Module.ʘ(1963), Module.ʘ(1965)])
              && Ribbon.TitleBarItems.All(i => i is StratumRibbonButton && i.Image != null),
            Module.ʘ(2843) + string.Join(Module.ʘ(233), titles));
        Check(!Ribbon.Pages.SelectMany(p => p.Groups).Any(g => g.Text == Module.ʘ(1960)), Module.ʘ(2844));
        Check(mainPage.SendButton.ImageName == Module.ʘ(1479) && StratumImages.Exists(Module.ʘ(1479)), Module.ʘ(2845));
        Check(Icon != null && StratumForm.DefaultIcon != null && Icon.Handle == StratumForm.DefaultIcon.Handle, Module.ʘ(2846));
        // Makes sure the chats panel is shown so the toggle starts from a known state. The
        // splitter and dockHost width recorded next are the baseline.
        if (!ChatsShown) ShowChats(true);
        await Task.Delay(200);
        var splitter = split.SplitterDistance;
        var chatWidth = dockHost.Width;
        // 0x100 is the Windows key-down message. Ctrl+B is sent through ProcessCmdKey, so no real
        // keyboard input is needed.
        var keyMessage = new Message { Msg = 0x100 };
        ProcessCmdKey(ref keyMessage, Keys.Control | Keys.B);
        await Task.Delay(200);
        // Hiding the chats panel must widen dockHost past its recorded width and uncheck the
        // layout button.
        Check(!ChatsShown && ReadSetting(Module.ʘ(2256)) == Module.ʘ(553) && dockHost.Width > chatWidth && layoutButton?.Checked == false,
            $"{Module.ʘ(2847)}{chatWidth}{Module.ʘ(516)}{dockHost.Width}{Module.ʘ(2848)}");

        layoutButton!.PerformClick();                                            // …and the gear restores it
        await Task.Delay(200);
        // The splitter may differ from its recorded position by up to 2 pixels after the panel is
        // restored.
        Check(ChatsShown && ReadSetting(Module.ʘ(2256)) == Module.ʘ(74) && Math.Abs(split.SplitterDistance - splitter) <= 2 && layoutButton.Checked,
            $"{Module.ʘ(2849)}{splitter}{Module.ʘ(516)}{split.SplitterDistance}");

        Directory.CreateDirectory(folder);
        Check(!Ribbon.Pages.SelectMany(p => p.Groups).Any(g => g.Text == Module.ʘ(868) || g.Items.OfType<StratumRibbonProgress>().Any()),
            Module.ʘ(2850));
        var status = Controls.OfType<StratumStatusBar>().First();
        Check(status.Panels.Where(p => p.Progress.HasValue).Select(p => p.Label).ToList().SequenceEqual([Module.ʘ(1987), Module.ʘ(1988), Module.ʘ(1989)])
              && status.Panels.Where(p => p.Progress.HasValue).All(p => p.LabelBeforeProgress && p.ProgressWarnAt == 80),
            Module.ʘ(2851) + string.Join(Module.ʘ(233), status.Panels.Where(p => p.Progress.HasValue).Select(p => $"{p.Label}{Module.ʘ(117)}{p.Progress}{Module.ʘ(2332)}{p.Text}")));
        Application.DoEvents();
        // Math.Max(1, …) keeps the bitmap size at least 1×1, because a zero width or height would
        // make the Bitmap constructor throw.
        using (var shot = new Bitmap(Math.Max(1, status.Width), Math.Max(1, status.Height)))
        {
            status.DrawToBitmap(shot, new Rectangle(0, 0, shot.Width, shot.Height));
            shot.Save(Path.Combine(folder, Module.ʘ(2852)));
        }
        // The check is skipped when Value is negative. Otherwise the progress must equal the
        // rounded percentage of Value clamped to [0, 1]. For example, 0.456 gives 46 and 1.3 gives
        // 100.
        Check(firstUsage.Value < 0 || firstUsage.Panel.Progress == (int)Math.Round(Math.Clamp(firstUsage.Value, 0d, 1d) * 100),
            Module.ʘ(2853) + firstUsage.Figure);
        // The theme is restored in the finally block, so it comes back even if a capture or save
        // throws.
        var originalTheme = StratumTheme.Current;
        try
        {
            foreach (var (theme, tag) in new[] { (StratumTheme.Light, Module.ʘ(2854)), (StratumTheme.Dark, Module.ʘ(2855)) })
            {
                StratumTheme.Apply(theme);
                Application.DoEvents();
                await Task.Delay(300);
                Application.DoEvents();
                // A maximized window can't be resized, so the window is made normal before it is
                // widened to 2400 pixels. The width is not reset afterwards.
                if (Width < 2400)
                {
                    WindowState = FormWindowState.Normal;
                    Width = 2400;
                    Application.DoEvents();
                    await Task.Delay(300);
                }
                // The capture covers the full window width and reaches 40 pixels below the ribbon.
                using (var zoomed = new Bitmap(Width, Ribbon.Bottom + 40))
                {
                    DrawToBitmap(zoomed, new Rectangle(0, 0, zoomed.Width, zoomed.Height));
                    zoomed.Save(Path.Combine(folder, Module.ʘ(2856) + tag + Module.ʘ(974)));
                    var send = mainPage.SendButton;
                    using (var btn = new Bitmap(Math.Max(1, send.Width), Math.Max(1, send.Height)))
                    {
                        send.DrawToBitmap(btn, new Rectangle(0, 0, btn.Width, btn.Height));
                        btn.Save(Path.Combine(folder, Module.ʘ(2857) + tag + Module.ʘ(974)));
                    }
                }
            }
        }
        finally
        {
            StratumTheme.Apply(originalTheme);
        }
        return failed;
    }
}
