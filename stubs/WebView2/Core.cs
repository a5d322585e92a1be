// Stand-in for the Microsoft Edge WebView2 renderer (Microsoft.Web.WebView2.Core), which runs only
// on Windows. It is not a browser: it runs no script and reaches no network. It holds the types and
// members that the program calls, and behaves for the code that drives it as a browser view does:
// documents, fetches and downloads are answered only through WebResourceRequested. Members marked
// "Page side" exist only here and do what a loaded page would do.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2WebResourceContext { All, Document, Fetch, Websocket }

    [Flags]
    public enum CoreWebView2WebResourceRequestSourceKinds { None = 0, Document = 1 }

    [Flags]
    public enum CoreWebView2BrowsingDataKinds { IndexedDb = 8, LocalStorage = 16, DiskCache = 64, ServiceWorkers = 512, Cookies = 32768 }

    public enum CoreWebView2PermissionKind { UnknownPermission, Microphone, Camera, Geolocation, Notifications, OtherSensors, ClipboardRead }

    public enum CoreWebView2PermissionState { Default, Allow, Deny }

    public enum CoreWebView2DownloadState { InProgress, Interrupted, Completed }

    public sealed class CoreWebView2EnvironmentOptions
    {
        public bool AllowSingleSignOnUsingOSPrimaryAccount { get; set; }
    }

    public sealed class CoreWebView2Environment
    {
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
        {
            return Task.FromResult(new CoreWebView2Environment());
        }

        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream content, int statusCode, string reasonPhrase, string headers)
        {
            return new CoreWebView2WebResourceResponse { Content = content, StatusCode = statusCode, ReasonPhrase = reasonPhrase, Headers = headers ?? "" };
        }
    }

    public sealed class CoreWebView2Settings
    {
        public bool AreHostObjectsAllowed { get; set; } = true;
        public bool IsWebMessageEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool IsPasswordAutosaveEnabled { get; set; }
        public bool IsGeneralAutofillEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
    }

    public sealed class CoreWebView2Profile
    {
        /// <summary>
        /// The stand-in keeps no browsing data, so there is nothing to clear.
        /// </summary>
        public Task ClearBrowsingDataAsync(CoreWebView2BrowsingDataKinds dataKinds) { return Task.CompletedTask; }
    }

    public sealed class CoreWebView2Deferral
    {
        private readonly TaskCompletionSource<bool> done = new TaskCompletionSource<bool>();
        internal Task Done { get { return done.Task; } }
        public void Complete() { done.TrySetResult(true); }
    }

    /// <summary>
    /// Event arguments that can be deferred: the stand-in waits for every deferral taken.
    /// </summary>
    public abstract class CoreWebView2DeferrableEventArgs : EventArgs
    {
        private readonly List<CoreWebView2Deferral> deferrals = new List<CoreWebView2Deferral>();
        public CoreWebView2Deferral GetDeferral() { var deferral = new CoreWebView2Deferral(); deferrals.Add(deferral); return deferral; }
        internal Task Finished() { return Task.WhenAll(deferrals.Select(d => d.Done)); }
    }

    public sealed class CoreWebView2HttpRequestHeaders
    {
        private readonly Dictionary<string, string> values;
        internal CoreWebView2HttpRequestHeaders(IDictionary<string, string> headers) { values = new Dictionary<string, string>(headers ?? new Dictionary<string, string>(), StringComparer.OrdinalIgnoreCase); }
        public bool Contains(string name) { return values.ContainsKey(name); }
        public string GetHeader(string name) { string value; return values.TryGetValue(name, out value) ? value : null; }
    }

    public sealed class CoreWebView2WebResourceRequest
    {
        public string Uri { get; internal set; }
        public string Method { get; internal set; }
        public Stream Content { get; internal set; }
        public CoreWebView2HttpRequestHeaders Headers { get; internal set; }
    }

    public sealed class CoreWebView2WebResourceResponse
    {
        public Stream Content { get; internal set; }
        public int StatusCode { get; internal set; }
        public string ReasonPhrase { get; internal set; }
        /// <summary>
        /// The response headers as the program wrote them, one "Name: value" a line.
        /// </summary>
        public string Headers { get; internal set; }
        /// <summary>
        /// Page side: the body as the page received it, read once the response has arrived.
        /// </summary>
        public string Body { get; internal set; }
    }

    public sealed class CoreWebView2WebResourceRequestedEventArgs : CoreWebView2DeferrableEventArgs
    {
        public CoreWebView2WebResourceRequest Request { get; internal set; }
        public CoreWebView2WebResourceContext ResourceContext { get; internal set; }
        public CoreWebView2WebResourceResponse Response { get; set; }
    }

    public sealed class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public ulong NavigationId { get; internal set; }
        public bool Cancel { get; set; }
    }

    public sealed class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess { get; internal set; }
        public ulong NavigationId { get; internal set; }
    }

    public sealed class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        public string Source { get; internal set; }
        public string WebMessageAsJson { get; internal set; }
    }

    public sealed class CoreWebView2NewWindowRequestedEventArgs : CoreWebView2DeferrableEventArgs
    {
        public string Uri { get; internal set; }
        public bool IsUserInitiated { get; internal set; }
        public bool Handled { get; set; }
        public CoreWebView2 NewWindow { get; set; }
    }

    public sealed class CoreWebView2PermissionRequestedEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public CoreWebView2PermissionKind PermissionKind { get; internal set; }
        public bool IsUserInitiated { get; internal set; }
        public CoreWebView2PermissionState State { get; set; }
        public bool SavesInProfile { get; set; } = true;
    }

    public sealed class CoreWebView2DownloadOperation
    {
        public string ResultFilePath { get; internal set; }
        public CoreWebView2DownloadState State { get; internal set; }
        public event EventHandler<object> StateChanged;
        public void Cancel() { if (State == CoreWebView2DownloadState.InProgress) { State = CoreWebView2DownloadState.Interrupted; Changed(); } }
        internal void Changed() { if (StateChanged != null) StateChanged(this, null); }
    }

    public sealed class CoreWebView2DownloadStartingEventArgs : EventArgs
    {
        public CoreWebView2DownloadOperation DownloadOperation { get; internal set; }
        public string ResultFilePath { get; set; }
        public bool Cancel { get; set; }
        public bool Handled { get; set; }
    }

    public sealed class CoreWebView2
    {
        private readonly SynchronizationContext ui;
        private readonly List<KeyValuePair<Regex, CoreWebView2WebResourceContext>> filters = new List<KeyValuePair<Regex, CoreWebView2WebResourceContext>>();
        private readonly List<string> received = new List<string>();
        private ulong lastNavigation;
        internal event Action Changed;

        internal CoreWebView2()
        {
            ui = SynchronizationContext.Current ?? new SynchronizationContext();
            Settings = new CoreWebView2Settings();
            Profile = new CoreWebView2Profile();
            Source = "about:blank";
            DocumentText = "";
        }

        public CoreWebView2Settings Settings { get; private set; }
        public CoreWebView2Profile Profile { get; private set; }
        public string Source { get; private set; }

        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> FrameNavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;

        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext resourceContext, CoreWebView2WebResourceRequestSourceKinds requestSourceKinds)
        {
            var pattern = new Regex("^" + Regex.Escape(uri).Replace("\\*", ".*").Replace("\\?", ".") + "$", RegexOptions.IgnoreCase);
            filters.Add(new KeyValuePair<Regex, CoreWebView2WebResourceContext>(pattern, resourceContext));
        }

        /// <summary>
        /// Returns at once; the navigation's events follow on the UI thread.
        /// </summary>
        public void Navigate(string uri)
        {
            ulong id = ++lastNavigation;
            ui.Post(async delegate { await Load(uri, id); }, null);
        }

        /// <summary>
        /// Stops the navigation in progress: it completes as failed.
        /// </summary>
        public void Stop() { lastNavigation++; }

        /// <summary>
        /// No script engine runs here, so an expression evaluates as on a page that defines nothing.
        /// </summary>
        public Task<string> ExecuteScriptAsync(string javaScript) { return Task.FromResult("null"); }

        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            received.Add(webMessageAsJson);
            Notify();
        }

        /// <summary>
        /// Page side: the text of the loaded document.
        /// </summary>
        public string DocumentText { get; private set; }

        /// <summary>
        /// Page side: every message that the page received, in order.
        /// </summary>
        public IList<string> ReceivedMessages { get { return received.AsReadOnly(); } }

        /// <summary>
        /// Page side: what the page's chrome.webview.postMessage does.
        /// </summary>
        public void PostMessageFromPage(string json)
        {
            if (WebMessageReceived != null) WebMessageReceived(this, new CoreWebView2WebMessageReceivedEventArgs { Source = Source, WebMessageAsJson = json });
        }

        /// <summary>
        /// Page side: a fetch (or, for a ws: or wss: URL, a WebSocket handshake) from the loaded
        /// document. The URL is relative to the document. Null means nothing answered.
        /// </summary>
        public Task<CoreWebView2WebResourceResponse> FetchFromPage(string method, string url, string body = null, IDictionary<string, string> headers = null)
        {
            var target = new Uri(new Uri(Source), url);
            var context = target.Scheme == "ws" || target.Scheme == "wss" ? CoreWebView2WebResourceContext.Websocket : CoreWebView2WebResourceContext.Fetch;
            return Request(method, target.AbsoluteUri, body == null ? null : Encoding.UTF8.GetBytes(body), headers, context);
        }

        /// <summary>
        /// Page side: window.open from a user's click. When the handler hands back a NewWindow,
        /// that view navigates to the URL.
        /// </summary>
        public async Task<CoreWebView2NewWindowRequestedEventArgs> OpenWindowFromPage(string url)
        {
            var args = new CoreWebView2NewWindowRequestedEventArgs { Uri = new Uri(new Uri(Source), url).AbsoluteUri, IsUserInitiated = true };
            if (NewWindowRequested != null) NewWindowRequested(this, args);
            await args.Finished();
            if (args.NewWindow != null) args.NewWindow.Navigate(args.Uri);
            return args;
        }

        /// <summary>
        /// Page side: a permission request from a user's action; returns the State that the handler
        /// set.
        /// </summary>
        public CoreWebView2PermissionState RequestPermissionFromPage(CoreWebView2PermissionKind kind)
        {
            var args = new CoreWebView2PermissionRequestedEventArgs { Uri = Source, PermissionKind = kind, IsUserInitiated = true };
            if (PermissionRequested != null) PermissionRequested(this, args);
            return args.State;
        }

        /// <summary>
        /// Page side: a download of the URL. Its answer comes through WebResourceRequested; unless
        /// the download is cancelled, its body is written to ResultFilePath.
        /// </summary>
        public async Task<CoreWebView2DownloadOperation> DownloadFromPage(string url)
        {
            var target = new Uri(new Uri(Source), url);
            var response = await Request("GET", target.AbsoluteUri, null, null, CoreWebView2WebResourceContext.Document, true);
            if (response == null) return null;
            var operation = new CoreWebView2DownloadOperation();
            var args = new CoreWebView2DownloadStartingEventArgs { DownloadOperation = operation, ResultFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", Path.GetFileName(target.AbsolutePath)) };
            if (DownloadStarting != null) DownloadStarting(this, args);
            operation.ResultFilePath = args.ResultFilePath;
            if (args.Cancel) { operation.Cancel(); return operation; }
            await Task.Yield();
            if (operation.State != CoreWebView2DownloadState.InProgress) return operation;
            Directory.CreateDirectory(Path.GetDirectoryName(args.ResultFilePath));
            using (var file = File.Create(args.ResultFilePath)) response.Content.CopyTo(file);
            operation.State = CoreWebView2DownloadState.Completed;
            operation.Changed();
            return operation;
        }

        private async Task Load(string uri, ulong id)
        {
            var starting = new CoreWebView2NavigationStartingEventArgs { Uri = uri, NavigationId = id };
            if (NavigationStarting != null) NavigationStarting(this, starting);
            CoreWebView2WebResourceResponse response = null;
            // A blob's content lives in the script that made it, and no script runs here, so a blob
            // document loads empty, the way about:blank does.
            bool empty = uri == "about:blank" || uri.StartsWith("blob:");
            if (!starting.Cancel && !empty) response = await Request("GET", uri, null, null, CoreWebView2WebResourceContext.Document);
            // A navigation that was cancelled, stopped, overtaken or not answered loads nothing.
            bool loaded = !starting.Cancel && id == lastNavigation && (empty || response != null);
            if (loaded) { Source = uri; DocumentText = response == null ? "" : response.Body; Notify(); }
            int status = response == null ? 0 : response.StatusCode;
            if (NavigationCompleted != null) NavigationCompleted(this, new CoreWebView2NavigationCompletedEventArgs { NavigationId = id, IsSuccess = loaded && (response == null || (status >= 200 && status < 300)) });
        }

        private async Task<CoreWebView2WebResourceResponse> Request(string method, string uri, byte[] body, IDictionary<string, string> headers, CoreWebView2WebResourceContext context, bool keepContent = false)
        {
            if (!filters.Any(f => (f.Value == CoreWebView2WebResourceContext.All || f.Value == context) && f.Key.IsMatch(uri))) return null;
            var request = new CoreWebView2WebResourceRequest { Uri = uri, Method = method, Content = body == null ? null : new MemoryStream(body), Headers = new CoreWebView2HttpRequestHeaders(headers) };
            var args = new CoreWebView2WebResourceRequestedEventArgs { Request = request, ResourceContext = context };
            if (WebResourceRequested != null) WebResourceRequested(this, args);
            await args.Finished();
            var response = args.Response;
            if (response == null || keepContent) return response;
            // A body that breaks off while it is read leaves the page with nothing, as a failed load.
            try { using (var reader = new StreamReader(response.Content ?? Stream.Null, Encoding.UTF8)) response.Body = reader.ReadToEnd(); }
            catch (IOException) { return null; }
            return response;
        }

        private void Notify() { if (Changed != null) Changed(); }
    }
}
