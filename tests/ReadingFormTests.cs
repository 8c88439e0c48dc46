using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class ReadingFormTests
{
    /// <summary>
    /// The form's SessionBoundary is built from the server URL plus this path, and the server
    /// answers only this path with the page.
    /// </summary>
    private static readonly string Root = $"/reader/{SessionBoundaryTests.Token}/";
    /// <summary>
    /// A book asset under the same session token; the first test stops polling once the server has
    /// seen this path.
    /// </summary>
    private static readonly string Asset = $"/proof-content/{SessionBoundaryTests.Token}/cover.png";

    // A loopback server that answers the reader root with the page, other paths with an empty 200,
    // and records every path asked for.
    private sealed class Server : IDisposable
    {
        /// <summary>
        /// Filled by the listener's pool-thread loop and read from the UI thread's timer, hence a
        /// concurrent queue that keeps arrival order.
        /// </summary>
        internal readonly ConcurrentQueue<string> Requested = new();
        /// <summary>
        /// The port is picked while the field is initialized, so it is already set when the
        /// constructor adds the prefix.
        /// </summary>
        internal readonly string Url = $"http://127.0.0.1:{FreePort()}";
        private readonly HttpListener listener = new();

        internal Server(string page)
        {
            listener.Prefixes.Add(Url + "/");
            listener.Start();
            // GetContext blocks, so requests are served one at a time on a pool thread for as long
            // as the listener is listening.
            Task.Run(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context = listener.GetContext();
                    Requested.Enqueue(context.Request.Url.AbsolutePath);
                    // Any path other than Root gets an empty body with HttpListener's default
                    // status of 200.
                    byte[] body = Encoding.UTF8.GetBytes(context.Request.Url.AbsolutePath == Root ? page : "");
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
            });
        }

        public void Dispose() => listener.Close();
    }

    private static int FreePort()
    {
        // Port 0 lets the OS choose a free loopback port, which is read back and then released for
        // the caller to bind.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    // Runs the form as Main does and closes it once step, polled on the UI thread, returns true.
    private static ReadingForm Run(string url, Func<ReadingForm, bool> step, string profile = "profile")
    {
        // The using disposes the form once Application.Run returns, so callers read only state
        // that outlives disposal, such as Failed and IsDisposed.
        using var form = new ReadingForm(new SessionBoundary(url + Root), profile);
        // A WinForms timer ticks on the UI thread, so step can touch the form and its controls
        // directly every 50 ms.
        using var timer = new System.Windows.Forms.Timer { Interval = 50, Enabled = true };
        DateTime deadline = DateTime.Now.AddSeconds(30);
        timer.Tick += (_, _) =>
        {
            // When step never returns true, the deadline still closes the form after 30 seconds.
            if (step(form) || DateTime.Now > deadline)
                form.Close();
        };
        Application.Run(form);
        return form;
    }

    [Fact]
    public void ShowsThePublicationWithinTheSession()
    {
        using var server = new Server($"<link href='reader.css'><img src='/secret.txt'><iframe src='info'></iframe><img src='{Asset}'>");
        string profile = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

        ReadingForm form = Run(server.Url, _ => server.Requested.Contains(Asset), profile);

        // Only the root, the stylesheet linked by href and the book asset may reach the server, in
        // that order; the /secret.txt image and the info iframe must never be requested.
        Assert.Equal(new[] { Root, Root + "reader.css", Asset }, server.Requested);
        Assert.True(Directory.Exists(profile));
        Assert.False(form.Failed);
    }

    [Fact]
    public void FollowsThePagesFullscreen()
    {
        using var server = new Server("page");
        var borders = new List<FormBorderStyle>();
        FormWindowState state = FormWindowState.Minimized;

        Run(server.Url, form =>
        {
            // A double-click in the stand-in's view is the page entering or leaving fullscreen.
            Control? page = form.Controls[0].Controls.Cast<Control>().FirstOrDefault();
            if (page is null)
                return false;
            MethodInfo doubleClick = typeof(Control).GetMethod("OnDoubleClick", BindingFlags.NonPublic | BindingFlags.Instance)!;
            doubleClick.Invoke(page, new object[] { EventArgs.Empty });
            borders.Add(form.FormBorderStyle);
            // SetFullscreen(true) is then called directly, yet the second double-click, which
            // leaves the page's fullscreen, must still restore the Sizable border.
            typeof(ReadingForm).GetMethod("SetFullscreen", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(form, new object[] { true });
            doubleClick.Invoke(page, new object[] { EventArgs.Empty });
            borders.Add(form.FormBorderStyle);
            state = form.WindowState;
            return true;
        });

        // Xvfb runs no window manager to maximize the window, so fullscreen shows in the border here.
        Assert.Equal("None Sizable", string.Join(" ", borders));
        // After the page leaves fullscreen the window must be back in the Normal state.
        Assert.Equal(FormWindowState.Normal, state);
    }

    [Fact]
    public void WarnsOnceAndClosesWhenNothingAnswers()
    {
        // A set keeps each distinct extra form seen over the whole run, so a warning box shown
        // twice counts twice while one seen on several ticks counts once.
        var warnings = new HashSet<Form>();

        // Under Mono the message box is a form of its own, so it is closed from here.
        ReadingForm form = Run($"http://127.0.0.1:{FreePort()}", form =>
        {
            // The list is copied first because closing a form changes Application.OpenForms while
            // it is being iterated.
            foreach (Form open in Application.OpenForms.Cast<Form>().Where(open => open != form).ToList())
            {
                warnings.Add(open);
                open.Close();
            }
            return false;
        });

        Assert.Single(warnings);
        Assert.True(form.Failed);
        Assert.True(form.IsDisposed);
    }

    [Fact]
    public void ProgramExitsNormallyWhenItsInputEnds()
    {
        using var server = new Server("page");
        using Process reader = Process.Start(new ProcessStartInfo("mono", "Reader.exe")
        {
            WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
            UseShellExecute = false,
            RedirectStandardInput = true
        })!;

        // One JSON line with the URL and profile; the doubled braces are literal braces in the
        // interpolated string.
        reader.StandardInput.WriteLine($"{{\"Url\":\"{server.Url + Root}\",\"Profile\":\"profile\"}}");
        // The root being requested shows that the program read its input and began navigating.
        Assert.True(SpinWait.SpinUntil(() => server.Requested.Contains(Root), 30000));
        // Closing standard input is the end of input after which the process must exit with code
        // 0.
        reader.StandardInput.Close();

        Assert.True(reader.WaitForExit(30000));
        Assert.Equal(0, reader.ExitCode);
    }
}
