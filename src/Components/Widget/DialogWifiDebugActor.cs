/*
 * Fills an inspect model from a debug endpoint at a user-given IP and port. The last values that
 * succeeded are loaded at construction and saved only after a successful fetch.
 */
using XBuilder.BLL;
using XBuilder.BLL.Model;

namespace XBuilder.Components.Widget;

internal class DialogWifiDebugActor : ActorBase
{
    const string KeyWifiDebugIp = "wifi-debug-ip";
    const string KeyWifiDebugPort = "wifi-debug-port";
    public string Ip { get; set; }
    public string Port { get; set; }
    public InspectModel Debug { get; } = new ()
    {
        UseWebSocketProxyCallback = _ => false // 不使用 WebSocketProxy  
    };
    public DialogWifiDebugActor()
    {
        Ip = Microsoft.Maui.Storage.Preferences.Get(KeyWifiDebugIp,"");
        // The port falls back to 9226 when nothing has been saved yet.
        Port = Microsoft.Maui.Storage.Preferences.Get(KeyWifiDebugPort, "9226");
    }

    protected override async Task Process()
    {
        if (string.IsNullOrWhiteSpace(Ip) || string.IsNullOrWhiteSpace(Port))
        {
            throw new Exception("请填写无线调试设备 IP 和 端口");
        }
        // Earlier results are cleared before the fetch so a failed attempt does not leave old
        // pages in Debug.
        Debug.ProtocolVersion = "";
        Debug.Pages.Clear();
        await ExecBase.FillDebug(Debug, "http://" + Ip + ":" + Port);
        Microsoft.Maui.Storage.Preferences.Set(KeyWifiDebugIp, Ip);
        Microsoft.Maui.Storage.Preferences.Set(KeyWifiDebugPort, Port);
    }
}
