/*
 * A constructor picks a free port, starts the listener and leaves Serve running without awaiting
 * it. Serve handles one request at a time, so a WebSocket connection holds up later requests until
 * its single echo is sent. Dispose closes the listener, after which Serve's loop stops.
 */
using System.Net;
using System.Text;
using XBuilder.BLL;

namespace XBuilder.Tests;

/// <summary>
/// A DevTools endpoint on 127.0.0.1, as a browser's remote debugging port serves it: /json/version,
/// /json/list with one page and one worker, and the page's WebSocket, which answers each message with
/// "echo: " and it. Origins keeps the Origin header of each WebSocket connection.
/// </summary>
sealed class DevToolsEndpoint : IDisposable
{
    readonly HttpListener listener = new();
    public int Port { get; } = ExecBase.FreePort();
    public List<string?> Origins { get; } = [];

    public DevToolsEndpoint()
    {
        // The prefix uses Port, the same port that /json/list writes into each
        // webSocketDebuggerUrl, so those URLs lead back to this listener.
        this.listener.Prefixes.Add($"http://127.0.0.1:{this.Port}/");
        this.listener.Start();
        _ = this.Serve();
    }

    async Task Serve()
    {
        while (this.listener.IsListening)
        {
            var context = await this.listener.GetContextAsync();
            if (context.Request.IsWebSocketRequest)
            {
                this.Origins.Add(context.Request.Headers["Origin"]);
                var socket = (await context.AcceptWebSocketAsync(null)).WebSocket;
                var buffer = new byte[1024];
                // Only one message of at most 1024 bytes is read per connection; the echo goes out
                // whole, and the socket is then left open while the loop returns to accept.
                var received = await socket.ReceiveAsync(buffer, default);
                await socket.SendAsync(Encoding.UTF8.GetBytes("echo: " + Encoding.UTF8.GetString(buffer, 0, received.Count)), received.MessageType, true, default);
                continue;
            }
            var json = context.Request.Url!.AbsolutePath switch
            {
                "/json/version" => """{"Browser": "Chrome/120.0.6099.230", "Protocol-Version": "1.3", "Android-Package": "com.example.demo"}""",
                "/json/list" => $$"""
                    [{"id": "1", "title": "Demo", "type": "page", "url": "http://demo.test/", "webSocketDebuggerUrl": "ws://127.0.0.1:{{this.Port}}/devtools/page/1"},
                     {"id": "2", "title": "Worker", "type": "service_worker", "url": "http://demo.test/sw.js", "webSocketDebuggerUrl": "ws://127.0.0.1:{{this.Port}}/devtools/page/2"}]
                    """,
                _ => "",
            };
            // Any other path, "/json" for example, gets an empty body with 404.
            context.Response.StatusCode = json == "" ? 404 : 200;
            await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(json));
            context.Response.Close();
        }
    }

    public void Dispose()
    {
        this.listener.Close();
    }
}
