/*
 * Shows a modal alert and lets callers await its dismissal: ShowAsync pushes the page without
 * animation, then awaits a task that completes when OK is clicked, the background is tapped, or
 * the page disappears some other way.
 */
using Microsoft.Maui.Controls;
using System;
using System.Threading.Tasks;

namespace Terminus.Pages.Modals
{
    public partial class AlertModalV2 : ContentPage
    {
        /// <summary>
        /// TrySetResult makes repeated completion by the handlers and OnDisappearing harmless.
        /// </summary>
        private readonly TaskCompletionSource _tcs = new();

        public AlertModalV2(string title, string message)
        {
            InitializeComponent();
            TitleLabel.Text = title;
            MessageLabel.Text = message;
        }

        public Task ResultTask => _tcs.Task;

        private async void OnOkClicked(object sender, EventArgs e)
        {
            _tcs.TrySetResult();
            await Navigation.PopModalAsync(animated: false);
        }

        private async void OnBackgroundTapped(object? sender, TappedEventArgs e)
        {
            _tcs.TrySetResult();
            await Navigation.PopModalAsync(animated: false);
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            // Catches dismissals that bypass both handlers, so the await in ShowAsync still
            // returns.
            if (!_tcs.Task.IsCompleted)
                _tcs.TrySetResult();
        }

        public static async Task ShowAsync(Page page, string title, string message)
        {
            var modal = new AlertModalV2(title, message);
            await page.Navigation.PushModalAsync(modal, false);
            // Returns when the modal is dismissed, not when the push finishes.
            await modal.ResultTask;
        }
    }
}
