namespace XBuilder.BLL.Model;

/// <summary>
/// A connected device as its tool lists it.
/// </summary>
public class DeviceModel
{
    public required string Key { get; init; }
    public required DeviceType Type { get; init; }
    public string Name { get; set; } = "";

    /// <summary>
    /// The debuggable web pages found by the last round of Store.StartFetchInspects.
    /// </summary>
    public List<XBuilder.BLL.InspectModel> Inspects { get; set; } = [];
}
