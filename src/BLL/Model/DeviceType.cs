namespace XBuilder;

/// <summary>
/// The kind of a device, which decides the tool that talks to it (adb or hdc).
/// </summary>
public enum DeviceType
{
    Adnroid,
    HarmonyOS,
}
