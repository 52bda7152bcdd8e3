/*
 * Runs Store.Logcat with each tool's log state behind the Logcat component. The markup must show
 * system_server for pid 1234 and pid-4321 for a pid with no name. The clear button must empty both
 * the device log and the view, and nothing may arrive after Stop. A second test checks that a task
 * whose first Start could not find the tool can be started again.
 */
using System.Text.Json.Nodes;
using Bunit;
using XBuilder.BLL;
using XBuilder.Components;
using Xunit;

namespace XBuilder.Tests;

public class LogcatTests : BunitContext
{
    [Theory]
    [InlineData(DeviceType.Adnroid)]
    [InlineData(DeviceType.HarmonyOS)]
    public async Task ShowsTheLogWithProcessNamesUntilStopped(DeviceType type)
    {
        var device = await DeviceStubs.Device(type);
        DeviceStubs.Edit(device, x => x["log"] = new JsonArray("12-14 02:41:20.123  1234  1250 I Boot: started", "12-14 02:41:21.456  4321  4330 D Demo: hello"));
        var task = Store.Instance.Logcat(device);
        var view = Render<Logcat>(x => x.Add(y => y.LogcatTask, task));

        view.WaitForAssertion(() =>
        {
            Assert.Contains("system_server", view.Markup);
            Assert.Contains("pid-4321", view.Markup);
        }, TimeSpan.FromSeconds(10));
        // The first button clears: the tool's log state must be empty and the shown lines gone.
        await view.Find("button").ClickAsync(new());
        Assert.Empty(DeviceStubs.Read(device)["log"]!.AsArray());
        Assert.DoesNotContain("system_server", view.Markup);

        await task.Stop();
        DeviceStubs.Edit(device, x => x["log"]!.AsArray().Add("12-14 02:41:22.000  1234  1250 I Boot: after stop"));
        // One second gives a reader that is still running time to show the late line, which must
        // not appear.
        await Task.Delay(1000);
        Assert.DoesNotContain("after stop", view.Markup);
    }

    [Fact]
    public async Task StartsAgainAfterTheToolCouldNotBeLaunched()
    {
        var device = await DeviceStubs.Device(DeviceType.Adnroid);
        DeviceStubs.Edit(device, x => x["log"] = new JsonArray("12-14 02:41:20.123  1234  1250 I Boot: started"));
        var task = Store.Instance.Logcat(device);
        var tags = new System.Collections.Concurrent.ConcurrentQueue<string>();
        task.Output += x => tags.Enqueue(x.tag);

        // With the original PATH the tool cannot be found, so this Start fails, and the next Start
        // runs with the tools back on PATH.
        Environment.SetEnvironmentVariable("PATH", DeviceStubs.OriginalPath);
        await task.Start();
        Environment.SetEnvironmentVariable("PATH", DeviceStubs.Folder + Path.PathSeparator + DeviceStubs.OriginalPath);
        await task.Start();

        for (var i = 0; i < 100 && !tags.Contains("Boot"); i++) await Task.Delay(100);
        await task.Stop();
        Assert.Contains("Boot", tags);
    }
}
