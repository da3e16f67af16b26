/*
 * Collects a group chat name in a modal and passes it back through a caller-supplied
 * TaskCompletionSource: Add completes it with the entered text, Cancel with null, then each pops
 * the modal without animation.
 */
using System.Diagnostics.CodeAnalysis;
using Terminus.Helpers;

namespace Terminus.Pages.Modals;

[Modal]
public partial class CreateGroupChatModal : ContentPage
{
    /// <summary>
    /// The caller awaits this source's Task; SetResult can complete it only once.
    /// </summary>
    TaskCompletionSource<string> _taskCompletionSource;

    public CreateGroupChatModal(TaskCompletionSource<string> taskCompletionSource)
    {
        InitializeComponent();
        _taskCompletionSource = taskCompletionSource;
        this.BackgroundBox.Opacity = 0.4;
        this.NameEntry.Focus();
    }

    private void OnTextChanged(object sender, TextChangedEventArgs e)
    {
        ValidateName();
    }

    /// <summary>
    /// Empty or whitespace-only text shows the error label and disables Continue; other text
    /// reverses both.
    /// </summary>
    private void ValidateName()
    {
        if (string.IsNullOrWhiteSpace(NameEntry.Text))
        {
            NameErrorLabel.IsVisible = true;
            ContinueButton.IsEnabled = false;
        }
        else
        {
            NameErrorLabel.IsVisible = false;
            ContinueButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Returning true marks the back press handled, so only this pop runs.
    /// </summary>
    protected override bool OnBackButtonPressed()
    {
        Navigation.PopModalAsync(false);
        return true;
    }

    private async void OnAddButtonClicked(object sender, EventArgs e)
    {
        string name = NameEntry.Text;
        if (name != null && (name != "" || name != " "))
        {
            _taskCompletionSource.SetResult(name);
            await this.Navigation.PopModalAsync(false);
        }
    }

    private async void OnCancelButtonClicked(object sender, EventArgs e)
    {
        // Null tells the awaiting caller that no name was chosen.
        _taskCompletionSource.SetResult(null);
        await this.Navigation.PopModalAsync(false);
    }
}
