/*
 * Picks an install package that fits the device type, records its path, name and formatted size,
 * then installs it through Store when Apply runs Process.
 */
using Microsoft.Maui.Devices;
using Microsoft.Maui.Storage;
using XBuilder.BLL;
using XBuilder.BLL.Model;

namespace XBuilder.Components.Widget;

internal class DialogInstallAppActor : ActorBaseWithDevice
{
    public string Path { get; set; } = "";
    public string Name { get; set; } = "";
    public string Size { get; set; } = "";

    public override void Reset()
    {
        base.Reset();
        Name = Size = Path = "";
    }

    protected override Task Process()
    {
        return Store.Instance.InstallApp(Device, Path);
    }

    /// <summary>
    /// async void, so callers cannot await it, and onDone is the only signal that the pick has
    /// finished.
    /// </summary>
    public async void PickFile(Action? onDone = null)
    {
        string[] exts;
        switch (Device.Type)
        {
            case DeviceType.HarmonyOS:
                exts = [".app", ".hap", ".hsp"];
                break;
            default:
                exts = [".apk"];
                break;
        }

        var pickResult = await Microsoft.Maui.Storage.FilePicker.PickAsync(new PickOptions
        {
            FileTypes = new FilePickerFileType(new Dictionary<DevicePlatform, IEnumerable<string>>
            {
                { DevicePlatform.WinUI, exts },
                { DevicePlatform.macOS, exts },
            }),
            PickerTitle = "选择安装包"
        });
        // Runs even when the picker returns null, so cancelling clears the earlier choice.
        Reset();
        if (pickResult != null)
        {
            Path = pickResult.FullPath;
            Name = pickResult.FileName;

            var size = new FileInfo(pickResult.FullPath).Length;
            // Exactly 1048576 bytes is not greater than the limit and shows as 1024.00KB.
            if (size > 1024 * 1024)
            {
                // Whole KB first, then MB: 1572864 bytes gives 1536, then 1.50MB, and bytes below
                // a whole KB are dropped.
                Size = $"{size / 1024 / 1024.0:0.00}MB";
            }
            else
            {
                Size = $"{size / 1024.0:0.00}KB";
            }
        }
        onDone?.Invoke();
    }
}
