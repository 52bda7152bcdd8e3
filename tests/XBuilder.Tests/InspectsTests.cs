/*
 * Renders DialogInspects for each device type, with one DevTools socket written into the tool's
 * state. Checks the listed page, the inspect model and the port forward, which the dialog holds
 * until it is closed.
 */
using System.Text.Json.Nodes;
using Bunit;
using XBuilder.Components.Widget;
using Xunit;

namespace XBuilder.Tests;

public class InspectsTests : BunitContext
{
    [Theory]
    [InlineData(DeviceType.Adnroid)]
    [InlineData(DeviceType.HarmonyOS)]
    public async Task ListsTheDevicesPagesUntilClosed(DeviceType type)
    {
        using var endpoint = new DevToolsEndpoint();
        var device = await DeviceStubs.Device(type);
        // The socket name maps to the local endpoint's address, so the device's page is the
        // endpoint's page.
        DeviceStubs.Edit(device, x => x["sockets"] = new JsonObject { ["webview_devtools_remote_4321"] = $"127.0.0.1:{endpoint.Port}" });

        var view = Render<DialogInspects>(x => x.Add(y => y.ID, "dialog-inspects").Add(y => y.ResetKey, 1).Add(y => y.Device, device));

        view.WaitForAssertion(() => Assert.Contains("http://demo.test/", view.Markup), TimeSpan.FromSeconds(10));
        var model = Assert.Single(device.Inspects);
        Assert.Equal("com.example.demo", model.AndroidPackage);
        Assert.True(model.UseWebSocketProxyCallback!(model));
        Assert.Single(DeviceStubs.Read(device)["forwards"]!.AsObject());

        await view.Find("button.btn-close").ClickAsync(new());
        Assert.Empty(DeviceStubs.Read(device)["forwards"]!.AsObject());
        // The sockets are emptied so that later tests on the shared device state see none.
        DeviceStubs.Edit(device, x => x["sockets"] = new JsonObject());
    }
}
