/*
 * Helpers that wait on a task or condition with a millisecond deadline. Most of them call
 * Application.DoEvents between short Task.Delay sleeps, so the UI thread keeps handling messages
 * while polling. One helper shows a throwaway form with a StratumTree and reads ScrollX before and
 * after a nested node is selected.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Lorledor.UI;

namespace Lorledor.Work;

public sealed partial class WorkForm : StratumRibbonForm, IWorkHost
{
	private static async Task RunProbeAsync(Task probe)
	{
		// Waits at most 120000 ms; neither the result nor any exception of probe is read here.
		await PumpUntilAsync(() => probe.IsCompleted, 120000);
	}

	private static async Task<string> ProbeSourceAsync(BrowserPage page, string script)
	{
		Task<string> run = page.RunScriptAsync(script);
		await PumpUntilCoarseAsync(() => run.IsCompleted, 5000);
		// If the script is not done within 5000 ms, the task is left running and placeholder text
		// is returned.
		return run.IsCompleted ? run.Result : "(no result)";
	}

	private static async Task<bool> WaitForConditionAsync(Func<bool> done, int ms)
	{
		long deadline = Environment.TickCount64 + ms;
		while (!done() && Environment.TickCount64 < deadline)
		{
			Application.DoEvents();
			await Task.Delay(100);
		}
		// done is checked once more after the loop, so a condition that turns true at the deadline
		// still yields true.
		return done();
	}

	private static async Task<bool> WaitForConditionFastAsync(Func<bool> done, int ms)
	{
		long deadline = Environment.TickCount64 + ms;
		while (!done() && Environment.TickCount64 < deadline)
		{
			Application.DoEvents();
			await Task.Delay(50);
		}
		return done();
	}

	private static async Task PumpDelayAsync(int ms)
	{
		// A condition that is never true turns this into a plain pumped wait for the full ms.
		await PumpWhileNotDoneAsync(() => false, ms);
	}

	private static async Task PumpWhileNotDoneAsync(Func<bool> done, int ms)
	{
		long deadline = Environment.TickCount64 + ms;
		while (!done() && Environment.TickCount64 < deadline)
		{
			Application.DoEvents();
			await Task.Delay(100);
		}
	}

	private static async Task<bool> DelayUntilAsync(Func<bool> done, int ms)
	{
		long deadline = Environment.TickCount64 + ms;
		while (!done() && Environment.TickCount64 < deadline)
		{
			// Unlike the sibling loops, this one does not call Application.DoEvents between
			// delays.
			await Task.Delay(100);
		}
		return done();
	}

	private static async Task<(int before, int after)> RunScrollReadbackProbeAsync(bool keep)
	{
		using Form form = new Form
		{
			ClientSize = new Size(200, 200),
			StartPosition = FormStartPosition.Manual,
			Location = new Point(40, 40),
			ShowInTaskbar = false
		};
		StratumTree tree = new StratumTree
		{
			Dock = DockStyle.Fill,
			KeepSideways = keep
		};
		form.Controls.Add(tree);
		form.Show();
		TreeNode first = tree.Nodes.Add("node1");
		TreeNode parent = tree.Nodes.Add("node2");
		TreeNode child = parent.Nodes.Add("node3");
		parent.Expand();
		tree.SelectedNode = first;
		// Pumping once lets the tree settle before the baseline ScrollX is read.
		Application.DoEvents();
		int before = tree.ScrollX;
		tree.SelectedNode = child;
		child.EnsureVisible();
		// Eight pumped 30 ms delays, about 240 ms, give the tree time to handle the scrolling from
		// EnsureVisible before the second read.
		for (int i = 0; i < 8; i++)
		{
			Application.DoEvents();
			await Task.Delay(30);
		}
		int after = tree.ScrollX;
		form.Close();
		return (before, after);
	}

	private static async Task<bool> PollUntilAsync(Func<bool> done, int ms)
	{
		long deadline = Environment.TickCount64 + ms;
		while (!done() && Environment.TickCount64 < deadline)
		{
			Application.DoEvents();
			await Task.Delay(100);
		}
		return done();
	}
}
