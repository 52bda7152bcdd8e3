/*
 * Checks ExecBase.FillDebug against a DevToolsEndpoint. It must fill an InspectModel's browser,
 * protocol version, package and pages from the given address, and throw when nothing listens
 * there.
 */
using XBuilder.BLL;
using Xunit;

namespace XBuilder.Tests;

public class WifiDebugTests
{
    [Fact]
    public async Task FillDebugReadsTheBrowserAndItsPages()
    {
        using var endpoint = new DevToolsEndpoint();
        var model = new InspectModel();

        await ExecBase.FillDebug(model, $"http://127.0.0.1:{endpoint.Port}");

        Assert.Equal("Chrome/120.0.6099.230", model.Browser);
        Assert.Equal("1.3", model.ProtocolVersion);
        Assert.Equal("com.example.demo", model.AndroidPackage);
        var page = Assert.Single(model.Pages);
        Assert.Equal(("Demo", "http://demo.test/", $"ws://127.0.0.1:{endpoint.Port}/devtools/page/1"), (page.title, page.url, page.webSocketDebuggerUrl));
        // Each page links back to the model it was read into.
        Assert.Same(model, page.Inspect);
    }

    [Fact]
    public async Task FillDebugThrowsWhenNothingAnswers()
    {
        // FreePort gives a port with nothing listening, so the request fails.
        await Assert.ThrowsAnyAsync<Exception>(() => ExecBase.FillDebug(new InspectModel(), $"http://127.0.0.1:{ExecBase.FreePort()}"));
    }
}
