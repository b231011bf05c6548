/*
 * Event handlers for the work form start async refreshes, the releases view, background starts and
 * CI polling, and helpers wait on a condition or task while keeping the UI responsive.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

using Lorledor.UI;

namespace Lorledor.Work;

public sealed partial class WorkForm : StratumRibbonForm, IWorkHost
{
  private async void LoadSessions()
  {
      await RefreshAsync();
  }

  private async void ShowReleases()
  {
      await StratumUpdate.ShowReleasesAsync(this, Module.ʘ(143), Module.ʘ(143));
  }

  private async void NewBackground()
  {
      await StartBackgroundAsync(ActivePage);
  }

  private async void RemoteIndexChanged()
  {
      await RefreshAsync();
  }

  private async void RemoteServersChanged()
  {
      await RefreshAsync();
  }

  private async void PollCi()
  {
      await PollCiAsync();
  }

  // Refreshes only while no session page is running.
  private async void WorktreesChanged()
  {
      if (sessionPages.Values.Any(p => p.Running))
          return;
      await RefreshAsync();
  }

  private async void TreeAfterSelect(object sender, TreeViewEventArgs e)
  {
      // While fillingTree is set, selection events are ignored: no setting is written and nothing
      // opens.
      if (fillingTree)
          return;
      // A null node skips saving the selection but still falls through to preview or open.
      if (e.Node != null)
          WriteSetting(Module.ʘ(1991), KeyOf(e.Node));
      if (previewMode)
      {
          ShowPreview();
          UpdateTreeButtons();
          return;
      }
      await OpenSelectedAsync();
  }

  // Pumps the message loop every 100 ms until done() holds or ms have passed.
  private static async Task<bool> WaitUntilAsync(Func<bool> done, int ms)
  {
      long deadline = Environment.TickCount64 + ms;
      // The 64-bit tick count does not wrap, so the deadline comparison stays valid.
      while (!done() && Environment.TickCount64 < deadline)
      {
          Application.DoEvents();
          await Task.Delay(100);
      }
      // Checked once more, so a condition met right at the deadline still returns true.
      return done();
  }

  private static async Task WaitForTaskAsync(Task t)
  {
      // This waits at most 120000 ms (two minutes). The result is discarded, so a timeout returns
      // quietly while the task may still be running.
      await WaitUntilAsync(() => t.IsCompleted, 120000);
  }

  private static async Task PumpForTaskAsync(Task t)
  {
      await PumpUntilAsync(() => t.IsCompleted, 120000);
  }
}
