/*
 * Builds the main page from its XAML markup with no further logic.
 */
namespace XBuilder;

public partial class MainPage : ContentPage
{
	public MainPage()
	{
		InitializeComponent();
	}
}
