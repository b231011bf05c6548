// Stand-in for Microsoft.Web.WebView2 (WinForms control and Core), whose Edge renderer can't be had on Linux: only the
// members BrowserPage uses. Pages are fetched, not rendered: navigation keeps its history and raises its events, the
// title is read from the document, virtual hosts serve their folders, and a capture is a blank picture of the control.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    /// <summary>The control; its <see cref="CoreWebView2"/> is null until <see cref="EnsureCoreWebView2Async"/> has run.</summary>
    public class WebView2 : Control
    {
        public CoreWebView2? CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null)
        {
            CoreWebView2 ??= new CoreWebView2(this);
            return Task.CompletedTask;
        }

        /// <summary>The address shown, null before anything is; setting it navigates.</summary>
        public Uri? Source
        {
            get => CoreWebView2 is { Source: { Length: > 0 } source } ? new Uri(source) : null;
            set => CoreWebView2?.Navigate(value!.ToString());
        }
    }
}

namespace Microsoft.Web.WebView2.Core
{
    /// <summary>The browser profile: its user data folder.</summary>
    public class CoreWebView2Environment
    {
        public string UserDataFolder { get; private set; } = "";

        public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null, string? userDataFolder = null)
        {
            if (userDataFolder is { Length: > 0 })
                Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment { UserDataFolder = userDataFolder ?? "" });
        }
    }

    public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }

    public enum CoreWebView2CapturePreviewImageFormat { Png, Jpeg }

    public enum CoreWebView2WebErrorStatus { Unknown, CannotConnect, HostNameNotResolved, ConnectionAborted }

    public class CoreWebView2NavigationStartingEventArgs(string uri) : EventArgs
    {
        public string Uri { get; } = uri;
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs(bool isSuccess, CoreWebView2WebErrorStatus status) : EventArgs
    {
        public bool IsSuccess { get; } = isSuccess;
        public CoreWebView2WebErrorStatus WebErrorStatus { get; } = status;
    }

    public class CoreWebView2NewWindowRequestedEventArgs(string uri) : EventArgs
    {
        public string Uri { get; } = uri;
        public bool Handled { get; set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs(string message) : EventArgs
    {
        public string TryGetWebMessageAsString() => message;
    }

    /// <summary>The engine behind one control.</summary>
    public class CoreWebView2
    {
        static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };
        readonly Control view;
        readonly List<string> history = [];
        int at = -1;
        readonly Dictionary<string, string> hosts = new(StringComparer.OrdinalIgnoreCase);
        readonly List<string> scripts = [];
        /// <summary>The last document fetched.</summary>
        string document = "";

        internal CoreWebView2(Control view) => this.view = view;

        public string Source => at >= 0 ? history[at] : "";
        public string DocumentTitle { get; private set; } = "";
        public bool CanGoBack => at > 0;
        public bool CanGoForward => at < history.Count - 1;

        public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;
        public event EventHandler<object>? DocumentTitleChanged;
        // Both come from a page's script (window.open, chrome.webview.postMessage), which doesn't run here.
#pragma warning disable CS0067
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;
#pragma warning restore CS0067

        public void Navigate(string uri)
        {
            if (!System.Uri.TryCreate(uri, UriKind.Absolute, out var absolute))
                throw new ArgumentException("Not an absolute address: " + uri, nameof(uri));
            Go(absolute.ToString(), () => { history.RemoveRange(at + 1, history.Count - at - 1); history.Add(absolute.ToString()); at++; });
        }

        public void GoBack() { if (CanGoBack) Go(history[at - 1], () => at--); }

        public void GoForward() { if (CanGoForward) Go(history[at + 1], () => at++); }

        public void Reload() { if (at >= 0) Go(Source, () => { }); }

        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind) =>
            hosts[hostName] = folderPath;

        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
        {
            scripts.Add(javaScript);
            return Task.FromResult("script-" + scripts.Count);
        }

        /// <summary>No script engine here: the page's title and address, and the text of its first element of a tag, are
        /// answered from the fetched document; anything else is undefined ("null").</summary>
        public Task<string> ExecuteScriptAsync(string javaScript) => Task.FromResult(javaScript.Trim().TrimEnd(';') switch
        {
            "document.title" => System.Text.Json.JsonSerializer.Serialize(DocumentTitle),
            "location.href" or "window.location.href" or "document.URL" => System.Text.Json.JsonSerializer.Serialize(Source),
            var js when Regex.Match(js, @"^document\.querySelector\('(\w+)'\)\.textContent$") is { Success: true } query
                && Regex.Match(document, $@"<{query.Groups[1].Value}\b[^>]*>(.*?)</{query.Groups[1].Value}>", RegexOptions.IgnoreCase | RegexOptions.Singleline) is { Success: true } element
                => System.Text.Json.JsonSerializer.Serialize(WebUtility.HtmlDecode(Regex.Replace(element.Groups[1].Value, "<[^>]*>", ""))),
            _ => "null",
        });

        /// <summary>A blank picture the size of the control, as nothing is rendered.</summary>
        public Task CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat imageFormat, Stream imageStream)
        {
            using var picture = new Bitmap(Math.Max(1, view.Width), Math.Max(1, view.Height));
            using (var g = Graphics.FromImage(picture)) g.Clear(Color.White);
            picture.Save(imageStream, imageFormat == CoreWebView2CapturePreviewImageFormat.Png ? ImageFormat.Png : ImageFormat.Jpeg);
            return Task.CompletedTask;
        }

        /// <summary>Raises the events in the real order, each on the caller's thread as the real engine does: starting
        /// (which may cancel), then, once the document is fetched, the title and completion.</summary>
        void Go(string uri, Action move)
        {
            var context = SynchronizationContext.Current ?? new SynchronizationContext();
            context.Post(async _ =>
            {
                var starting = new CoreWebView2NavigationStartingEventArgs(uri);
                NavigationStarting?.Invoke(this, starting);
                if (starting.Cancel) return;
                move();
                var (ok, status, title) = await Task.Run(() => FetchAsync(new Uri(uri)));
                if (title != DocumentTitle)
                {
                    DocumentTitle = title;
                    DocumentTitleChanged?.Invoke(this, EventArgs.Empty);
                }
                NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(ok, status));
            }, null);
        }

        /// <summary>Fetches the document: a file, a file under a mapped virtual host, or anything HTTP serves.</summary>
        async Task<(bool, CoreWebView2WebErrorStatus, string)> FetchAsync(Uri uri)
        {
            try
            {
                string html = uri.Scheme switch
                {
                    "about" or "data" => "",
                    "file" => File.ReadAllText(uri.LocalPath),
                    _ when hosts.TryGetValue(uri.Host, out var folder) => File.ReadAllText(Path.Combine(folder, Uri.UnescapeDataString(uri.AbsolutePath.TrimStart('/')))),
                    _ => await Http.GetStringAsync(uri),
                };
                document = html;
                var title = Regex.Match(html, @"<title[^>]*>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                return (true, CoreWebView2WebErrorStatus.Unknown, title.Success ? WebUtility.HtmlDecode(title.Groups[1].Value.Trim()) : uri.ToString());
            }
            catch (HttpRequestException e) when (e.InnerException is WebException { Status: WebExceptionStatus.NameResolutionFailure })
            {
                return (false, CoreWebView2WebErrorStatus.HostNameNotResolved, uri.ToString());
            }
            catch (HttpRequestException)
            {
                return (false, CoreWebView2WebErrorStatus.CannotConnect, uri.ToString());
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or TaskCanceledException)
            {
                return (false, CoreWebView2WebErrorStatus.Unknown, uri.ToString());
            }
        }
    }
}
