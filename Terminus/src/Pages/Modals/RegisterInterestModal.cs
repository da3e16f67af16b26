/*
 * Modal page with its background box at 40% opacity; the close button and the hardware back button
 * both dismiss it without animation.
 */
using System;
using Microsoft.Maui.Controls;
using Terminus.Helpers;

namespace  Terminus.Pages.Modals;

[Modal]
public partial class RegisterInterestModal : ContentPage
{
    public RegisterInterestModal()
    {
        InitializeComponent();
        BackgroundBox.Opacity = 0.4;
    }

    protected override bool OnBackButtonPressed()
    {
        Navigation.PopModalAsync(animated: false);
        // True marks the back press as handled.
        return true;
    }

    private async void OnCloseButtonClicked(object sender, EventArgs e)
    {
        await Navigation.PopModalAsync(animated: false);
    }
}
