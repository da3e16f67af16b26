/*
 * Shows a modal confirmation page and returns the user's choice as an awaitable bool. ShowAsync
 * pushes the page without animation, then awaits a completion source that confirm sets to true and
 * cancel or a background tap sets to false, with each handler closing the modal afterwards.
 */
using System;
using Microsoft.Maui.Graphics;
using System.Threading.Tasks;

namespace Terminus.Pages.Modals;

public partial class AlertModal : ContentPage
{
    private readonly TaskCompletionSource<bool> _tcs = new();

    public AlertModal(string title, string message, string confirmText = "OK", string cancelText = "Cancel")
    {
        InitializeComponent();
        TitleLabel.Text = title;
        MessageLabel.Text = message;
        ConfirmButton.Text = confirmText;
        CancelButton.Text = cancelText;
    }

    public Task<bool> ResultTask => _tcs.Task;

    private async void OnConfirmClicked(object sender, EventArgs e)
    {
        // TrySetResult means only the first choice counts, so a second tap cannot throw.
        _tcs.TrySetResult(true);
        await Navigation.PopModalAsync(false);
    }

    private async void OnCancelClicked(object sender, EventArgs e)
    {
        _tcs.TrySetResult(false);
        await Navigation.PopModalAsync(false);
    }

    private async void OnBackgroundTapped(object sender, TappedEventArgs e)
    {
        _tcs.TrySetResult(false);
        await Navigation.PopModalAsync(false);
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        // Completes with false when the page is closed some other way, so ShowAsync never waits
        // forever.
        if (!_tcs.Task.IsCompleted)
            _tcs.TrySetResult(false);
    }

    public static async Task<bool> ShowAsync(Page page, string title, string message, string confirmText = "OK", string cancelText = "Cancel")
    {
        var modal = new AlertModal(title, message, confirmText, cancelText);
        await page.Navigation.PushModalAsync(modal, false);
        return await modal.ResultTask;
    }
}
