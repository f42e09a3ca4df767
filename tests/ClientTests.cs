using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

public sealed class ClientTests
{
    const string Start = "https://portal.example/app/start", Portal = "https://portal.example", Origin = "http://127.0.0.1:18471",
        Loading = "Открываем portal.example…", Failed = "Не удалось загрузить portal.example. Проверьте подключение.";
    /// <summary>
    /// Test sets answer in its finally block, which releases any /slow request that a test left
    /// waiting.
    /// </summary>
    static ManualResetEventSlim answer;
    Form client;

    static ClientTests()
    {
        var server = new HttpListener();
        server.Prefixes.Add(Origin + "/");
        server.Start();
        Environment.SetEnvironmentVariable("WEBVIEW2_STANDIN_ORIGIN", Origin);
        // The client's profile folder then lands under the temp folder, which StartUpMakesProfile
        // checks.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.GetTempPath());
        new Thread(() =>
        {
            while (true)
            {
                var context = server.GetContext();
                string path = context.Request.RawUrl;
                // One thread serves every request in turn, so while /slow waits, each later
                // request waits too.
                if (path == "/slow") answer.Wait();
                // For /status/404, Substring(8) drops "/status/" and leaves 404.
                context.Response.StatusCode = path.StartsWith("/status/") ? int.Parse(path.Substring(8)) : 200;
                context.Response.Close(Encoding.UTF8.GetBytes(path == "/links" ? "<a href=\"/new\" target=\"_blank\">new</a>" : "<p>" + path), false);
            }
        }) { IsBackground = true }.Start();
    }

    // Left set, this context would hold back xunit's own continuation.
    void Test(Action body)
    {
        var xunit = SynchronizationContext.Current;
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        Exception error = null;
        Application.ThreadException += (_, e) => error ??= e.Exception;
        answer = new();
        // Exceptions raised in handlers on the UI thread only reach error, so the Null check after
        // the body is what makes them fail the test.
        try { client = NewClient(); body(); Assert.Null(error); }
        finally { answer.Set(); client.Dispose(); SynchronizationContext.SetSynchronizationContext(xunit); }
    }
    const BindingFlags Hidden = BindingFlags.NonPublic | BindingFlags.Instance;
    /// <summary>
    /// Passing true lets Activator use a non-public constructor.
    /// </summary>
    static Form NewClient() => (Form)Activator.CreateInstance(Type.GetType("Client, Client"), true);
    T Field<T>(string name) => (T)client.GetType().GetField(name, Hidden).GetValue(client);
    Panel Cover => Field<Panel>("cover");
    Label Status => Field<Label>("status");
    Button Retry => Field<Button>("retry");
    WebView2 Web => Field<WebView2>("web");
    System.Windows.Forms.Timer Timer => Field<System.Windows.Forms.Timer>("slow");
    string Source => Web.CoreWebView2?.Source;
    (string, bool, bool) State => (Status.Text, Retry.Visible, Timer.Enabled);

    static void Until(Func<bool> done, int seconds = 5)
    {
        // DoEvents runs the async continuations posted to the WinForms context; done is checked
        // once more after the loop, so the assertion fails only if the condition never held.
        for (var end = DateTime.Now.AddSeconds(seconds); !done() && DateTime.Now < end; Thread.Sleep(10)) Application.DoEvents();
        Assert.True(done());
    }
    void Run() { client.Show(); Started(); }
    void Started() => Until(() => Source == Start && !Cover.Visible);
    /// <summary>
    /// A path starting with "/" gets the Portal prefix, and any other text passes unchanged, so the
    /// guard test can offer other hosts and malformed input.
    /// </summary>
    void Go(string uri) => Web.CoreWebView2.Navigate(uri.StartsWith("/") ? Portal + uri : uri);
    /// <summary>
    /// Open counts a navigation as handled once the client's slow timer is off.
    /// </summary>
    void Open(string uri) { Go(uri); Until(() => !Timer.Enabled); }

    [Fact]
    public void WindowOpensCoveredAndClosingDisposesTimer() => Test(() =>
    {
        // The Test target's screen is 1100×900.
        Assert.Equal(("portal.example", new Size(1100, 800), new Size(720, 490), new Point(0, 50)), (client.Text, client.Size, client.MinimumSize, client.Location));
        bool covered = false, disposed = false;
        client.Load += (_, _) => covered = Cover.Visible && client.Controls.GetChildIndex(Cover) == 0 && Status.Text == Loading;
        Timer.Disposed += (_, _) => disposed = true;
        client.Show();
        client.Close();
        Assert.Equal((true, true), (covered, disposed));
    });

    [Fact]
    public void StartUpMakesProfileAndTurnsSettingsOff() => Test(() =>
    {
        string profile = Path.GetTempPath() + "portal.example/ReleaseProfile";
        if (Directory.Exists(profile)) Directory.Delete(profile);
        Run();
        var settings = Web.CoreWebView2.Settings;
        Assert.Equal((true, false), (Directory.Exists(profile), settings.IsWebMessageEnabled || settings.IsBuiltInErrorPageEnabled || settings.IsStatusBarEnabled));
    });

