/*
 * Holds the device kind and the text IP and port that ConnectWifiDevice joins.
 */
namespace XBuilder.BLL.Model;

public class WifiDeviceModel
{
    public DeviceType DeviceType { get; set; }
    public string Ip { get; set; } = "";
    public string Port { get; set; } = "";
}
