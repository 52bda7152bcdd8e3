/*
 * Gets a device's logcat task from the shared Store, passes it to the root component, and stops it
 * when the page disappears.
 */
using XBuilder.BLL;
using XBuilder.BLL.Model;

namespace XBuilder;

public partial class LogcatPage : ContentPage
{
	private readonly ILogcatTask logcatTask;

	public LogcatPage(DeviceModel device)
	{
		InitializeComponent();
		logcatTask = Store.Instance.Logcat(device);
		rootComponent.Parameters = new Dictionary<string, object?>
		{
			{ "LogcatTask", logcatTask }
		};
	}

	protected override void OnDisappearing()
	{
		logcatTask.Stop();
		base.OnDisappearing();
	}
}
