/*
 * Lets the user pick or type a username and hands it back to the caller through the
 * TaskCompletionSource passed into the constructor. On construction it starts loading all users
 * into an in-memory list. Each text change validates the entry and filters that list by full name
 * or username into the bound FilteredUsers collection. Tapping a suggestion, pressing add or
 * pressing cancel completes the task with a username or null, then closes the modal without
 * animation.
 */
using System.Collections.ObjectModel;
using Terminus.BLL.Interfaces;
using Terminus.DAL.Models.DataBaseModels;
using Terminus.Helpers;

namespace Terminus.Pages.Modals;

[Modal]
public partial class AddUserToGroupChatModal : ContentPage
{
    /// <summary>
    /// Completed with the chosen username, or null on cancel; the caller awaits its Task to get the
    /// result.
    /// </summary>
    private TaskCompletionSource<string?>? _taskCompletionSource;
    private readonly IUserManager UserManager;

    /// <summary>
    /// Filled once by LoadUsernames, so filtering runs against this copy instead of querying the
    /// manager on every keystroke.
    /// </summary>
    private List<UserModel> AllUsers = new();
    public ObservableCollection<UserModel> FilteredUsers { get; set; } = new();

    public Command<UserModel> SuggestionTappedCommand { get; }

    public AddUserToGroupChatModal(TaskCompletionSource<string?> taskCompletionSource, IUserManager _userManager)
    {
        InitializeComponent();

        UserManager = _userManager;

        // TrySetResult is used so that a second completion attempt is ignored instead of throwing.
        SuggestionTappedCommand = new Command<UserModel>(async user =>
        {
            if (user == null) return;
            UserNameEntry.Text = user.UserName;
            UserSuggestionsView.IsVisible = false;
            FilteredUsers.Clear();

            _taskCompletionSource.TrySetResult(user.UserName);
            await Navigation.PopModalAsync(false);
        });

        // The page is its own binding context, so bindings resolve against its public properties.
        BindingContext = this;
        _taskCompletionSource = taskCompletionSource;

        BackgroundBox.Opacity = 0.4;
        UserNameEntry.Focus();

        // Not awaited: the constructor returns while users load, so suggestions stay empty until
        // the fetch finishes.
        LoadUsernames();
    }

    private async void LoadUsernames()
    {
        var users = await UserManager.GetAllUsersAsync();
        AllUsers.Clear();
        AllUsers.AddRange(users);
    }

    private void OnUserNameTextChanged(object sender, TextChangedEventArgs e)
    {
        ValidateUserName();
        UpdateAutocompleteSuggestions(e.NewTextValue);
    }

    /// <summary>
    /// Example: input "an" matches a user whose FullName or UserName contains "an" in any case;
    /// users with null or empty names are skipped. Whitespace-only input hides the suggestions.
    /// </summary>
    private void UpdateAutocompleteSuggestions(string input)
    {
        try
        {
            FilteredUsers.Clear();

            if (!string.IsNullOrWhiteSpace(input))
            {
                var matches = AllUsers
                    .Where(u =>
                        (!string.IsNullOrEmpty(u.FullName) && u.FullName.Contains(input, StringComparison.OrdinalIgnoreCase)) ||
                        (!string.IsNullOrEmpty(u.UserName) && u.UserName.Contains(input, StringComparison.OrdinalIgnoreCase)))
                    .ToList();

                // Results are applied through the dispatcher, and the collection is cleared again
                // there before matches are added.
                Dispatcher.Dispatch(() =>
                {
                    FilteredUsers.Clear();
                    foreach (var match in matches)
                        FilteredUsers.Add(match);

                    // Suggestions are visible only when at least one user matched.
                    UserSuggestionsView.IsVisible = FilteredUsers.Any();
                });
            }
            else
            {
                Dispatcher.Dispatch(() =>
                {
                    UserSuggestionsView.IsVisible = false;
                });
            }
        }
        catch (Exception)
        {
        }
    }


    private async void OnSuggestionTapped(object sender, EventArgs e)
    {
        try
        {
            if (sender is TapGestureRecognizer tap && tap.BindingContext is UserModel user)
            {
                UserNameEntry.Text = user.UserName;
                UserSuggestionsView.IsVisible = false;
                FilteredUsers.Clear();

                _taskCompletionSource.SetResult(user.UserName);
                await Navigation.PopModalAsync(false);
            }
        }
        catch (Exception)
        {
        }
    }


    /// <summary>
    /// The Continue button is enabled only while the entry holds non-whitespace text, and the error
    /// label shows in the opposite state.
    /// </summary>
    private void ValidateUserName()
    {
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
        Navigation.PopModalAsync(false);
        return true;
    }

    private async void OnAddButtonClicked(object sender, EventArgs e)
    {
        // Typed text is accepted even if it matches no loaded user.
        string username = UserNameEntry.Text;
        if (!string.IsNullOrWhiteSpace(username))
        {
            _taskCompletionSource.TrySetResult(username);
            await Navigation.PopModalAsync(false);
        }
    }
    private async void OnCancelButtonClicked(object sender, EventArgs e)
    {
        // Null tells the caller that no user was chosen.
        _taskCompletionSource.TrySetResult(null);
        await Navigation.PopModalAsync(false);
    }
}
