using XBuilder.BLL.Model;

namespace XBuilder.BLL.Events;

/// <summary>
/// Store.DevicesChanged: the connected devices after a refresh that changed them.
/// </summary>
public class DevicesChangedEventArgs(IReadOnlyList<DeviceModel> devices) : EventArgs
{
    public IReadOnlyList<DeviceModel> Devices { get; } = devices;
}
