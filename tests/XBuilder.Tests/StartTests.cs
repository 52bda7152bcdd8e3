/*
 * Covers startup and device listing. It checks the app's service registration and Home following
 * device changes as window events start, stop, end and resume refreshing. It also checks that a
 * missing tool gives no devices of its type and that ExecAsync ends a tool past its Timeout. Every
 * test shares Store.Instance and the process PATH, which only works because tests run one at a
 * time.
 */
using System.Text.Json.Nodes;
using Bunit;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;
using XBuilder.BLL;
using XBuilder.Components.Pages;
using Xunit;

namespace XBuilder.Tests;

public class StartTests : BunitContext
{
    [Fact]
    public void CreateMauiAppRegistersAppAndTheBlazorWebView()
    {
        var app = MauiProgram.CreateMauiApp();

        using var scope = app.Services.CreateScope();
        // Resolving IJSRuntime in a scope shows that the Blazor WebView services were registered.
        Assert.NotNull(scope.ServiceProvider.GetService<IJSRuntime>());
        // App's constructor asks MAUI's platform layer, the host, for its data folder.
        var host = Assert.ThrowsAny<Exception>(() => app.Services.GetService<IApplication>());
        Assert.Equal("NotImplementedInReferenceAssemblyException", host.GetType().Name);
    }

    [Fact]
    public async Task HomeListsTheDevicesWhileTheWindowRuns()
    {
        await DeviceStubs.Device(DeviceType.Adnroid);
        // Loose mode answers Home's JS calls with defaults and still records them for the modal
        // check at the end.
        JSInterop.Mode = JSRuntimeMode.Loose;
        var home = Render<Home>();
        Assert.Contains("Pixel 7", home.Markup);
        Assert.Contains("emulator-5554 · Adnroid", home.Markup);
        Assert.Contains("Mate 60", home.Markup);
        Assert.Contains("23E0224B15000001 · HarmonyOS", home.Markup);

        // Refreshing runs on its own from here, so a device added to the state must appear without
        // any manual refresh.
        Store.Instance.HandleWindowCreated();
        try
        {
            DeviceStubs.Edit(DeviceType.HarmonyOS, x => AddDevice(x, "23E0224B15000002", "Pura 70"));
            home.WaitForAssertion(() => Assert.Contains("Pura 70", home.Markup), TimeSpan.FromSeconds(10));

            Store.Instance.HandleWindowStopped();
            // The test waits two seconds, adds a device, then waits four more; the device must not
            // appear while refreshing is stopped.
            await Task.Delay(2000);
            DeviceStubs.Edit(DeviceType.Adnroid, x => AddDevice(x, "emulator-5556", "Pixel 8"));
            await Task.Delay(4000);
            Assert.DoesNotContain("Pixel 8", home.Markup);
        }
        finally
        {
            // Destroying in finally stops refreshing even when an assertion fails.
            Store.Instance.HandleWindowDestroying();
        }
        // With no refreshing left to run, only a resumed window's own refresh brings the device.
        Store.Instance.HandleWindowResumed();
        home.WaitForAssertion(() => Assert.Contains("Pixel 8", home.Markup), TimeSpan.FromSeconds(5));
        // The added devices are removed so that later tests do not see them.
        DeviceStubs.Edit(DeviceType.HarmonyOS, x => x["devices"]!.AsObject().Remove("23E0224B15000002"));
        DeviceStubs.Edit(DeviceType.Adnroid, x => x["devices"]!.AsObject().Remove("emulator-5556"));

        await home.FindAll("button").First(x => x.TextContent.Contains("安装应用")).ClickAsync(new());
        // The install button must open its dialog by passing the dialog's selector to
        // bootstrap.Modal.getOrCreateInstance.
        Assert.Equal("#dialog-install-app", JSInterop.Invocations["bootstrap.Modal.getOrCreateInstance"].Single().Arguments[0]);
        Assert.Contains("选择 Adnroid 安装包文件", home.Find("#dialog-install-app").TextContent);
    }

    static void AddDevice(JsonNode state, string key, string model)
    {
        // The new device copies the first existing device's fields, and only its model is then
        // changed.
        var device = state["devices"]!.AsObject().First().Value!.DeepClone();
        device["model"] = model;
        state["devices"]![key] = device;
    }

    [Fact]
    public async Task AToolThatIsNotInstalledGivesNoDevices()
    {
        await DeviceStubs.Device(DeviceType.Adnroid);
        var onlyAdb = Directory.CreateTempSubdirectory().FullName;
        // A folder with only adb linked in leaves hdc off PATH, so HarmonyOS devices must vanish
        // while Adnroid ones remain.
        File.CreateSymbolicLink(Path.Combine(onlyAdb, "adb"), Path.Combine(DeviceStubs.Folder, "adb"));
        Environment.SetEnvironmentVariable("PATH", onlyAdb + Path.PathSeparator + DeviceStubs.OriginalPath);
        try
        {
            await Store.Instance.RefreshDevices();
            Assert.Contains(Store.Instance.Devices, x => x.Type == DeviceType.Adnroid);
            Assert.DoesNotContain(Store.Instance.Devices, x => x.Type == DeviceType.HarmonyOS);
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", DeviceStubs.Folder + Path.PathSeparator + DeviceStubs.OriginalPath);
        }
    }

    [Fact]
    public async Task ExecKillsAToolPastItsTimeout()
    {
        var device = await DeviceStubs.Device(DeviceType.Adnroid);
        var started = DateTime.Now;

        // A failed result within five seconds is expected only if the tool is ended at its
        // Timeout.
        var result = await new AdbExec().ExecAsync(new ExecBase.ExecRequest { DeviceKey = device.Key, Arguments = ["shell", "logcat"], Timeout = 500 });

        Assert.False(result.IsSuccess);
        Assert.True(DateTime.Now - started < TimeSpan.FromSeconds(5));
    }
}
