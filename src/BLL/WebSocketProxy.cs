using System.Net;
using System.Net.WebSockets;

namespace XBuilder.BLL;

/// <summary>
/// Relays WebSocket connections from a local port to the same path on a target, message by message.
/// Its own connections to the target carry no Origin header, which DevTools servers refuse from a
/// foreign page.
/// </summary>
public class WebSocketProxy : IDisposable
{
    readonly Uri target;
    readonly HttpListener listener = new();
    readonly CancellationTokenSource closing = new();

    public WebSocketProxy(string url)
    {
        this.target = new Uri(url);
    }

    /// <summary>
    /// Listens on a free local port and returns it.
    /// </summary>
    public int Start()
    {
        var port = ExecBase.FreePort();
        this.listener.Prefixes.Add($"http://{ExecBase.Localhost}:{port}/");
        this.listener.Start();
        _ = this.AcceptLoop();
        return port;
    }

    async Task AcceptLoop()
    {
        while (!this.closing.IsCancellationRequested)
        {
            HttpListenerContext context;
            try
            {
                context = await this.listener.GetContextAsync();
            }
            catch
            {
                return;
            }
            _ = this.Relay(context);
        }
    }

    async Task Relay(HttpListenerContext context)
    {
        if (!context.Request.IsWebSocketRequest)
        {
            context.Response.StatusCode = 400;
            context.Response.Close();
            return;
        }
        using var outgoing = new ClientWebSocket();
        try
        {
            await outgoing.ConnectAsync(new Uri(this.target, context.Request.Url!.PathAndQuery), this.closing.Token);
        }
        catch (Exception ex)
        {
            LogCollection.Write($"WebSocketProxy {this.target}: {ex.Message}");
            context.Response.StatusCode = 502;
            context.Response.Close();
            return;
        }
        using var incoming = (await context.AcceptWebSocketAsync(null)).WebSocket;
        await Task.WhenAny(Pump(incoming, outgoing, this.closing.Token), Pump(outgoing, incoming, this.closing.Token));
        incoming.Abort();
        outgoing.Abort();
    }

    /// <summary>
    /// Sends each message of from on to, until from closes.
    /// </summary>
    static async Task Pump(WebSocket from, WebSocket to, CancellationToken token)
    {
        var buffer = new byte[64 * 1024];
        try
        {
            while (true)
            {
                var received = await from.ReceiveAsync(new ArraySegment<byte>(buffer), token);
                if (received.MessageType == WebSocketMessageType.Close)
                {
                    await to.CloseOutputAsync(received.CloseStatus ?? WebSocketCloseStatus.NormalClosure, received.CloseStatusDescription, token);
                    return;
                }
                await to.SendAsync(new ArraySegment<byte>(buffer, 0, received.Count), received.MessageType, received.EndOfMessage, token);
            }
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException or ObjectDisposedException)
        {
        }
    }

    public void Dispose()
    {
        this.closing.Cancel();
        this.listener.Close();
    }
}
