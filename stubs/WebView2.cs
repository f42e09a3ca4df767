// Stand-in for the WebView2 runtime and control off Windows (see README): no engine, a page's text and links, its events.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Error = Microsoft.Web.WebView2.Core.CoreWebView2WebErrorStatus;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public CoreWebView2 CoreWebView2 { get; private set; }
        public Color DefaultBackgroundColor { set => BackColor = value; }
        /// <summary>
        /// The environment argument is ignored in this stub, which only attaches the text page; the
        /// real control starts its browser process from that environment.
        /// </summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment) { CoreWebView2 = new(this); return Task.CompletedTask; }
    }
}

namespace Microsoft.Web.WebView2.Core
{
    public class WebView2RuntimeNotFoundException : Exception { public WebView2RuntimeNotFoundException(string message) : base(message) { } }
    public enum CoreWebView2WebResourceContext { All, Document }
    public enum CoreWebView2WebErrorStatus { Unknown, CannotConnect, OperationCanceled }
    public class CoreWebView2WebResourceRequest { public string Uri, Method; }
    public class CoreWebView2WebResourceResponse { public Stream Content; public int StatusCode; public string Headers; }
    public class CoreWebView2WebResourceRequestedEventArgs : EventArgs { public CoreWebView2WebResourceRequest Request; public CoreWebView2WebResourceResponse Response; }
    public class CoreWebView2NavigationStartingEventArgs : EventArgs { public string Uri; public bool Cancel; }
    public class CoreWebView2NavigationCompletedEventArgs : EventArgs { public bool IsSuccess; public int HttpStatusCode; public CoreWebView2WebErrorStatus WebErrorStatus; }
    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs { public string Uri; public bool IsUserInitiated, Handled; }
    public class CoreWebView2Settings { public bool IsWebMessageEnabled = true, IsBuiltInErrorPageEnabled = true, IsStatusBarEnabled = true; }

    public class CoreWebView2Environment
    {
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder) => Task.Run(() =>
        {
            string browser = browserExecutableFolder ?? Environment.GetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER");
            if (!string.IsNullOrEmpty(browser) && !Directory.Exists(browser)) throw new WebView2RuntimeNotFoundException(browser);
            Directory.CreateDirectory(userDataFolder);
            return new CoreWebView2Environment();
        });
        /// <summary>
        /// This stub drops reasonPhrase, while the real method keeps it as the response's
        /// ReasonPhrase.
        /// </summary>
        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream content, int statusCode, string reasonPhrase, string headers) =>
            new() { Content = content, StatusCode = statusCode, Headers = headers };
    }

    public class CoreWebView2
    {
        readonly List<Regex> filters = new();
        readonly LinkLabel page = new() { Dock = DockStyle.Fill, ForeColor = Color.Gainsboro, LinkColor = Color.LightSkyBlue };
        int navigation;
        public CoreWebView2Settings Settings { get; } = new();
        public string Source { get; private set; }
        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;

        internal CoreWebView2(Control view)
        {
            view.Controls.Add(page);
            page.LinkClicked += (_, e) =>
            {
                if (e.Link.Name != "_blank") Navigate((string)e.Link.LinkData);
                else NewWindowRequested?.Invoke(this, new() { Uri = (string)e.Link.LinkData, IsUserInitiated = true });
            };
        }

        /// <summary>
        /// The context argument is ignored here, so every matching URI is filtered whatever its
        /// kind, unlike the real filter, which also checks the resource context.
        /// </summary>
        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext context) => filters.Add(new Regex("^" + Regex.Escape(uri).Replace(@"\*", ".*") + "$"));

        public async void Navigate(string uri)
        {
            CoreWebView2NavigationStartingEventArgs starting = new() { Uri = uri };
            NavigationStarting?.Invoke(this, starting);
            CoreWebView2NavigationCompletedEventArgs completed = new() { WebErrorStatus = Error.OperationCanceled };
            if (!starting.Cancel)
            {
                // A newer navigation overtakes this one: it completes as cancelled.
                int id = ++navigation;
                var (status, body, error) = await Fetch(uri);
                if (id == navigation)
                {
                    Source = uri;
                    Show(body);
                    foreach (Match m in Regex.Matches(body, @"src=""([^""]*)""|url\(['""]?([^'"")]*)"))
                        await Fetch(Resolve(m.Groups[1].Value + m.Groups[2].Value));
                }
                if (id == navigation) completed = new() { HttpStatusCode = status, IsSuccess = status > 0 && status < 400, WebErrorStatus = error };
            }
            NavigationCompleted?.Invoke(this, completed);
        }

        async Task<(int, string, Error)> Fetch(string uri)
        {
            CoreWebView2WebResourceRequestedEventArgs requested = new() { Request = new() { Uri = uri, Method = "GET" } };
            if (filters.Exists(f => f.IsMatch(uri)))
                WebResourceRequested?.Invoke(this, requested);
            if (requested.Response != null)
                return (requested.Response.StatusCode, new StreamReader(requested.Response.Content).ReadToEnd(), Error.Unknown);
            try
            {
                string origin = Environment.GetEnvironmentVariable("WEBVIEW2_STANDIN_ORIGIN");
                using var response = await new HttpClient().GetAsync(string.IsNullOrEmpty(origin) ? new Uri(uri) : new Uri(new Uri(origin), new Uri(uri).PathAndQuery));
                return ((int)response.StatusCode, await response.Content.ReadAsStringAsync(), Error.Unknown);
            }
            catch (Exception) { return (0, "", Error.CannotConnect); }
        }

        string Resolve(string href) => Uri.TryCreate(new Uri(Source), href, out var uri) ? uri.AbsoluteUri : href;

        // Tags end lines; an <a href>'s text is a link named by its target.
        void Show(string html)
        {
            string text = "";
            var links = new List<LinkLabel.Link>();
            foreach (Match m in Regex.Matches(Regex.Replace(html, @"<(head|style|script)\b[\s\S]*?</\1>", ""), @"<a\b(?=[^>]*href=""([^""]*)"")(?=[^>]*target=""([^""]*)""|)[^>]*>([^<]*)</a>|<[^>]*>|[^<]+"))
            {
                bool link = m.Groups[3].Success;
                string words = m.Value[0] == '<' && !link ? "\n" : Regex.Replace(link ? m.Groups[3].Value : m.Value, @"\s+", " ");
                if (text == "" || text.EndsWith("\n")) words = words.TrimStart();
                if (link && words != "") links.Add(new LinkLabel.Link(text.Length, words.Length, Resolve(m.Groups[1].Value)) { Name = m.Groups[2].Value });
                text += words;
            }
            if (page.Focused) page.Parent.Focus(); // Mono's LinkLabel fails losing focus after links change.
            page.Text = text;
            page.Links.Clear();
            links.ForEach(l => page.Links.Add(l));
        }
    }
}
