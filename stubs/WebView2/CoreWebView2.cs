// Stand-in for the WebView2 runtime's CoreWebView2 (Edge's runtime exists only on Windows), with
// the members that IPAM Desktop calls. Pages are fetched with a cookie-keeping HttpClient, parsed
// by AngleSharp and scripted by AngleSharp.Js (Jint); every navigation, whether the app or a
// page's script starts it, takes one path that raises the WebView2 events on the UI thread.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using HttpMethod = System.Net.Http.HttpMethod;
using AngleSharp;
using AngleSharp.Browser;
using AngleSharp.Dom;
using AngleSharp.Io;
using AngleSharp.Js;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2Environment
    {
        /// <summary>
        /// Both folder arguments are ignored, and each call gives a new, empty environment;
        /// WebView2 uses them to pick the browser runtime and the user data folder.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null) =>
            Task.FromResult(new CoreWebView2Environment());
    }

    public class WebView2RuntimeNotFoundException : Exception { }

    public enum CoreWebView2WebResourceContext { All }

    [Flags]
    public enum CoreWebView2WebResourceRequestSourceKinds { All = -1 }

    /// <summary>
    /// Holds only some of WebView2's statuses, without its certificate errors, so the numbers
    /// behind these names differ from WebView2's.
    /// </summary>
    public enum CoreWebView2WebErrorStatus { Unknown, Timeout, ServerUnreachable, ConnectionAborted, ConnectionReset, Disconnected, CannotConnect, HostNameNotResolved, OperationCanceled }

    public class CoreWebView2Settings
    {
        public bool AreHostObjectsAllowed { get; set; } = true;
        public bool IsWebMessageEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        /// <summary>
        /// A fixed string that names no real browser, where WebView2 defaults to the user agent of
        /// its Edge runtime; Load sends this as the User-Agent header of every request.
        /// </summary>
        public string UserAgent { get; set; } = "Mozilla/5.0 (X11; Linux x86_64) WebView2Standin/1.0";
    }

    public class CoreWebView2CookieManager
    {
        internal CookieContainer Cookies = new CookieContainer();
        public void DeleteAllCookies() => Cookies = new CookieContainer();
    }

    public class CoreWebView2HttpRequestHeaders
    {
        internal readonly Dictionary<string, string> Values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public void SetHeader(string name, string value) => Values[name] = value;
        public bool Contains(string name) => Values.ContainsKey(name);
        public void RemoveHeader(string name) => Values.Remove(name);
    }

    public class CoreWebView2WebResourceRequest
    {
        public string Uri { get; internal set; }
        public string Method { get; internal set; }
        public CoreWebView2HttpRequestHeaders Headers { get; } = new CoreWebView2HttpRequestHeaders();
    }

    public class CoreWebView2WebResourceRequestedEventArgs : EventArgs
    {
        public CoreWebView2WebResourceRequest Request { get; internal set; }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess { get; internal set; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; internal set; }
    }

    public class CoreWebView2
    {
        readonly WinForms.WebView2 control;
        readonly SynchronizationContext ui = SynchronizationContext.Current ?? new SynchronizationContext();
        readonly IBrowsingContext browser;
        readonly Stack<Uri> history = new Stack<Uri>();
        bool filtered;
        int navigation;
        IDocument document;

        internal CoreWebView2(WinForms.WebView2 control)
        {
            this.control = control;
            browser = BrowsingContext.New(Configuration.Default.Without<INavigationHandler>().WithJs().With<INavigationHandler>(_ => new Navigator(this)));
        }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public CoreWebView2CookieManager CookieManager { get; } = new CoreWebView2CookieManager();
        public string DocumentTitle => document?.Title ?? "";
        internal string Text => document?.Body == null ? "" : string.Join("\n", document.Body.GetDescendants().OfType<IText>().Select(text => text.Data.Trim()).Where(text => text.Length > 0));
        internal Uri Address { get; private set; }
        internal bool CanGoBack => history.Count > 0;

        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;

        /// <summary>
        /// All three arguments are ignored. Once any filter is added, WebResourceRequested fires
        /// for every request a navigation sends, even a redirect; WebView2 raises it only for
        /// requests that match the URI pattern and resource context, subresources included, while
        /// this stub never raises it for subresources.
        /// </summary>
        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext resourceContext, CoreWebView2WebResourceRequestSourceKinds requestSourceKinds) => filtered = true;

        public void Navigate(string uri) => _ = Load(new Uri(uri), HttpMethod.Get, null, null, null, true);
        internal void Reload() { if (Address != null) _ = Load(Address, HttpMethod.Get, null, null, null, false); }
        internal void GoBack() { if (history.Count > 0) _ = Load(history.Pop(), HttpMethod.Get, null, null, null, false); }

        /// <summary>Runs the script in the current page's global scope and returns its result as JSON ("null" for undefined).</summary>
        public Task<string> ExecuteScriptAsync(string script) =>
            Task.FromResult(document?.ExecuteScript("(function () { const result = (0, eval)(" + HttpUtility.JavaScriptStringEncode(script, true) + "); return result === undefined ? 'null' : JSON.stringify(result); })()") as string ?? "null");

        /// <summary>
        /// One navigation: NavigationStarting for the target and for each redirect, then for each
        /// request WebResourceRequested, the request itself, and NavigationCompleted. A newer
        /// navigation supersedes it.
        /// </summary>
        async Task Load(Uri target, HttpMethod method, byte[] body, string contentType, string referer, bool remember)
        {
            var id = ++navigation;
            try
            {
                if (!Starting(target)) { Completed(false, CoreWebView2WebErrorStatus.OperationCanceled); return; }
                using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, CookieContainer = CookieManager.Cookies }) { Timeout = TimeSpan.FromSeconds(30) };
                for (var redirects = 0; redirects <= 20; redirects++)
                {
                    var request = new CoreWebView2WebResourceRequest { Uri = target.AbsoluteUri, Method = method.Method };
                    request.Headers.SetHeader("User-Agent", Settings.UserAgent);
                    if (referer != null) request.Headers.SetHeader("Referer", referer);
                    if (filtered) WebResourceRequested?.Invoke(this, new CoreWebView2WebResourceRequestedEventArgs { Request = request });
                    using var message = new HttpRequestMessage(method, target);
                    if (body != null) message.Content = new ByteArrayContent(body) { Headers = { { "Content-Type", contentType } } };
                    foreach (var header in request.Headers.Values) message.Headers.TryAddWithoutValidation(header.Key, header.Value);
                    using var response = await http.SendAsync(message);
                    if (id != navigation) return;
                    var status = (int)response.StatusCode;
                    if (status >= 300 && status < 400 && response.Headers.Location != null)
                    {
                        target = new Uri(target, response.Headers.Location);
                        if (status != 307 && status != 308) { method = HttpMethod.Get; body = null; }
                        if (!Starting(target)) { Completed(false, CoreWebView2WebErrorStatus.OperationCanceled); return; }
                        continue;
                    }
                    var headers = response.Headers.Concat(response.Content.Headers).ToDictionary(h => h.Key, h => string.Join(", ", h.Value), StringComparer.OrdinalIgnoreCase);
                    var page = new DefaultResponse { Address = new Url(target.AbsoluteUri), StatusCode = response.StatusCode, Headers = headers, Content = new MemoryStream(await response.Content.ReadAsByteArrayAsync()) };
                    var loaded = await browser.OpenAsync(page, CancellationToken.None);
                    if (id != navigation) return;
                    document = loaded;
                    if (remember && Address != null) history.Push(Address);
                    Address = target;
                    control.Invalidate();
                    Completed(response.IsSuccessStatusCode, CoreWebView2WebErrorStatus.Unknown);
                    return;
                }
                Completed(false, CoreWebView2WebErrorStatus.Unknown);
            }
            catch (Exception error)
            {
                if (id != navigation) return;
                var status = Status(error);
                // As in WebView2, the failed address becomes the source, showing an error page.
                document = await browser.OpenAsync(page => page.Content("<title>" + target.Host + "</title><body>This page can't be reached (" + status + ").</body>").Address(target.AbsoluteUri), CancellationToken.None);
                Address = target;
                control.Invalidate();
                Completed(false, status);
            }
        }

        bool Starting(Uri target)
        {
            var args = new CoreWebView2NavigationStartingEventArgs { Uri = target.AbsoluteUri };
            NavigationStarting?.Invoke(this, args);
            return !args.Cancel;
        }

        void Completed(bool success, CoreWebView2WebErrorStatus status) =>
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = success, WebErrorStatus = status });

        static CoreWebView2WebErrorStatus Status(Exception error)
        {
            if (error is TaskCanceledException) return CoreWebView2WebErrorStatus.Timeout;
            for (var inner = error; inner != null; inner = inner.InnerException)
            {
                if (inner is SocketException socket)
                    switch (socket.SocketErrorCode)
                    {
                        case SocketError.ConnectionRefused: return CoreWebView2WebErrorStatus.CannotConnect;
                        case SocketError.HostNotFound: case SocketError.NoData: case SocketError.TryAgain: return CoreWebView2WebErrorStatus.HostNameNotResolved;
                        case SocketError.TimedOut: return CoreWebView2WebErrorStatus.Timeout;
                        case SocketError.ConnectionReset: return CoreWebView2WebErrorStatus.ConnectionReset;
                        case SocketError.ConnectionAborted: return CoreWebView2WebErrorStatus.ConnectionAborted;
                        case SocketError.NetworkUnreachable: case SocketError.HostUnreachable: return CoreWebView2WebErrorStatus.ServerUnreachable;
                    }
                if (inner is WebException web)
                    switch (web.Status)
                    {
                        case WebExceptionStatus.ConnectFailure: return CoreWebView2WebErrorStatus.CannotConnect;
                        case WebExceptionStatus.NameResolutionFailure: return CoreWebView2WebErrorStatus.HostNameNotResolved;
                        case WebExceptionStatus.Timeout: return CoreWebView2WebErrorStatus.Timeout;
                        case WebExceptionStatus.ConnectionClosed: case WebExceptionStatus.ReceiveFailure: case WebExceptionStatus.SendFailure: return CoreWebView2WebErrorStatus.ConnectionReset;
                        case WebExceptionStatus.KeepAliveFailure: case WebExceptionStatus.RequestCanceled: return CoreWebView2WebErrorStatus.ConnectionAborted;
                    }
            }
            return CoreWebView2WebErrorStatus.Unknown;
        }

        /// <summary>Takes the navigations that a page's script starts (location, form submission) onto the same path.</summary>
        sealed class Navigator : INavigationHandler
        {
            readonly CoreWebView2 view;
            internal Navigator(CoreWebView2 view) => this.view = view;
            public bool SupportsProtocol(string protocol) => protocol == "http" || protocol == "https";

            public Task<IDocument> NavigateAsync(DocumentRequest request, CancellationToken token)
            {
                var target = new Uri(request.Target.Href);
                var post = request.Method == AngleSharp.Io.HttpMethod.Post;
                byte[] body = null;
                if (post && request.Body != null) { using var copy = new MemoryStream(); request.Body.CopyTo(copy); body = copy.ToArray(); }
                view.ui.Post(_ =>
                {
                    // A link or form with target _blank only raises NewWindowRequested and loads
                    // nothing. Handled is never read here, while WebView2 opens a new window when
                    // no handler sets it.
                    if ((request.Source as IElement)?.GetAttribute("target") == "_blank")
                    {
                        view.NewWindowRequested?.Invoke(view, new CoreWebView2NewWindowRequestedEventArgs { Uri = target.AbsoluteUri });
                        return;
                    }
                    _ = view.Load(target, post ? HttpMethod.Post : HttpMethod.Get, body, request.MimeType, view.Address?.AbsoluteUri, true);
                }, null);
                return Task.FromResult(view.document);
            }
        }
    }
}
