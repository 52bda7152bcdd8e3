/*
 * Lists the debuggable apps on a device, picks a default app, and launches it with an optional
 * entry web link. After a successful launch it saves the chosen package per device and the link
 * per device and package, so the next listing restores both. ObtainDebugableApps loads the list,
 * and Apply runs the launch through Process.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.Maui.ApplicationModel;
using XBuilder.BLL;
using XBuilder.BLL.Model;

namespace XBuilder.Components.Widget;

internal class DialogLaunchDebugActor : ActorBaseWithDevice
{
    const string KeyRunApp = "run-app";
    public IEnumerable<DebugableAppModel> Apps { get; set; } = [];
    public DebugableAppModel? SelectedApp { get; set; }
    public string EntryWebLink { get; set; } = "";
    public bool IsObtainingDebugableApps { get; set; }
    public required Action OnStateChanged { get; set; }

    /// <summary>
    /// When the event value matches no app, as with the empty event from ObtainDebugableApps, the
    /// choice falls back to the saved package, then to the first app. With no apps, SelectedApp
    /// stays null and EntryWebLink is left unchanged.
    /// </summary>
    public void PackageNameSelected(ChangeEventArgs e)
    {
        var packageName = e.Value?.ToString();
        SelectedApp = Apps.FirstOrDefault(x => x.PackageName == packageName);

        if (SelectedApp == null && Apps.Any())
        {
            // This key is written after a successful launch.
            packageName = Microsoft.Maui.Storage.Preferences.Get($"{KeyRunApp}-{Device.Key}", null) ?? Apps.First().PackageName;
            SelectedApp = Apps.FirstOrDefault(x => x.PackageName == packageName) ?? Apps.First();
        }

        if (!string.IsNullOrWhiteSpace(SelectedApp?.PackageName))
        {
            EntryWebLink = Microsoft.Maui.Storage.Preferences.Get($"{KeyRunApp}-{Device.Key}-{SelectedApp.PackageName}", "");
        }
    }

    /// <summary>
    /// async void, so completion is signalled only through OnStateChanged. This is posted to the
    /// main thread because the await may resume elsewhere.
    /// </summary>
    public async void ObtainDebugableApps()
    {
        // State is cleared first so a failed fetch leaves an empty list and no stale selection.
        Reset();
        Apps = [];
        EntryWebLink = "";
        SelectedApp = null;

        IsObtainingDebugableApps = true;
        try
        {
            Apps = await Store.Instance.DebuggableApps(Device);
            PackageNameSelected(new ChangeEventArgs());
        }
        catch (Exception ex)
        {
            LogCollection.Write(ex.Message);
            ErrorMessage = ex.Message;
        }
        IsObtainingDebugableApps = false;
        MainThread.BeginInvokeOnMainThread(OnStateChanged);
    }

    protected override async Task Process()
    {
        // Both checks throw, so Apply records the message as ErrorMessage and the launch is
        // skipped.
        if (string.IsNullOrWhiteSpace(SelectedApp?.PackageName))
        {
            throw new Exception("请选择已安装的测试版应用，如果没有，请安装后再次进入。");
        }
        IDictionary<string, string>? entryWebParameter = null;
        if (!string.IsNullOrWhiteSpace(EntryWebLink))
        {
            if (!EntryWebLink.StartsWith("http://") && !EntryWebLink.StartsWith("https://"))
            {
                throw new Exception("链接地址应以 http:// 或 https:// 开头");

            }
            entryWebParameter = new Dictionary<string, string>()
            {
                { "pritevel-debug-entry-web-link",EntryWebLink }
            };
        }
        await Store.Instance.LaunchDebug(Device, SelectedApp, entryWebParameter);

        // These preferences are written only after LaunchDebug returns, so a failed launch leaves
        // the saved choice as it was.
        Microsoft.Maui.Storage.Preferences.Set($"{KeyRunApp}-{Device.Key}", SelectedApp.PackageName);
        Microsoft.Maui.Storage.Preferences.Set($"{KeyRunApp}-{Device.Key}-{SelectedApp.PackageName}", EntryWebLink);
    }
}
