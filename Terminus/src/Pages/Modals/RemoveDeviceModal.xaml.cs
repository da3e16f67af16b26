/*
 * Confirmation page that asks whether to remove the named item and reports the answer through
 * ResultTask: the Remove button resolves it to true, while Cancel or the hardware back button
 * resolves it to false.
 */
using Microsoft.Maui.Controls;
using System;
using System.Threading.Tasks;

namespace Terminus.Pages.Modals
{
    public partial class RemoveDeviceModal : ContentPage
    {
        private readonly string _displayName;
        /// <summary>
        /// Completed with TrySetResult, so only the first answer counts and later taps or back
        /// presses are ignored.
        /// </summary>
        private readonly TaskCompletionSource<bool> _taskCompletionSource = new TaskCompletionSource<bool>();

        public RemoveDeviceModal(string displayName)
        {
            InitializeComponent();
            _displayName = displayName;
            MessageLabel.Text = $"Remove \"{_displayName}\" from your account?";
        }

        /// <summary>
        /// Gets the task that resolves to true when user confirms, false when cancelled.
        /// </summary>
        public Task<bool> ResultTask => _taskCompletionSource.Task;

        protected override bool OnBackButtonPressed()
        {
            _taskCompletionSource.TrySetResult(false);
            return base.OnBackButtonPressed();
        }

        private async void OnCancelButtonClicked(object sender, EventArgs e)
        {
            _taskCompletionSource.TrySetResult(false);
            await Navigation.PopModalAsync();
        }

        private async void OnRemoveButtonClicked(object sender, EventArgs e)
        {
            // The result is set before popping so awaiting code gets the answer without waiting
            // for the close animation.
            _taskCompletionSource.TrySetResult(true);
            await Navigation.PopModalAsync();
        }
    }
}
