/*
 * Backs the XAML page; the constructor only loads its markup.
 */
namespace CyteMex.App;

public partial class MainPage : ContentPage
{
    public MainPage()
    {
        InitializeComponent();
    }
}
