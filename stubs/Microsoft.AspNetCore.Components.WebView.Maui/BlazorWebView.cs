// Stand-in for the Microsoft.AspNetCore.Components.WebView.Maui package, which the registry does not serve.
// BlazorWebView is a plain View that holds its host page, root components and events and renders nothing:
// the platform web view that would show the page is MAUI's host, absent here. It brings the real
// Microsoft.AspNetCore.Components.WebView package, as the real package does.
using System.Collections.ObjectModel;
using Microsoft.Maui.Controls;

[assembly: XmlnsDefinition("http://schemas.microsoft.com/dotnet/2021/maui", "Microsoft.AspNetCore.Components.WebView.Maui")]

namespace Microsoft.AspNetCore.Components.WebView.Maui;

public class BlazorWebView : View
{
    public string? HostPage { get; set; }

    public ObservableCollection<RootComponent> RootComponents { get; } = [];

#pragma warning disable CS0067 // raised by the platform web view, which is the host
    public event EventHandler<UrlLoadingEventArgs>? UrlLoading;

    public event EventHandler<WebViewWebResourceRequestedEventArgs>? WebResourceRequested;
#pragma warning restore CS0067
}

public class RootComponent
{
    public string? Selector { get; set; }

    public Type? ComponentType { get; set; }

    public IDictionary<string, object?>? Parameters { get; set; }
}
