/*
 * Drives the Wi-Fi connect dialog and its actor. A filled form must connect and add the device to
 * Store.Instance.Devices. An empty form and an address that the HarmonyOS state lists as
 * unreachable must each fail with its own message.
 */
using Bunit;
using XBuilder.BLL;
using XBuilder.Components.Widget;
using Xunit;

namespace XBuilder.Tests;

public class WifiConnectTests : BunitContext
{
    [Fact]
    public async Task ConnectsADeviceThatJoinsTheList()
    {
        await DeviceStubs.Device(DeviceType.Adnroid);
        var view = Render<DialogWifiConnect>(x => x.Add(y => y.ID, "dialog-wifi-connect").Add(y => y.ResetKey, 1));

        view.Find("select").Change(DeviceType.Adnroid.ToString());
        view.Find("input[type=text]").Change("10.0.0.5");
        view.Find("input[type=number]").Change("5555");
        view.Find("button.btn-primary").Click();

        view.WaitForAssertion(() => Assert.Contains("连接成功", view.Markup), TimeSpan.FromSeconds(10));
        // The new device's key is the IP and port as typed, joined by a colon.
        Assert.Contains(Store.Instance.Devices, x => x.Key == "10.0.0.5:5555" && x.Type == DeviceType.Adnroid);
    }

    [Fact]
    public async Task ShowsWhyItDidNotConnect()
    {
        await DeviceStubs.Device(DeviceType.HarmonyOS);
        DeviceStubs.Edit(DeviceType.HarmonyOS, x => x["unreachable"]!.AsArray().Add("10.0.0.9:5555"));
        var actor = new DialogWifiConnectActor();

        Assert.False(await actor.Apply());
        // The empty form fails before any address is tried, with a different message from the
        // unreachable case below.
        Assert.Equal("请填写无线调试设备 IP 和 端口", actor.ErrorMessage);

        actor.Wifi.Ip = "10.0.0.9";
        actor.Wifi.Port = "5555";
        Assert.False(await actor.Apply());
        Assert.Equal("[Fail]Connect failed", actor.ErrorMessage);
    }
}
