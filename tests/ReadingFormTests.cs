using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class ReadingFormTests
{
    private const string Token = SessionBoundaryTests.Token;

    // A loopback server that answers every path with the page given for it (404 otherwise) and
    // records what was asked.
    private sealed class Server : IDisposable
    {
        internal readonly List<string> Requested = new();
        internal readonly string Root;
        private readonly HttpListener listener = new();

        internal Server(Dictionary<string, string> pages)
        {
            Root = $"http://127.0.0.1:{FreePort()}/reader/{Token}/";
            listener.Prefixes.Add(new Uri(Root).GetLeftPart(UriPartial.Authority) + "/");
            listener.Start();
            Task.Run(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context = listener.GetContext();
                    string path = context.Request.Url.AbsolutePath;
                    lock (Requested)
                        Requested.Add(path);
                    context.Response.StatusCode = pages.ContainsKey(path) ? 200 : 404;
                    byte[] body = Encoding.UTF8.GetBytes(pages.TryGetValue(path, out string? page) ? page : "");
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
            });
        }

        internal bool Saw(string path)
        {
            lock (Requested)
                return Requested.Contains(path);
        }

        public void Dispose() => listener.Close();
    }

    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    // Runs the form as Main does; step is polled on the UI thread until it returns true, then
    // the form is closed.
    private static void Run(Form form, Func<bool> step)
    {
        var timer = new System.Windows.Forms.Timer { Interval = 50 };
        DateTime deadline = DateTime.Now.AddSeconds(30);
        timer.Tick += (_, _) =>
        {
            if (step() || DateTime.Now > deadline)
                form.Close();
        };
        timer.Start();
        Application.Run(form);
        timer.Dispose();
    }

    [Fact]
    public void ShowsThePublicationWithinTheSession()
    {
        string root = $"/reader/{Token}/", asset = $"/proof-content/{Token}/cover.png";
        using var server = new Server(new()
        {
            [root] = $"<link href=\"reader.css\"><img src=\"/secret.txt\"><iframe src=\"/elsewhere/frame.html\"></iframe><img src=\"{asset}\">",
            [root + "reader.css"] = "body {}",
            [asset] = "png"
        });
        string profile = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        using var form = new ReadingForm(new SessionBoundary(server.Root), profile);

        Run(form, () => server.Saw(asset));

        Assert.Equal(new[] { root, root + "reader.css", asset }, server.Requested);
        Assert.True(Directory.Exists(profile));
        Assert.False(form.Failed);
    }

    [Fact]
    public void FollowsThePagesFullscreen()
    {
        using var server = new Server(new() { [$"/reader/{Token}/"] = "page" });
        using var form = new ReadingForm(new SessionBoundary(server.Root), Path.GetTempPath());
        var seen = new List<(FormBorderStyle, FormWindowState)>();

        Run(form, () =>
        {
            if (form.Controls[0].Controls.Count == 0)
                return false;
            // A double-click in the stand-in's view is the page entering or leaving fullscreen.
            Control page = form.Controls[0].Controls[0];
            MethodInfo doubleClick = typeof(Control).GetMethod("OnDoubleClick", BindingFlags.NonPublic | BindingFlags.Instance)!;
            doubleClick.Invoke(page, new object[] { EventArgs.Empty });
            seen.Add((form.FormBorderStyle, form.WindowState));
            typeof(ReadingForm).GetMethod("SetFullscreen", BindingFlags.NonPublic | BindingFlags.Instance)!
                .Invoke(form, new object[] { true });
            doubleClick.Invoke(page, new object[] { EventArgs.Empty });
            seen.Add((form.FormBorderStyle, form.WindowState));
            return true;
        });

        // Xvfb runs no window manager to maximize the window, so fullscreen shows in the border here.
        Assert.Equal(FormBorderStyle.None, seen[0].Item1);
        Assert.Equal((FormBorderStyle.Sizable, FormWindowState.Normal), seen[1]);
    }

    [Fact]
    public void WarnsOnceAndClosesWhenNothingAnswers()
    {
        using var form = new ReadingForm(new SessionBoundary($"http://127.0.0.1:{FreePort()}/reader/{Token}/"), Path.GetTempPath());
        var warnings = new HashSet<Form>();

        // Under Mono the message box is a form of its own, so it is closed from here.
        Run(form, () =>
        {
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
        using var server = new Server(new() { [$"/reader/{Token}/"] = "page" });
        var start = new ProcessStartInfo("mono", "Reader.exe")
        {
            WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
            UseShellExecute = false,
            RedirectStandardInput = true
        };
        using Process reader = Process.Start(start)!;

        reader.StandardInput.WriteLine($"{{\"Url\":\"{server.Root}\",\"Profile\":\"{Path.GetTempPath()}\"}}");
        SpinWait.SpinUntil(() => server.Saw($"/reader/{Token}/"), 30000);
        reader.StandardInput.Close();

        Assert.True(reader.WaitForExit(30000));
        Assert.True(server.Saw($"/reader/{Token}/"));
        Assert.Equal(0, reader.ExitCode);
    }
}
