using System.IO.Compression;
using System.Text.Json.Nodes;
using XBuilder.BLL;
using XBuilder.BLL.Model;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace XBuilder.Tests;

/// <summary>
/// Puts the device stand-ins stubs/adb and stubs/hdc first on PATH, with a new state folder, and reads and
/// edits their state.
/// </summary>
static class DeviceStubs
{
    public static readonly string OriginalPath = Environment.GetEnvironmentVariable("PATH")!;
    public static readonly string Folder = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs"));
    static readonly string State = Directory.CreateTempSubdirectory("device-stub").FullName;

    static DeviceStubs()
    {
        Environment.SetEnvironmentVariable("DEVICE_STUB_STATE", State);
        Environment.SetEnvironmentVariable("PATH", Folder + Path.PathSeparator + OriginalPath);
    }

    /// <summary>
    /// The USB device of that type, as the store lists it.
    /// </summary>
    public static async Task<DeviceModel> Device(DeviceType type)
    {
        await Store.Instance.RefreshDevices();
        return Store.Instance.Devices.First(x => x.Type == type);
    }

    static string Tool(DeviceType type) => type == DeviceType.Adnroid ? "adb" : "hdc";

    public static JsonNode Read(DeviceModel device) => Read(Tool(device.Type))["devices"]![device.Key]!;

    static JsonNode Read(string tool) => JsonNode.Parse(File.ReadAllText(Path.Combine(State, tool + ".json")))!;

    public static void Edit(DeviceType type, Action<JsonNode> edit)
    {
        var state = Read(Tool(type));
        edit(state);
        File.WriteAllText(Path.Combine(State, Tool(type) + ".json"), state.ToJsonString());
    }

    public static void Edit(DeviceModel device, Action<JsonNode> edit) => Edit(device.Type, x => edit(x["devices"]![device.Key]!));

    /// <summary>
    /// A package file (a zip) of that name.
    /// </summary>
    public static string Package(string fileName)
    {
        var path = Path.Combine(State, fileName);
        using var zip = new ZipArchive(File.Create(path), ZipArchiveMode.Create);
        zip.CreateEntry("module.json");
        return path;
    }
}
