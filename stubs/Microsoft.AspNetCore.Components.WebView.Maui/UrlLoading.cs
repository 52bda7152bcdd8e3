// Stand-in (see BlazorWebView.cs): the arguments of BlazorWebView.UrlLoading.
namespace Microsoft.AspNetCore.Components.WebView;

public enum UrlLoadingStrategy
{
    OpenExternally,
    AllowInWebView,
}

public class UrlLoadingEventArgs(Uri url) : EventArgs
{
    public Uri Url { get; } = url;

    public UrlLoadingStrategy UrlLoadingStrategy { get; set; }
}
