/*
 * Takes a device screenshot through Store and keeps the file path, extension and pixel size, plus
 * a base64 data URL for display. SaveImage later hands the same file to the system save dialog.
 */
using Microsoft.Maui.Graphics.Platform;
using XBuilder.BLL;
using XBuilder.BLL.Model;

namespace XBuilder.Components.Widget;

internal class DialogSnapshortActor : ActorBaseWithDevice
{
    public string ImagePath { get; set; } = "";
    public string ImageUrl { get; set; } = "";
    public string Ext { get; set; } = "";
    public int Width { get; set; }
    public int Height { get; set; }
    public bool IsLandscape => Width > Height;

    protected override async Task Process()
    {
        ImagePath = await Store.Instance.Snapshort(Device);
        // A missing, empty or zero-length file throws, so Apply reports failure instead of leaving
        // an unusable image.
        if (!string.IsNullOrWhiteSpace(ImagePath)
            && File.Exists(ImagePath)
            && new FileInfo(ImagePath).Length > 0)
        {
            // For example, a path ending in .PNG gives png, which is used in the data URL and in
            // the save file name.
            Ext = (Path.GetExtension(ImagePath) ?? "").Trim('.').ToLower();
            using var stream = new FileStream(ImagePath, FileMode.Open);
            using var image = PlatformImage.FromStream(stream);
            // Sizes are truncated to int, and IsLandscape compares these values.
            Width = (int)image.Width;
            Height = (int)image.Height;
            ImageUrl = "data:image/" + Ext + ";base64," + image.AsBase64();
        }
        else
        {
            throw new Exception("截屏失败，可能是应用不允许截屏。");
        }
    }

    public async Task SaveImage()
    {
        // Returns without action before any successful capture, since ImagePath is then empty.
        if (string.IsNullOrWhiteSpace(ImagePath))
        {
            return;
        }
        using var fs = new FileStream(ImagePath, FileMode.Open);
        await CommunityToolkit.Maui.Storage.FileSaver.SaveAsync("snapshort." + Ext, fs);
    }
}
