/*
 * Reads one JSON line from standard input holding a reader URL and a profile folder, checks the
 * URL through SessionBoundary, then runs a ReadingForm that hosts WebView2. When the form is
 * shown, it starts the browser setup and also a background loop that drains standard input, and
 * the window closes when that input ends. SessionBoundary decides which top-level navigations,
 * frame navigations and resource requests may proceed. ReadingForm connects those checks to
 * WebView2 events and reports any failure once through Fail, which makes the process exit with 2.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

internal static class Program
{
    [STAThread]
    private static int Main()
    {
        ApplicationConfiguration.Initialize();

        try
        {
            // The first input line must be the JSON session. End of input or a JSON null both
            // throw here and reach the catch below, which returns 2.
            HostConfig config = System.Text.Json.JsonSerializer.Deserialize<HostConfig>(
                Console.ReadLine() ?? throw new InvalidOperationException("Missing Reader session."))
                ?? throw new InvalidOperationException("Invalid Reader session.");

            var boundary = new SessionBoundary(config.Url);
            using var form = new ReadingForm(boundary, config.Profile);

            // Reads until standard input ends (null) or the pipe breaks (IOException). Either one
            // is the signal to close the window.
            form.Shown += (_, _) => Task.Run(() =>
            {
                try
                {
                    while (Console.ReadLine() is not null) { }
                }
                catch (IOException)
                {
                }

                try
                {
                    // Close has to run on the UI thread, so it is posted with BeginInvoke. If the
                    // form's handle is already gone, BeginInvoke throws InvalidOperationException,
                    // which is ignored because the window is closing anyway.
                    form.BeginInvoke(form.Close);
                }
                catch (InvalidOperationException)
                {
                }
            });

            Application.Run(form);

            // Exit code is 0 for a normal close and 2 if Fail ran at any point.
            return form.Failed ? 2 : 0;
        }
        catch (Exception error)
        {
            MessageBox.Show(error.Message, "Reader rendering unavailable",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);

            return 2;
        }
    }
}

internal sealed record HostConfig(string Url, string Profile);

internal sealed class SessionBoundary
{
    internal readonly Uri Controller;
    private readonly string assets;

    private readonly HashSet<string> controllerResources;

    internal SessionBoundary(string url)
    {
        Controller = new Uri(url, UriKind.Absolute);

        if (Controller.Scheme != "http" ||
            Controller.Host != "127.0.0.1" ||
            Controller.Port <= 0 ||
            Controller.IsDefaultPort ||
            Controller.UserInfo.Length != 0 ||
            Controller.Query.Length != 0 ||
            Controller.Fragment.Length != 0 ||
            !System.Text.RegularExpressions.Regex.IsMatch(
                Controller.AbsolutePath,
                "^/reader/[A-Za-z0-9_-]{32}/$"))
        {
            throw new ArgumentException("Invalid local Reader endpoint.");
        }

        // Splitting "/reader/TOKEN/" on '/' gives "", "reader", TOKEN and "", so index 2 is the
        // token.
        string token = Controller.AbsolutePath.Split('/')[2];
        assets = "/proof-content/" + token + "/";

        // Exact, case-sensitive paths under the reader root that page subresources may request.
        controllerResources = new HashSet<string>(StringComparer.Ordinal)
        {
            Controller.AbsolutePath,
            Controller.AbsolutePath + "reader.js",
            Controller.AbsolutePath + "reader.css",
            Controller.AbsolutePath + "info",
            Controller.AbsolutePath + "passage",
            Controller.AbsolutePath + "position",
            Controller.AbsolutePath + "records",
            Controller.AbsolutePath + "transport"
        };
    }

    /// <summary>
    /// Shared test: the URL must be absolute, use the same scheme, host and port as Controller, and
    /// have no user info or query. Fragments are left for callers to judge.
    /// </summary>
    private bool Local(string input, out Uri u)
    {
        return Uri.TryCreate(input, UriKind.Absolute, out u!) &&
               u.Scheme == Controller.Scheme && u.Host == Controller.Host &&
               u.Port == Controller.Port && u.UserInfo.Length == 0 &&
               u.Query.Length == 0;
    }

    internal bool ControllerNavigation(string input)
    {
        // Top-level navigation may only go to the reader root itself, with no fragment.
        return Local(input, out Uri u) && u.AbsolutePath == Controller.AbsolutePath &&
               u.Fragment.Length == 0;
    }

    internal bool BookResource(string input)
    {
        // A prefix match, so any depth of path under /proof-content/TOKEN/ is accepted.
        return Local(input, out Uri u) && u.AbsolutePath.StartsWith(assets, StringComparison.Ordinal);
    }

    internal bool Resource(string input)
    {
        // Allows book assets plus the fixed reader files and endpoints. A fragment does not affect
        // this result.
        return BookResource(input) || (Local(input, out Uri u) && controllerResources.Contains(u.AbsolutePath));
    }
}

internal sealed class ReadingForm : Form
{
    internal bool Failed { get; private set; }

    private readonly WebView2 view = new() { Dock = DockStyle.Fill };
    private readonly SessionBoundary boundary;
    private readonly string profile;
    /// <summary>
    /// savedBorder and savedState hold the window style from before fullscreen so that it can be
    /// restored.
    /// </summary>
    private FormBorderStyle savedBorder;
    private FormWindowState savedState;
    private bool fullscreen;

    internal ReadingForm(SessionBoundary boundary, string profile)
    {
        this.boundary = boundary;
        // A relative profile path is resolved against the current directory at this point.
        this.profile = Path.GetFullPath(profile);

        Text = "Novelist’s Companion Reader — Publication view";
        Width = 1000;
        Height = 780;
        MinimumSize = new Size(480, 350);
        StartPosition = FormStartPosition.CenterScreen;

        Controls.Add(view);

        // Setup waits for Shown so that the control has a window handle. Initialise catches its
        // own exceptions, so nothing escapes this async handler.
        Shown += async (_, _) =>
        {
            await Initialise();
        };
    }

    private async Task Initialise()
    {
        try
        {
            Directory.CreateDirectory(profile);

            CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(
                userDataFolder: profile);

            // The form can close during an await, for example when input ends, so setup stops on a
            // disposed form.
            if (IsDisposed)
                return;

            await view.EnsureCoreWebView2Async(environment);

            if (IsDisposed)
                return;

            CoreWebView2 core = view.CoreWebView2;
            // Switches off script-to-host messaging and host objects, as well as the browser's own
            // developer, menu, dialog, shortcut and status UI.
            core.Settings.AreHostObjectsAllowed = false;
            core.Settings.IsWebMessageEnabled = false;
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.AreDefaultContextMenusEnabled = false;
            core.Settings.AreDefaultScriptDialogsEnabled = false;
            core.Settings.AreBrowserAcceleratorKeysEnabled = false;
            core.Settings.IsStatusBarEnabled = false;

            // The first Navigate below passes this check because it targets Controller exactly.
            // Every link elsewhere is cancelled.
            core.NavigationStarting += (_, e) =>
                e.Cancel = !boundary.ControllerNavigation(e.Uri);

            core.FrameNavigationStarting += (_, e) =>
                e.Cancel = !boundary.BookResource(e.Uri);

            // Marking the request handled without supplying a window suppresses the popup.
            core.NewWindowRequested += (_, e) => e.Handled = true;

            core.PermissionRequested += (_, e) =>
                e.State = CoreWebView2PermissionState.Deny;

            core.DownloadStarting += (_, e) =>
            {
                e.Cancel = true;
                e.Handled = true;
            };

            core.LaunchingExternalUriScheme += (_, e) => e.Cancel = true;

            // The "*" filter with all contexts and sources sends every request through
            // WebResourceRequested.
            core.AddWebResourceRequestedFilter(
                "*",
                CoreWebView2WebResourceContext.All,
                CoreWebView2WebResourceRequestSourceKinds.All);

            core.WebResourceRequested += (_, e) =>
            {
                // A refused request gets an empty 403 response and never leaves the process. An
                // allowed request keeps Response unset and loads normally.
                if (!boundary.Resource(e.Request.Uri))
                {
                    e.Response = environment.CreateWebResourceResponse(
                          new MemoryStream(Array.Empty<byte>()),
                          403,
                          "Forbidden",
                          "Content-Type: text/plain");
                }
            };

            // Follows the page's own fullscreen requests.
            core.ContainsFullScreenElementChanged += (_, _) =>
                SetFullscreen(core.ContainsFullScreenElement);

            core.ProcessFailed += (_, _) =>
                Fail("The embedded rendering process stopped. Native reading is still available.");

            core.NavigationCompleted += (_, e) =>
            {
                // Navigations cancelled by the handlers above finish with OperationCanceled, so
                // blocked links are not treated as failures.
                if (!e.IsSuccess && e.WebErrorStatus !=
                    CoreWebView2WebErrorStatus.OperationCanceled)
                {
                    Fail("Could not open the local publication view.");
                }
            };

            core.Navigate(boundary.Controller.AbsoluteUri);
        }
        catch (Exception error)
        {
            if (!IsDisposed)
                Fail(error.Message);
        }
    }

    private void SetFullscreen(bool on)
    {
        // Ignores repeated events with the same value, so that the saved style is not overwritten
        // with the borderless, maximized one.
        if (on == fullscreen)
            return;

        if (on)
        {
            savedBorder = FormBorderStyle;
            savedState = WindowState;
            FormBorderStyle = FormBorderStyle.None;
            WindowState = FormWindowState.Maximized;
        }
        else
        {
            FormBorderStyle = savedBorder;
            WindowState = savedState;
        }

        fullscreen = on;
    }

    private void Fail(string message)
    {
        // Reports only once. For example, a process failure followed by a failed navigation shows
        // a single message.
        if (Failed || IsDisposed)
            return;

        Failed = true;

        MessageBox.Show(this, message, "Reader rendering unavailable",
            MessageBoxButtons.OK, MessageBoxIcon.Warning);

        // Closing ends Application.Run in Main, which then returns 2 because Failed is set.
        Close();
    }
}
