/*
 * Tests Store.DebuggableApps and DialogLaunchDebugActor against the tools' JSON state. The cases
 * are: dropping packages not marked debuggable, a launch that stops the app and then passes the
 * entry link as an extra, refusing a link that is not http, and showing a listing that fails. Both
 * device types install the same two package names, which differ only by extension.
 */
using XBuilder.BLL;
using XBuilder.Components.Widget;
using Xunit;

namespace XBuilder.Tests;

public class LaunchDebugTests
{
    [Theory]
    [InlineData(DeviceType.Adnroid, ".apk", "DEBUGGABLE")]
    [InlineData(DeviceType.HarmonyOS, ".hap", "\"debug\": true")]
    public async Task LaunchesADebuggableAppWithItsEntryLink(DeviceType type, string extension, string detail)
    {
        var device = await DeviceStubs.Device(type);
        await Store.Instance.InstallApp(device, DeviceStubs.Package("com.example.debug" + extension));
        await Store.Instance.InstallApp(device, DeviceStubs.Package("com.example.release" + extension));
        // Only the release package is flipped, so it must drop out while the debug package stays
        // listed.
        DeviceStubs.Edit(device, x => x["packages"]!["com.example.release"]!["debuggable"] = false);

        var apps = await Store.Instance.DebuggableApps(device);
        Assert.DoesNotContain(apps, x => x.PackageName == "com.example.release");
        var app = Assert.Single(apps, x => x.PackageName == "com.example.debug");
        Assert.Contains(detail, app.Detail);

        var link = "http://192.168.1.6:8080/?a=1&b='2'";
        var actor = new DialogLaunchDebugActor { Device = device, OnStateChanged = () => { }, Apps = apps, SelectedApp = app, EntryWebLink = link };
        // After the launch the actor keeps the link in MAUI's Preferences, which is the host.
        await actor.Apply();

        var state = DeviceStubs.Read(device);
        // Last() takes the newest entry, because earlier tests may have appended to the same stops
        // and launches arrays.
        Assert.Equal("com.example.debug", state["stops"]!.AsArray().Last()!.ToString());
        // The link, with its query string and quotes, must reach the launch extras unchanged.
        Assert.Equal(link, state["launches"]!.AsArray().Last()!["extras"]!["pritevel-debug-entry-web-link"]!.ToString());
    }

    [Fact]
    public async Task RefusesALinkThatIsNotHttp()
    {
        var device = await DeviceStubs.Device(DeviceType.Adnroid);
        var app = new XBuilder.BLL.Model.DebugableAppModel { PackageName = "com.example.debug" };
        var actor = new DialogLaunchDebugActor { Device = device, OnStateChanged = () => { }, SelectedApp = app, EntryWebLink = "ftp://192.168.1.6" };

        Assert.False(await actor.Apply());
        Assert.Equal("链接地址应以 http:// 或 https:// 开头", actor.ErrorMessage);
    }

    [Fact]
    public async Task ShowsAFailedAppListing()
    {
        var device = await DeviceStubs.Device(DeviceType.HarmonyOS);
        await Store.Instance.InstallApp(device, DeviceStubs.Package("com.example.odd.hap"));
        // A string where a boolean is expected makes the listing fail, and the error is expected
        // to name Boolean.
        DeviceStubs.Edit(device, x => x["packages"]!["com.example.odd"]!["debuggable"] = "yes");
        var actor = new DialogLaunchDebugActor { Device = device, OnStateChanged = () => { } };

        // The re-render goes through MAUI's MainThread, which is the host and throws here; this context takes
        // what the async method throws.
        SynchronizationContext.SetSynchronizationContext(new HostContext());
        // The call is not awaited; the loop below polls IsObtainingDebugableApps for up to ten
        // seconds, 100 × 100 ms.
        actor.ObtainDebugableApps();
        SynchronizationContext.SetSynchronizationContext(null);
        for (var i = 0; i < 100 && actor.IsObtainingDebugableApps; i++) await Task.Delay(100);
        // The odd package is removed before the assertions, so a failed assertion cannot leave it
        // for later tests.
        DeviceStubs.Edit(device, x => x["packages"]!.AsObject().Remove("com.example.odd"));

        Assert.False(actor.IsObtainingDebugableApps);
        Assert.Contains("Boolean", actor.ErrorMessage);
    }

    class HostContext : SynchronizationContext
    {
        /// <summary>
        /// Post runs the callback inline and swallows anything it throws, so a posted continuation
        /// cannot end the test.
        /// </summary>
        public override void Post(SendOrPostCallback d, object? state) => Record.Exception(() => d(state));
    }
}
