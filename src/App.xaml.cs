/*
 * Points WebView2 at a user-data folder under the app data directory before components load, then
 * opens MainWindow as the app's window.
 */
namespace XBuilder;

public partial class App : Application
{
	public App()
	{
        string userDataFolder = Path.Combine(FileSystem.AppDataDirectory, "WebView2");
        Environment.SetEnvironmentVariable("WEBVIEW2_USER_DATA_FOLDER", userDataFolder);
        InitializeComponent();
	}

	protected override Window CreateWindow(IActivationState? activationState)
	{
		return new MainWindow();
	}
}
