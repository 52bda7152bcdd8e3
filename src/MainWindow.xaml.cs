/*
 * Centers the window on the main display and forwards each lifecycle event to the shared Store
 * before the base handler.
 */
using Microsoft.Maui.Devices;

using XBuilder.BLL;

namespace XBuilder;

public partial class MainWindow : Window
{
	public MainWindow()
	{
		InitializeComponent();
		Page = new MainPage();
		var display = DeviceDisplay.Current.MainDisplayInfo;
		// Pixels divided by Density give device units, so a 1920-pixel display at 1.5 density with
		// an 800-unit-wide window gives (1920/1.5 - 800)/2 = 240.
		X = (display.Width / display.Density - Width) / 2;
		Y = (display.Height / display.Density - Height) / 2;
	}

	protected override void OnCreated()
	{
		Store.Instance.HandleWindowCreated();
		base.OnCreated();
	}

	protected override void OnResumed()
	{
		Store.Instance.HandleWindowResumed();
		base.OnResumed();
	}

	protected override void OnStopped()
	{
		Store.Instance.HandleWindowStopped();
		base.OnStopped();
	}

	protected override void OnDestroying()
	{
		Store.Instance.HandleWindowDestroying();
		base.OnDestroying();
	}
}
