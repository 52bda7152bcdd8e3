/*
 * Hosts a browser-based inspector for one debuggable page inside a web view. It answers two kinds
 * of web view requests itself. Plain http requests are served from files packaged under
 * wwwroot/inspector. A request for the root or index.html on any other scheme gets a generated
 * entry page that hands the debugger WebSocket URL to the bundled inspector script. When the
 * page's callback asks for it and the target is on localhost, a local WebSocket proxy is started
 * once and its port is placed into that URL. The proxy is disposed when the page disappears.
 */
using Microsoft.AspNetCore.Components.WebView;
using Microsoft.Maui.Storage;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using XBuilder.BLL;
using XBuilder.BLL.Model.InspectModel;
using Page = XBuilder.BLL.Model.InspectModel.Page;

namespace XBuilder;

public partial class InspectorPage : ContentPage
{
    /// <summary>
    /// Created at most once per page instance, and only when proxying succeeds or is attempted.
    /// </summary>
    WebSocketProxy? proxy;
    string? proxyDebuggerUrl;
    public InspectorPage(Page page)
    {
        InitializeComponent();

        // Keeps http navigations inside the web view so that the request handler below can serve
        // them.
        inspectorWebView.UrlLoading += (s, e) =>
        {
            if (e.Url.Scheme == "http")
                e.UrlLoadingStrategy = UrlLoadingStrategy.AllowInWebView;
        };
        inspectorWebView.WebResourceRequested += (s, e) =>
        {
            if (e.Uri.Scheme == "http")
            {
                string path = e.Uri.AbsolutePath;
                // A trailing slash maps to that folder's index, so "/" becomes "/index.html" and
                // is served as text/html.
                if (path.EndsWith('/')) path += "index.html";
                string ext = Path.GetExtension(path)?.ToLower() ?? "";
                // Extensions missing from MimeMap, such as ".wasm", fall back to
                // application/octet-stream.
                string mimeType = MimeMap.TryGetValue(ext, out string? mapped) ? mapped : "application/octet-stream";

                e.Handled = true;
                e.SetResponse(200, "OK", mimeType, GetLocalStreamAsync($"wwwroot/inspector{path}"));
            }
            else if (e.Uri.AbsolutePath == "/" || e.Uri.AbsolutePath == "/index.html")
            {
                // After a proxy has been set up, its rewritten URL is reused instead of the page's
                // original one.
                string debuggerUrl = proxyDebuggerUrl ?? page.webSocketDebuggerUrl;
                // The proxy is created only on the first load of the entry page; later loads reuse
                // its URL.
                if (proxy == null)
                {
                    var useProxy = page.Inspect?.UseWebSocketProxyCallback?.Invoke(page.Inspect) ?? false;
                    if (useProxy)
                    {
                        var uri = new Uri(debuggerUrl);
                        // Only debugger URLs on the local host are proxied; other hosts are used
                        // directly.
                        if (uri.Host == ExecBase.Localhost)
                        {
                            try
                            {
                                proxy = new WebSocketProxy(debuggerUrl);
                                int port = proxy.Start();
                                Thread.Sleep(30);
                                debuggerUrl = proxyDebuggerUrl = debuggerUrl.Replace($":{uri.Port}/", $":{port}/");
                            }
                            catch
                            {
                                proxy?.Dispose();
                            }
                        }
                    }
                }

                e.Handled = true;
                e.SetResponse(200, "OK", "text/html", GetEntryStreamAsync(debuggerUrl));
            }
        };
    }

    static async Task<Stream> GetEntryStreamAsync(string debuggerUrl)
    {
        using var jsStream = await FileSystem.OpenAppPackageFileAsync("wwwroot/inspector.js");
        using var reader = new StreamReader(jsStream);
        string js = reader.ReadToEnd();
        // The entry page is the bundled script followed by a call passing the debug URL as a
        // JavaScript string, with quotes and '<' escaped.
        js += $"inspector({JsonSerializer.Serialize(debuggerUrl)})";

        // The served document contains only this script element, with no html or body tags.
        string html = "<script>" + js + "</script>";
        return new MemoryStream(Encoding.UTF8.GetBytes(html));
    }

    static async Task<Stream?> GetLocalStreamAsync(string path)
    {
        // Returns null when the packaged file does not exist, rather than throwing.
        if (await FileSystem.AppPackageFileExistsAsync(path))
            return await FileSystem.OpenAppPackageFileAsync(path);
        return null;
    }

    protected override void OnDisappearing()
    {
        // Releases the proxy when the page leaves the screen.
        proxy?.Dispose();
        base.OnDisappearing();
    }

    static readonly Dictionary<string, string> MimeMap = new()
    {
        { ".html", "text/html" }, { ".htm",  "text/html" },
        { ".css",  "text/css" },
        { ".js",   "application/javascript" }, { ".mjs", "application/javascript" },
        { ".json", "application/json" },
        { ".jpg",  "image/jpeg" }, { ".jpeg", "image/jpeg" },
        { ".png",  "image/png" },
        { ".svg",  "image/svg+xml" },
        { ".ico",  "image/x-icon" },
    };
}
