/*
 * Hosts the account web app in a WebView2 control inside one dark window, with a cover panel that
 * hides the browser until a page has loaded. When the window is first shown, the code builds a
 * per-user browser profile and then wires four handlers. Embedded resources answer GET requests
 * for the start page and a few asset URLs. Navigation is cancelled unless it stays on the HTTPS
 * host at its default port. A 12-second timer and the completion event switch the cover between
 * loading, error and hidden, and user-opened windows either navigate in place or open in the
 * default browser.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

internal sealed class Client : Form
{
    /// <summary>
    /// Start is both the first URL navigated to and the exact document URL answered from resources,
    /// so changing it affects both.
    /// </summary>
    const string Host = "portal.example", Start = "https://portal.example/app/start";
    readonly WebView2 web = new WebView2();
    /// <summary>
    /// Added after the browser and brought to front, so it overlays the WebView2 until a navigation
    /// succeeds.
    /// </summary>
    readonly Panel cover = new Panel { Dock = DockStyle.Fill };
    readonly Label status = new Label { AutoSize = true, ForeColor = Color.Gainsboro, Text = "Открываем portal.example…", Font = new Font("Segoe UI", 13) };
    readonly Button retry = new Button { Text = "Повторить", Width = 146, Height = 38, Visible = false, FlatStyle = FlatStyle.Flat, ForeColor = Color.White };
    /// <summary>
    /// Restarted on every allowed navigation and stopped on completion; if 12000 ms pass first, it
    /// shows the no-response message with retry.
    /// </summary>
    readonly System.Windows.Forms.Timer slow = new System.Windows.Forms.Timer { Interval = 12000 };

    [DllImport("dwmapi.dll")]
    static extern int DwmSetWindowAttribute(nint hwnd, int attr, ref int value, int size);

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // Needs the window handle, hence this override; passes the dark flag and caption colour to
        // DWM attributes 20 and 35 as 4-byte ints, ignoring the results.
        int dark = 1, caption = ColorTranslator.ToWin32(Color.FromArgb(26, 29, 35));
        DwmSetWindowAttribute(Handle, 20, ref dark, 4);
        DwmSetWindowAttribute(Handle, 35, ref caption, 4);
    }

    void CenterStatus()
    {
        // Example: cover 1180 wide and status label 300 wide gives x = 440; the label sits 34 px
        // above the middle and the button 12 px below.
        status.Location = new Point((cover.Width - status.Width) / 2, cover.Height / 2 - 34);
        retry.Location = new Point((cover.Width - retry.Width) / 2, cover.Height / 2 + 12);
    }
    void ShowStatus(string message, bool again)
    {
        // Centering runs after the text is set, because the AutoSize label's width depends on it.
        status.Text = message; retry.Visible = again; cover.Visible = true; cover.BringToFront(); CenterStatus();
    }

    Client()
    {
        Text = Host;
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        StartPosition = FormStartPosition.Manual;
        // Each size is capped to the working area of the screen under the cursor; a 1000×700 area
        // yields a 1000×700 window at the area's top-left.
        var area = Screen.FromPoint(Cursor.Position).WorkingArea;
        MinimumSize = new Size(Math.Min(720, area.Width), Math.Min(490, area.Height));
        Size = new Size(Math.Min(1180, area.Width), Math.Min(800, area.Height));
        Location = new Point(area.Left + (area.Width - Width) / 2, area.Top + (area.Height - Height) / 2);
        BackColor = Color.FromArgb(20, 20, 22);
        web.DefaultBackgroundColor = BackColor;
        web.Dock = DockStyle.Fill;
        Controls.Add(web);
        cover.Controls.Add(status);
        cover.Controls.Add(retry);
        Controls.Add(cover);
        cover.BringToFront();
        cover.Resize += (_, _) => CenterStatus();
        slow.Tick += (_, _) => { slow.Stop(); ShowStatus("Нет ответа от portal.example. Проверьте подключение.", true); };
        // A null CoreWebView2 means initialization never finished, so the app restarts; otherwise
        // only Start is reloaded.
        retry.Click += (_, _) => { if (web.CoreWebView2 == null) Application.Restart(); else web.CoreWebView2.Navigate(Start); };
        FormClosing += (_, _) => slow.Dispose();

        Shown += async (_, _) =>
        {
            try
            {
                // The profile folder is per host under local app data, so cookies and storage
                // persist between runs.
                string profile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Host, "ReleaseProfile");
                var env = await CoreWebView2Environment.CreateAsync(null, profile);
                await web.EnsureCoreWebView2Async(env);
                var core = web.CoreWebView2;
                core.Settings.IsWebMessageEnabled = false;
                core.Settings.IsBuiltInErrorPageEnabled = false;
                core.Settings.IsStatusBarEnabled = false;
                // Only these URLs raise WebResourceRequested; everything else goes straight to the
                // network.
                core.AddWebResourceRequestedFilter(Start, CoreWebView2WebResourceContext.Document);
                core.AddWebResourceRequestedFilter("https://portal.example/assets/*", CoreWebView2WebResourceContext.All);
                core.WebResourceRequested += (_, args) =>
                {
                    // Non-GET requests and URLs not listed exactly, including ones with a query
                    // string, get no Response and fall through to the network.
                    if (args.Request.Method != "GET") return;
                    string name, mime = "application/octet-stream";
                    switch (args.Request.Uri) {
                        case Start: name = "account.html"; mime = "text/html; charset=utf-8"; break;
                        case "https://portal.example/assets/Unbounded.ttf": name = "Unbounded.ttf"; mime = "font/ttf"; break;
                        case "https://portal.example/assets/GolosText.ttf": name = "GolosText.ttf"; mime = "font/ttf"; break;
                        case "https://portal.example/assets/bribelio-flat.png": name = "bribelio-flat.png"; mime = "image/png"; break;
                        default: return;
                    }
                    var data = Assembly.GetExecutingAssembly().GetManifestResourceStream(name);
                    args.Response = env.CreateWebResourceResponse(data, 200, "OK",
                        $"Content-Type: {mime}\r\nCache-Control: no-store");
                };
                core.NavigationStarting += (_, args) =>
                {
                    // Allows only absolute https URLs on exactly Host at port 443.
                    if (!Uri.TryCreate(args.Uri, UriKind.Absolute, out var uri) || uri.Scheme != "https" ||
                        uri.Host != Host || !uri.IsDefaultPort)
                    { args.Cancel = true; return; }
                    // The cover is reset only if already visible, so a page loaded earlier stays
                    // visible during later navigations.
                    if (cover.Visible) ShowStatus("Открываем portal.example…", false);
                    slow.Stop(); slow.Start();
                };
                core.NavigationCompleted += (_, args) =>
                {
                    // Cancelled navigations leave the cover and timer untouched.
                    if (args.WebErrorStatus == CoreWebView2WebErrorStatus.OperationCanceled) return;
                    slow.Stop();
                    // A 401 on any page but Start returns to Start; a 401 on Start itself falls
                    // through to the error message.
                    if (args.HttpStatusCode == 401 && core.Source != Start) { core.Navigate(Start); return; }
                    if (!args.IsSuccess || args.HttpStatusCode >= 400)
                        ShowStatus("Не удалось загрузить portal.example. Проверьте подключение.", true);
                    else { cover.Visible = false; web.Focus(); }
                };
                core.NewWindowRequested += (_, args) =>
                {
                    // Always handled, so no popup window is ever created; non-user or non-https
                    // requests are simply dropped.
                    args.Handled = true;
                    if (!args.IsUserInitiated || !Uri.TryCreate(args.Uri, UriKind.Absolute, out var uri) || uri.Scheme != "https") return;
                    if (uri.Host == Host && uri.IsDefaultPort) core.Navigate(uri.AbsoluteUri);
                    else Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
                };
                core.Navigate(Start);
            }
            catch (Exception ex)
            {
                // Retry after this restarts the app when CoreWebView2 is still null; the raw
                // exception message goes into AccessibleDescription.
                ShowStatus(ex is WebView2RuntimeNotFoundException ? "Установите Microsoft Edge WebView2 Runtime." : "Не удалось запустить WebView2.", true);
                status.AccessibleDescription = ex.Message;
            }
        };
    }

    /// <summary>
    /// Windows Forms needs the STA thread model.
    /// </summary>
    [STAThread] static void Main() { Application.EnableVisualStyles(); Application.Run(new Client()); }
}
