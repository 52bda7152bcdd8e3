namespace XBuilder;

public static class MauiProgram
{
    /// <summary>
    /// The start of the app, which the platform's head calls.
    /// </summary>
    public static MauiApp CreateMauiApp()
    {
        var builder = MauiApp.CreateBuilder();
        builder.UseMauiApp<App>();
        builder.Services.AddMauiBlazorWebView();
        return builder.Build();
    }
}
