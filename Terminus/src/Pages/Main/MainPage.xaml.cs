/*
 * Shows a MAUI page built from its XAML layout that consumes the back button, so users cannot
 * navigate away from it.
 */
using Microsoft.Maui.Controls;

namespace Terminus.Pages.Main;

[Terminus.Helpers.StaticPage]
public partial class MainPage : Microsoft.Maui.Controls.ContentPage
{
    int _dotCount = 0;

    public MainPage()
    {
        // Builds the XAML-declared controls, so it must run before any code touches them.
        InitializeComponent();
        StartLoadingAnimation();
    }

    void StartLoadingAnimation()
    {
    }
    protected override bool OnBackButtonPressed()
    {
        // Disable back navigation from this screen
        return true;
    }
}
