/*
 * Runs DialogInstallAppActor against both tools. It covers an Adnroid package that installs, a
 * file that the tool rejects, and a HarmonyOS rejection that the tool ends with exit code zero.
 * Each case is judged by Apply's result and ErrorMessage.
 */
using XBuilder.Components.Widget;
using Xunit;

namespace XBuilder.Tests;

public class InstallTests
{
    [Fact]
    public async Task InstallsAPackageAndShowsTheToolsFailure()
    {
        var device = await DeviceStubs.Device(DeviceType.Adnroid);
        var actor = new DialogInstallAppActor { Device = device, Path = DeviceStubs.Package("com.example.install.apk") };

        Assert.True(await actor.Apply());
        Assert.NotNull(DeviceStubs.Read(device)["packages"]!["com.example.install"]);

        actor.Path = DeviceStubs.Package("com.example.install.txt");
        Assert.False(await actor.Apply());
        Assert.StartsWith("adb: failed to install", actor.ErrorMessage);
    }

    [Fact]
    public async Task AFailureThatTheToolEndsWithExitCodeZeroIsAFailure()
    {
        var device = await DeviceStubs.Device(DeviceType.HarmonyOS);
        var actor = new DialogInstallAppActor { Device = device, Path = DeviceStubs.Package("com.example.install.txt") };

        Assert.False(await actor.Apply());
        // Apply must detect this failure from the tool's output text, because the exit code does
        // not show it.
        Assert.Contains("msg:error: failed to install bundle.", actor.ErrorMessage);
    }
}
