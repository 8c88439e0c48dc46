// Stand-in for the WebView2 browser control, whose real package calls user32 natively and does not
// run under Mono. It renders nothing: it loads a page and its subresources over HTTP, shows the
// page's text, logs each request to standard error and raises the events that the program handles.
// There is no script, so a double-click in the view stands for the page entering or leaving
// fullscreen.
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public CoreWebView2 CoreWebView2 { get; private set; } = null!;

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            var text = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, Dock = DockStyle.Fill };
            Controls.Add(text);
            CoreWebView2 = new CoreWebView2(text);
            return Task.CompletedTask;
        }
    }
}

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2PermissionState { Default, Allow, Deny }
    public enum CoreWebView2WebResourceContext { All }
    public enum CoreWebView2WebResourceRequestSourceKinds { All }
    /// <summary>
    /// Holds only four of the real enum's many statuses.
    /// </summary>
    public enum CoreWebView2WebErrorStatus { Unknown, CannotConnect, ConnectionAborted, OperationCanceled }

    public class CoreWebView2Environment
    {
        /// <summary>
        /// The user data folder is ignored and nothing is created on disk, whereas the real
        /// environment keeps its profile in that folder and creates it.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string? userDataFolder = null) =>
            Task.FromResult(new CoreWebView2Environment());

        /// <summary>
        /// The reason phrase and headers are dropped, whereas the real method puts both into the
        /// response it returns.
        /// </summary>
        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream content, int statusCode, string reasonPhrase, string headers) =>
            new() { Content = content, StatusCode = statusCode };
    }

    /// <summary>
    /// These flags are only stored and change nothing in this stub, whereas the real settings
    /// switch the browser's features.
    /// </summary>
    public class CoreWebView2Settings
    {
        public bool AreHostObjectsAllowed { get; set; } = true;
        public bool IsWebMessageEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool AreDefaultScriptDialogsEnabled { get; set; } = true;
        public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
    }

    public class CoreWebView2
    {
        private static readonly HttpClient http = new(new HttpClientHandler { AllowAutoRedirect = false });
        private readonly List<Regex> filters = new();
        private readonly TextBox text;

        internal CoreWebView2(TextBox text)
        {
            this.text = text;
            text.DoubleClick += (_, _) =>
            {
                ContainsFullScreenElement = !ContainsFullScreenElement;
                ContainsFullScreenElementChanged?.Invoke(this, EventArgs.Empty);
            };
        }

        public CoreWebView2Settings Settings { get; } = new();
        public bool ContainsFullScreenElement { get; private set; }

        public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting, FrameNavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;
        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs>? WebResourceRequested;
        public event EventHandler<object>? ContainsFullScreenElementChanged;

        // Only a real browser raises these; they are declared so that the program's handlers attach.
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs>? PermissionRequested;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs>? DownloadStarting;
        public event EventHandler<CoreWebView2LaunchingExternalUriSchemeEventArgs>? LaunchingExternalUriScheme;
        public event EventHandler<CoreWebView2ProcessFailedEventArgs>? ProcessFailed;

        /// <summary>
        /// Context and source kinds are ignored, so any request whose URI matches the pattern
        /// raises WebResourceRequested, whereas the real filter also restricts by resource context.
        /// </summary>
        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext context, CoreWebView2WebResourceRequestSourceKinds sourceKinds) =>
            filters.Add(new Regex("^" + Regex.Escape(uri).Replace(@"\*", ".*") + "$"));

        public async void Navigate(string uri)
        {
            var starting = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            NavigationStarting?.Invoke(this, starting);
            var completed = new CoreWebView2NavigationCompletedEventArgs { WebErrorStatus = CoreWebView2WebErrorStatus.OperationCanceled };
            if (!starting.Cancel)
            {
                try
                {
                    var (status, body, location) = await Fetch(new Uri(uri));
                    if (location is not null)
                    {
                        // A redirect is a new top-level navigation.
                        Navigate(location.AbsoluteUri);
                        return;
                    }
                    text.Text = "";
                    completed.IsSuccess = status < 400;
                    completed.WebErrorStatus = CoreWebView2WebErrorStatus.Unknown;
                    await Show(new Uri(uri), body);
                }
                catch (HttpRequestException error)
                {
                    completed.WebErrorStatus = error.InnerException is WebException { Status: WebExceptionStatus.ConnectFailure }
                        ? CoreWebView2WebErrorStatus.CannotConnect : CoreWebView2WebErrorStatus.ConnectionAborted;
                }
                if (text.IsDisposed)
                    return;
            }
            NavigationCompleted?.Invoke(this, completed);
        }

        // Shows a document's text, then loads its subresources and frames; links are not followed.
        private async Task Show(Uri page, string body)
        {
            text.AppendText(Regex.Replace(body, "<[^>]*>", "") + Environment.NewLine);
            foreach (Match m in Regex.Matches(body, @"<(\w+)[^>]*?\s(src|href)\s*=\s*[""']([^""']*)", RegexOptions.IgnoreCase))
            {
                string tag = m.Groups[1].Value.ToLowerInvariant();
                var uri = new Uri(page, m.Groups[3].Value);
                if (tag == "iframe")
                {
                    var frame = new CoreWebView2NavigationStartingEventArgs { Uri = uri.AbsoluteUri };
                    FrameNavigationStarting?.Invoke(this, frame);
                    if (frame.Cancel)
                    {
                        Console.Error.WriteLine($"cancelled {uri}");
                        continue;
                    }
                }
                else if (m.Groups[2].Value.ToLowerInvariant() == "href" && tag != "link")
                    continue;
                try
                {
                    var (_, document, _) = await Fetch(uri);
                    if (text.IsDisposed)
                        return;
                    if (tag == "iframe")
                        await Show(uri, document);
                }
                catch (HttpRequestException)
                {
                }
            }
        }

        // One request: WebResourceRequested first where a filter matches, then the network unless a
        // handler set the response.
        private async Task<(int Status, string Body, Uri? Location)> Fetch(Uri uri)
        {
            var args = new CoreWebView2WebResourceRequestedEventArgs { Request = new() { Uri = uri.AbsoluteUri } };
            if (filters.Exists(filter => filter.IsMatch(uri.AbsoluteUri)))
                WebResourceRequested?.Invoke(this, args);
            (int Status, string Body, Uri? Location) result;
            try
            {
                if (args.Response is { } response)
                    result = (response.StatusCode, new StreamReader(response.Content).ReadToEnd(), null);
                else
                {
                    using HttpResponseMessage message = await http.GetAsync(uri);
                    result = ((int)message.StatusCode, await message.Content.ReadAsStringAsync(),
                        (int)message.StatusCode is >= 300 and < 400 && message.Headers.Location is { } to ? new Uri(uri, to) : null);
                }
            }
            catch (HttpRequestException)
            {
                Console.Error.WriteLine($"failed {uri}");
                throw;
            }
            Console.Error.WriteLine($"{result.Status} {uri}");
            return result;
        }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; internal set; } = "";
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess { get; internal set; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; internal set; }
    }

    public class CoreWebView2WebResourceRequest
    {
        public string Uri { get; internal set; } = "";
    }

    /// <summary>
    /// Only the body and status are kept, as internal fields, whereas the real response has public
    /// Content, StatusCode, ReasonPhrase and Headers properties.
    /// </summary>
    public class CoreWebView2WebResourceResponse
    {
        internal Stream Content = Stream.Null;
        internal int StatusCode;
    }

    public class CoreWebView2WebResourceRequestedEventArgs : EventArgs
    {
        public CoreWebView2WebResourceRequest Request { get; internal set; } = new();
        public CoreWebView2WebResourceResponse? Response { get; set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs { public bool Handled { get; set; } }
    public class CoreWebView2PermissionRequestedEventArgs : EventArgs { public CoreWebView2PermissionState State { get; set; } }
    public class CoreWebView2DownloadStartingEventArgs : EventArgs { public bool Cancel { get; set; } public bool Handled { get; set; } }
    public class CoreWebView2LaunchingExternalUriSchemeEventArgs : EventArgs { public bool Cancel { get; set; } }
    public class CoreWebView2ProcessFailedEventArgs : EventArgs { }
}
