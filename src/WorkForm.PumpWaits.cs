/*
 * Helpers that wait for a condition by re-checking a predicate on a short delay until it holds or
 * a time budget in milliseconds runs out. The Pump variants call Application.DoEvents on each pass
 * so queued window messages are processed while waiting; the Poll variants only delay. The
 * variants differ only in delay length (50 or 100 ms) and in whether they return the final state
 * of the predicate.
 */
using System;
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Management;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using Lorledor.UI;

namespace Lorledor.Work;

public sealed partial class WorkForm : StratumRibbonForm, IWorkHost
{
    private static async Task<bool> PumpUntilAsync(Func<bool> done, int ms)
    {
        // The deadline uses the 64-bit tick count, so it does not wrap the way the 32-bit count
        // does after about 24.9 days of uptime.
        long deadline = Environment.TickCount64 + ms;
        // If ms is zero or negative, the deadline is already reached and the loop body never runs,
        // so done is checked without any wait.
        while (!done() && Environment.TickCount64 < deadline)
        {
            // Processing queued messages here lets handlers that run during the wait change the
            // state the predicate reads.
            Application.DoEvents();
            // With ms = 120, checks run at roughly 0, 50 and 100 ms; the next check comes after
            // the deadline and ends the loop.
            await Task.Delay(50);
        }
        // The predicate is checked once more after a timeout, so a condition that became true
        // during the last delay is still reported as true.
        return done();
    }

    private static async Task<bool> PumpUntilSlowAsync(Func<bool> done, int ms)
    {
        long deadline = Environment.TickCount64 + ms;
        while (!done() && Environment.TickCount64 < deadline)
        {
            Application.DoEvents();
            await Task.Delay(100);
        }
        return done();
    }

    private static async Task<bool> PumpUntilCoarseAsync(Func<bool> done, int ms)
    {
        long deadline = Environment.TickCount64 + ms;
        while (!done() && Environment.TickCount64 < deadline)
        {
            Application.DoEvents();
            await Task.Delay(100);
        }
        return done();
    }

    private static async Task<bool> PumpUntilFastAsync(Func<bool> done, int ms)
    {
        long deadline = Environment.TickCount64 + ms;
        while (!done() && Environment.TickCount64 < deadline)
        {
            Application.DoEvents();
            await Task.Delay(50);
        }
        return done();
    }

    /// <summary>
    /// The predicate's final state is not returned, so callers cannot tell a timeout from success.
    /// </summary>
    private static async Task PollUntilQuietAsync(Func<bool> done, int ms)
    {
        long deadline = Environment.TickCount64 + ms;
        while (!done() && Environment.TickCount64 < deadline)
        {
            // Without DoEvents, this loop relies on other code to change the predicate's state.
            await Task.Delay(50);
        }
    }

    private static async Task<bool> PumpUntilReadyAsync(Func<bool> done, int ms)
    {
        long deadline = Environment.TickCount64 + ms;
        while (!done() && Environment.TickCount64 < deadline)
        {
            Application.DoEvents();
            await Task.Delay(50);
        }
        return done();
    }

    private static async Task<bool> PumpUntilSettledAsync(Func<bool> done, int ms)
    {
        long deadline = Environment.TickCount64 + ms;
        while (!done() && Environment.TickCount64 < deadline)
        {
            Application.DoEvents();
            await Task.Delay(50);
        }
        return done();
    }

    /// <summary>
    /// Same loop as the other Pump variants at 100 ms, but it returns nothing.
    /// </summary>
    private static async Task PumpWhileAsync(Func<bool> done, int ms)
    {
        long deadline = Environment.TickCount64 + ms;
        while (!done() && Environment.TickCount64 < deadline)
        {
            Application.DoEvents();
            await Task.Delay(100);
        }
    }

    private static async Task<bool> PumpUntilIdleAsync(Func<bool> done, int ms)
    {
        long deadline = Environment.TickCount64 + ms;
        while (!done() && Environment.TickCount64 < deadline)
        {
            Application.DoEvents();
            await Task.Delay(50);
        }
        return done();
    }

    private static async Task<bool> PumpUntilDoneAsync(Func<bool> done, int ms)
    {
        long deadline = Environment.TickCount64 + ms;
        while (!done() && Environment.TickCount64 < deadline)
        {
            Application.DoEvents();
            await Task.Delay(100);
        }
        return done();
    }

    /// <summary>
    /// Same loop without pumping; the predicate is checked once more after the loop and its result
    /// returned.
    /// </summary>
    private static async Task<bool> PollUntilDoneAsync(Func<bool> done, int ms)
    {
        long deadline = Environment.TickCount64 + ms;
        while (!done() && Environment.TickCount64 < deadline)
        {
            await Task.Delay(100);
        }
        return done();
    }

    private static async Task<bool> PollUntilReadyAsync(Func<bool> done, int ms)
    {
        long deadline = Environment.TickCount64 + ms;
        while (!done() && Environment.TickCount64 < deadline)
        {
            await Task.Delay(100);
        }
        return done();
    }

    /// <summary>
    /// Same behavior as PumpUntilAsync: 50 ms delay, pumping, final check returned.
    /// </summary>
    private static async Task<bool> PumpUntilCompleteAsync(Func<bool> done, int ms)
    {
        long deadline = Environment.TickCount64 + ms;
        while (!done() && Environment.TickCount64 < deadline)
        {
            Application.DoEvents();
            await Task.Delay(50);
        }
        return done();
    }
}
