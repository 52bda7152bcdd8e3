/*
 * Builds a log page for a device, or an inspector page for a web page, and opens it in a new
 * window. Nothing opens while Application.Current is null.
 */
using XBuilder.BLL.Model;
using Page = XBuilder.BLL.Model.InspectModel.Page;

namespace XBuilder;

/// <summary>
/// Opens the app's windows beside the main one.
/// </summary>
public static class UiHelper
{
    public static void OpenLogcat(DeviceModel device)
    {
        Open(new LogcatPage(device), $"{device.Name} ({device.Key}) 日志");
    }

    public static void OpenInspector(Page page)
    {
        Open(new InspectorPage(page), page.title);
    }

    static void Open(ContentPage page, string title)
    {
        Application.Current?.OpenWindow(new Window(page) { Title = title });
    }
}