    [Fact]
    public void StartPageAndAssetsComeFromResourcesAndTheRestFromTheNetwork() => Test(() =>
    {
        Run();
        string answers = "";
        // e.Response is null for requests the client leaves to the network, and appending null
        // adds nothing; a response with "Content-Type: font/ttf\r\nCache-Control: no-store" adds
        // "font/ttf! ".
        Web.CoreWebView2.WebResourceRequested += (_, e) => answers += e.Response?.Headers.Replace("Content-Type: ", "").Replace("\r\nCache-Control: no-store", "! ");
        Open(Start);
        Assert.Contains("Личный кабинет", Web.Controls[0].Text);
        foreach (var path in new[] { "/assets/Unbounded.ttf?v=1", "/app/start?v=1" })
        {
            Open(path);
            Assert.Contains(path, Web.Controls[0].Text);
        }
        Assert.Equal("text/html; charset=utf-8! font/ttf! font/ttf! image/png! ", answers);
    });

    [Fact]
    public void GuardLetsOnlyHttpsPortalAtDefaultPortThroughAndRestartsTimer() => Test(() =>
    {
        Run();
        Go("/next");
        Assert.Equal((true, false), (Timer.Enabled, Cover.Visible));
        // Each of these is either the page already shown or an address the guard refuses, so
        // Source must still be /next afterwards.
        foreach (var uri in new[] { "/next", "http://portal.example/", "https://other.example/", "https://portal.example:8443/", "not a url" }) Open(uri);
        Assert.Equal(Portal + "/next", Source);
        Open("/status/400");
        // /slow holds the listener, so the refused http navigation that follows must leave the
        // status at Loading with the timer still running.
        Go("/slow");
        Go("http://portal.example/");
        Assert.Equal((Loading, false, true), State);
    });

    [Fact]
    public void LoadOutcomeHidesCoverOrShowsFailureAndA401ReturnsToStart() => Test(() =>
    {
        Run();
        var other = new TextBox();
        client.Controls.Add(other);
        other.Focus();
        Open("/page");
        Assert.True(Web.Focused);
        Open("/status/400");
        Assert.Equal((Failed, true, false), State);
        Open("/status/401");
        Started();
        Environment.SetEnvironmentVariable("WEBVIEW2_STANDIN_ORIGIN", "http://127.0.0.1:1");
        Open("/page");
        Environment.SetEnvironmentVariable("WEBVIEW2_STANDIN_ORIGIN", Origin);
        Assert.Equal((Failed, true, false), State);
    });

    [Fact]
    public void NoResponseFor12SecondsShowsMessage() => Test(() =>
    {
        Run();
        // 11.9 seconds allows a little timing slack below the twelve seconds under test.
        var due = DateTime.Now.AddSeconds(11.9);
        Go("/slow");
        Until(() => Retry.Visible, 14);
        Assert.True(DateTime.Now > due);
        Assert.Equal("Нет ответа от portal.example. Проверьте подключение.", Status.Text);
    });

    [Fact]
    public void RetryOpensStartPageAgain() => Test(() =>
    {
        Run();
        Open("/status/500");
        Retry.PerformClick();
        Started();
    });

    [Fact]
    public void NewWindowsNeverPopUpAndPortalOnesOpenInPlace() => Test(() =>
    {
        Run();
        Open("/links");
        bool handled = false;
        Web.CoreWebView2.NewWindowRequested += (_, e) => handled = e.Handled;
        var page = (LinkLabel)Web.Controls[0];
        typeof(LinkLabel).GetMethod("OnLinkClicked", Hidden).Invoke(page, new[] { new LinkLabelLinkClickedEventArgs(page.Links[0]) });
        Until(() => Source == Portal + "/new");
        Assert.True(handled);
    });

    [Fact]
    public void StartUpFailureAsksForRuntimeOrReportsIt() => Test(() =>
    {
        foreach (var (name, message) in new[] { ("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER", "Установите Microsoft Edge WebView2 Runtime."), ("XDG_DATA_HOME", "Не удалось запустить WebView2.") })
        {
            string before = Environment.GetEnvironmentVariable(name);
            // /dev/null is not a directory: as the browser folder it makes CreateAsync throw
            // WebView2RuntimeNotFoundException, and as XDG_DATA_HOME it makes the profile folder
            // impossible to create.
            Environment.SetEnvironmentVariable(name, "/dev/null");
            client.Dispose();
            (client = NewClient()).Show();
            Until(() => Retry.Visible);
            Environment.SetEnvironmentVariable(name, before);
            Assert.Equal((message, true), (Status.Text, Status.AccessibleDescription.Contains("/dev/null")));
        }
    });

    [Fact]
    public void StatusAndRetryStayCentredOnCover() => Test(() =>
    {
        Run();
        Open("/status/500");
        client.Size = new Size(800, 600);
        // Status sits 34 pixels above the cover's vertical middle and Retry 12 below it, both
        // centred horizontally after the resize.
        Assert.Equal((new Point((Cover.Width - Status.Width) / 2, Cover.Height / 2 - 34), new Point((Cover.Width - Retry.Width) / 2, Cover.Height / 2 + 12)), (Status.Location, Retry.Location));
    });
}
