/*
 * Modal menu: logout clears the auth token via the injected auth manager, then closes the modal
 * without animation; the back button only closes it.
 */
using System;
using Microsoft.Maui.Controls;
using Terminus.BLL.Interfaces;
using Terminus.Helpers;

namespace Terminus.Pages.Modals;

[Modal]
public partial class MenuModal : ContentPage
{
    private readonly IAuthManager _authManager;
    public MenuModal(IAuthManager authManager)
    {
        InitializeComponent();
        BackgroundBox.Opacity = 0.4;

        _authManager = authManager;
    }

    protected override bool OnBackButtonPressed()
    {
        Navigation.PopModalAsync(animated: false);
        // Returning true marks the back press as handled, so the platform doesn't also navigate
        // back.
        return true;
    }

    private async void OnLogoutButtonClicked(object sender, EventArgs e)
    {
        await _authManager.ClearAuthTokenAsync();
        await Navigation.PopModalAsync(animated: false);
    }
}
