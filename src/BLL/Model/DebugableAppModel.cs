namespace XBuilder.BLL.Model;

/// <summary>
/// An installed app that is debuggable; Detail is the device's own description of it.
/// </summary>
public class DebugableAppModel
{
    public required string PackageName { get; init; }
    public string Label { get; set; } = "";
    public string Detail { get; set; } = "";
    /// <summary>
    /// The launcher activity (Android) or main ability (HarmonyOS) that LaunchDebug starts.
    /// </summary>
    public string EntryName { get; set; } = "";
}
