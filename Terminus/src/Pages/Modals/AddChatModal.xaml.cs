/*
 * Collects a user name in a modal and hands it to the caller through a TaskCompletionSource the
 * caller supplies and awaits. The Continue button completes it with the typed text, while Cancel
 * and the hardware back button complete it with null.
 */
using Terminus.Helpers;

namespace Terminus.Pages.Modals;

[Modal]
public partial class AddChatModal : ContentPage
{
    /// <summary>
    /// The caller owns the paired task; a null result stands for no name.
    /// </summary>
    TaskCompletionSource<string> _taskCompletionSource;

    public AddChatModal(TaskCompletionSource<string> taskCompletionSource)
	{
		InitializeComponent();

		_taskCompletionSource = taskCompletionSource;
		BackgroundBox.Opacity = 0.4;

        UserNameEntry.Focus();
    }

    private void OnUserNameTextChanged(object sender, TextChangedEventArgs e)
    {
        ValidateUserName();
    }

    private void ValidateUserName()
    {
        // Whitespace-only text counts as empty, so Continue stays disabled until a visible
        // character is typed.
        if (string.IsNullOrWhiteSpace(UserNameEntry.Text))
        {
            UserNameErrorLabel.IsVisible = true;
            ContinueButton.IsEnabled = false;
        }
        else
        {
            UserNameErrorLabel.IsVisible = false;
            ContinueButton.IsEnabled = true;
        }
    }


    protected override bool OnBackButtonPressed()
    {
        _taskCompletionSource.TrySetResult(null);
        // Returning true marks the back press as handled, so the default back navigation does not
        // run.
        return true;
    }

    async void OnAddButtonClicked(object sender, EventArgs e)
    {
        string userName = UserNameEntry.Text;
        if (userName != null && (userName != "" || userName != " "))
        {


            _taskCompletionSource.SetResult(userName);
        }
    }

    async void OnCancelButtonClicked(object sender, EventArgs e)
    {
        _taskCompletionSource.SetResult(null);
    }
}
