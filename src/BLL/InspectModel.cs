namespace XBuilder.BLL;

/// <summary>
/// A DevTools endpoint: its /json/version and its pages.
/// </summary>
public class InspectModel
{
    /// <summary>
    /// Tells the inspector window whether the page's WebSocket goes through a WebSocketProxy.
    /// </summary>
    public Func<InspectModel, bool>? UseWebSocketProxyCallback { get; set; }
    public string ProtocolVersion { get; set; } = "";
    public string Browser { get; set; } = "";
    public string AndroidPackage { get; set; } = "";
    public List<Model.InspectModel.Page> Pages { get; } = [];
}
