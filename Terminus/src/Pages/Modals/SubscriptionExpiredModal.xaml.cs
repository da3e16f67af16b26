/*
 * Shows a modal page that, when closed, completes the caller's TaskCompletionSource with true and
 * then pops itself from the modal stack.
 */
using System;
using System.Threading.Tasks;

namespace Terminus.Pages.Modals;

public partial class SubscriptionExpiredModal : ContentPage
{
    private TaskCompletionSource<bool> _completionSource;

    public SubscriptionExpiredModal()
    {
        InitializeComponent();
    }

    public void SetCompletionSource(TaskCompletionSource<bool> tcs)
    {
        _completionSource = tcs;
    }

    private async void CloseModal(object sender, EventArgs e)
    {
        // TrySetResult does not throw if the task was already completed, and without a source the
        // page still pops.
        _completionSource?.TrySetResult(true);
        await Navigation.PopModalAsync();
    }
}
