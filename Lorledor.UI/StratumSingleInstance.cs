using System.Net;
using System.Net.Sockets;

namespace Lorledor.UI;

/// <summary>
/// Keeps one copy of a program running. The claim is a listening socket on this machine's loopback address, on a port
/// taken from the name, so it holds across processes and goes when the process does. A later copy's failed claim
/// knocks on that socket, and the first copy brings its window forward.
/// </summary>
public sealed class StratumSingleInstance : IDisposable
{
    readonly TcpListener listener;
    Form? window;

    StratumSingleInstance(TcpListener listener) => this.listener = listener;

    /// <summary>The claim on <paramref name="name"/>, or null when another process holds it (which is then asked to come forward).</summary>
    public static StratumSingleInstance? Claim(string name)
    {
        var listener = new TcpListener(IPAddress.Loopback, PortOf(name));
        try
        {
            listener.Start();
        }
        catch (SocketException)
        {
            try { using var knock = new TcpClient(); knock.Connect(IPAddress.Loopback, PortOf(name)); }
            catch (SocketException) { }
            return null;
        }
        var instance = new StratumSingleInstance(listener);
        instance.Listen();
        return instance;
    }

    /// <summary>Brings <paramref name="form"/> to the front each time a later copy starts.</summary>
    public void Watch(Form form) => window = form;

    public void Dispose() => listener.Stop();

    async void Listen()
    {
        while (true)
        {
            // Closed with a reset, so no TIME_WAIT is left on the claimed port to refuse the next copy after this one ends.
            try { using var knock = await listener.AcceptTcpClientAsync(); knock.LingerState = new LingerOption(true, 0); }
            catch (Exception e) when (e is SocketException or ObjectDisposedException or InvalidOperationException) { return; }
            if (window is { IsDisposed: false, IsHandleCreated: true } form) form.BeginInvoke(new Action(() => Forward(form)));
        }
    }

    static void Forward(Form form)
    {
        if (form.WindowState == FormWindowState.Minimized) form.WindowState = FormWindowState.Normal;
        form.Show();
        form.Activate();
    }

    // A stable port from the name (string.GetHashCode differs between runs), below the ranges Linux and Windows hand
    // out to outgoing connections, so a busy machine doesn't take it by chance.
    static int PortOf(string name) => 20000 + (int)(name.Aggregate(2166136261u, (h, c) => (h ^ c) * 16777619u) % 10000);
}
