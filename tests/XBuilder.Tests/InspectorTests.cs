/*
 * Checks both ends of the inspector path. WebSocketProxy relays DevTools frames in both directions
 * and drops the Origin header. inspector.js, run under node with a faked location, turns a socket
 * address into the local front-end page.
 */
using System.Diagnostics;
using System.Net.WebSockets;
using System.Text;
using XBuilder.BLL;
using Xunit;

namespace XBuilder.Tests;

public class InspectorTests
{
    [Fact]
    public async Task ProxyRelaysBothWaysWithoutOrigin()
    {
        using var endpoint = new DevToolsEndpoint();
        using var proxy = new WebSocketProxy($"ws://127.0.0.1:{endpoint.Port}/devtools/page/1");
        // Start returns the local port the proxy listens on, and the client reuses the upstream
        // path on that port.
        var port = proxy.Start();

        using var client = new ClientWebSocket();
        // The client sends an Origin header, but the last assertion expects the endpoint to have
        // received none.
        client.Options.SetRequestHeader("Origin", "https://0.0.0.1");
        await client.ConnectAsync(new Uri($"ws://127.0.0.1:{port}/devtools/page/1"), default);
        await client.SendAsync(Encoding.UTF8.GetBytes("""{"id":1,"method":"Runtime.evaluate"}"""), WebSocketMessageType.Text, true, default);
        var buffer = new byte[1024];
        var received = await client.ReceiveAsync(buffer, default);

        Assert.Equal("""echo: {"id":1,"method":"Runtime.evaluate"}""", Encoding.UTF8.GetString(buffer, 0, received.Count));
        Assert.Equal([null], endpoint.Origins);
    }

    [Fact]
    public void InspectorScriptTakesTheViewToTheFrontEnd()
    {
        var script = Path.Combine(AppContext.BaseDirectory, "wwwroot", "inspector.js");
        Assert.True(File.Exists(Path.Combine(AppContext.BaseDirectory, "wwwroot", "inspector", "inspector.html")));
        var node = Process.Start(new ProcessStartInfo("node", ["-e", $$"""
            globalThis.location = { host: '0.0.0.1' };
            eval(require('fs').readFileSync({{System.Text.Json.JsonSerializer.Serialize(script)}}, 'utf8'));
            inspector('ws://127.0.0.1:9222/devtools/page/A1'); console.log(location.href);
            inspector('wss://example.test/devtools/page/B2'); console.log(location.href);
            """]) { RedirectStandardOutput = true })!;
        var output = node.StandardOutput.ReadToEnd().Split('\n');

        // The ws or wss scheme becomes the query key and the rest of the address becomes its
        // value, on the host taken from location.
        Assert.Equal("http://0.0.0.1/inspector.html?ws=127.0.0.1:9222/devtools/page/A1", output[0]);
        Assert.Equal("http://0.0.0.1/inspector.html?wss=example.test/devtools/page/B2", output[1]);
    }
}
