/*
 * Starts the app with one window whose root page is MainPage.
 */
namespace CyteMex.App;

public partial class App : Application
{
    public App()
    {
        InitializeComponent();
    }

    protected override Window CreateWindow(IActivationState? activationState)
        => new(new MainPage());
}
