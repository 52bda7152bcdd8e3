using System.Text.Json.Serialization;

namespace XBuilder.BLL.Model.InspectModel;

/// <summary>
/// A debuggable target of /json/list, with the names the DevTools JSON gives.
/// </summary>
public class Page
{
    public string id { get; set; } = "";
    public string title { get; set; } = "";
    public string url { get; set; } = "";
    public string type { get; set; } = "";
    public string webSocketDebuggerUrl { get; set; } = "";

    /// <summary>
    /// The endpoint the page was read from.
    /// </summary>
    [JsonIgnore]
    public XBuilder.BLL.InspectModel? Inspect { get; set; }
}
