/*
 * Checks that DialogSnapshortActor returns a data URL in each device type's image format. It also
 * checks the fixed error shown when the state blocks screenshots.
 */
using XBuilder.Components.Widget;
using Xunit;

namespace XBuilder.Tests;

public class SnapshortTests
{
    [Theory]
    [InlineData(DeviceType.Adnroid, "data:image/png;base64,iVBORw0KGgo")]
    [InlineData(DeviceType.HarmonyOS, "data:image/jpeg;base64,/9j/")]
    public async Task CapturesTheScreenUnlessTheAppForbidsIt(DeviceType type, string image)
    {
        var device = await DeviceStubs.Device(type);
        var actor = new DialogSnapshortActor { Device = device };

        Assert.True(await actor.Apply());
        Assert.StartsWith(image, actor.ImageUrl);

        DeviceStubs.Edit(device, x => x["screenshot_blocked"] = true);
        try
        {
            Assert.False(await actor.Apply());
            Assert.Equal("截屏失败，可能是应用不允许截屏。", actor.ErrorMessage);
        }
        finally
        {
            // The flag is reset in finally because later tests share this device state.
            DeviceStubs.Edit(device, x => x["screenshot_blocked"] = false);
        }
    }
}
