/*
 * Checks that an IP and port are filled in, then asks Store to connect a wireless device that is
 * preset to HarmonyOS.
 */
using XBuilder.BLL;
using XBuilder.BLL.Model;

namespace XBuilder.Components.Widget;

internal class DialogWifiConnectActor : ActorBase
{
    public WifiDeviceModel Wifi { get; } = new() { DeviceType = DeviceType.HarmonyOS };
    protected override Task Process()
    {
        if (string.IsNullOrWhiteSpace(Wifi.Ip) || string.IsNullOrWhiteSpace(Wifi.Port))
        {
            throw new Exception("请填写无线调试设备 IP 和 端口");
        }
        return Store.Instance.ConnectWifiDevice(Wifi);
    }
}
