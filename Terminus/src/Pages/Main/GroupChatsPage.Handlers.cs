using System.ComponentModel;
using Plugin.Maui.Audio;
using Terminus.BLL.Interfaces;
using Terminus.BLL.Services;
using Terminus.DAL.Models.DataBaseModels.Chats.GroupChats;
using Terminus.Pages.Modals;
using Terminus.Settings.Settings;
using Terminus.Helpers;
#if WINDOWS
using MenuFlyoutItem = Microsoft.UI.Xaml.Controls.MenuFlyoutItem;
using MenuFlyoutSeparator = Microsoft.UI.Xaml.Controls.MenuFlyoutSeparator;
#endif


namespace Terminus.Pages.Main;
public partial class GroupChatsPage : ContentPage, INotifyPropertyChanged
{
    private Guid GetId<T>(T item)
    {
        return (Guid)(typeof(T).GetProperty("Id")?.GetValue(item) ?? Guid.Empty);
    }
    private async Task SortChatsByDisplayTimestamp()
    {
        try
        {
            if (Chats == null || Chats.Count == 0)
            {
                return;
            }

            var sortedByDisplay = Chats.OrderByDescending(chat => chat.DisplayTimestamp).ToList();

            for (int i = 0; i < sortedByDisplay.Count; i++)
            {
                var currentItem = Chats[i];
                var correctItem = sortedByDisplay[i];

                if (currentItem != correctItem)
                {
                    int oldIndex = Chats.IndexOf(correctItem);
                    Chats.Move(oldIndex, i);
                }
            }
        }
        catch (Exception ex)
        {
            await _slackLogger.LogAsync("Error while sorting chats: " + ex.Message);
        }
    }

    private Task FilterChats()
    {
        ApplySearchFilter();
        return Task.CompletedTask;
    }
    private bool AreItemsEqual<T>(T a, T b)
    {
        if (a == null || b == null) return false;

        if (a is GroupChat chatA && b is GroupChat chatB)
        {
            return chatA.Id == chatB.Id &&
                   chatA.Name == chatB.Name &&
                   chatA.ChatStatus == chatB.ChatStatus &&
                   chatA.UpdatedChat == chatB.UpdatedChat &&
                   chatA.DisplayTimestamp == chatB.DisplayTimestamp &&
                   chatA.LastMessage?.Id == chatB.LastMessage?.Id;
        }

        if (a is GroupChatInvite inviteA && b is GroupChatInvite inviteB)
        {
            return inviteA.Id == inviteB.Id &&
                   inviteA.ChatName == inviteB.ChatName &&
                   inviteA.Status == inviteB.Status;
        }

        return a.Equals(b);
    }
    private async void OnFlashTapped(object sender, EventArgs e)
    {
        await Shell.Current.GoToAsync("//ChatsPage", animate: false);
    }
    private async void OnGFlashTapped(object sender, EventArgs e)
    {
        await Shell.Current.GoToAsync("//GroupChatsPage", animate: false);
    }
    private async void OnMailTapped(object sender, EventArgs e)
    {
        await Shell.Current.GoToAsync("//MailsPage", animate: false);
    }
    private async void OnCallTapped(object sender, EventArgs e)
    {
        await Shell.Current.GoToAsync("//CallsPage", animate: false);
    }
    private async void OnGroupCallTapped(object sender, EventArgs e)
    {
        await Shell.Current.GoToAsync("//GroupCallsPage", animate: false);
    }

    private async void OnAddChatClicked(object sender, EventArgs e)
    {
        // LICENSE CHECK
        if (!UserSettings.Instance.IS_ACTIVE_SUB)
        {
            await ShowSubscriptionModalAsync();
            return;
        }

        if (UserSettings.Instance.SUB_DEVICE_ID != UserSettings.Instance.DEVICE_ID)
        {

            if (UIActions.ShowTransferSubscriptionModalAsync != null)
                await UIActions.ShowTransferSubscriptionModalAsync();

            if (UserSettings.Instance.SUB_DEVICE_ID != UserSettings.Instance.DEVICE_ID)
                return;
        }

        if (_isModalChatOpen) return;
        _isModalChatOpen = true;
        IsLoading = false;

        try
        {
            CreateGroupChatModal modal;

            try
            {
                var tcs = new TaskCompletionSource<string>();

                modal = new CreateGroupChatModal(tcs);
                modal.Disappearing += (s, args) =>
                {
                    if (!tcs.Task.IsCompleted)
                    {
                        tcs.TrySetCanceled();
                    }
                };

                await Navigation.PushModalAsync(modal, false);

                string chatName = await tcs.Task;

                if (!string.IsNullOrWhiteSpace(chatName))
                {
                    await _centralHub.GroupChats.CreateChat(chatName);
                }
            }
            catch (Exception ex)
            {
                await _slackLogger.LogAsync(ex.Message);
            }
        }
        finally
        {
            _isModalChatOpen = false;
            IsLoading = false;

        }
    }
    private async void AcceptChatInvite(object sender, EventArgs e)
    {
        try
        {
            if (sender is Button button && button.CommandParameter is Guid invitId)
            {
                await _centralHub.GroupChats.AcceptChatInvite(invitId);
            }
        }
        catch (Exception ex)
        {
            await _slackLogger.LogAsync("Accept chat Invite: " + ex.Message);
        }
    }
    private async void RejectChatInvite(object sender, EventArgs e)
    {
        try
        {
            if (sender is Button button && button.CommandParameter is Guid invitId)
            {
                await _centralHub.GroupChats.RejectСhatInvite(invitId);
            }
        }
        catch (Exception ex)
        {
            await _slackLogger.LogAsync("Reject chat Invite: " + ex.Message);

        }
    }

    private async void OnOpenMenuClicked(object sender, EventArgs e)
    {
        Shell.Current.FlyoutIsPresented = true;
    }
    private async void OnChatTapped(object sender, TappedEventArgs e)
    {
        try
        {
            if (e.Parameter is GroupChat chat)
            {
                string? chatId = chat.Id.ToString();
                NavigationSettings.Instance.CURRENT_CHAT_ID = Guid.Parse(chatId);
                _centralHub.GroupChats.ChangeUpdatedChat(chatId);
                await Shell.Current.GoToAsync($"/GroupChatPage?chatId={chatId}", true);
            }
        }
        catch (Exception ex)
        {
            await _slackLogger.LogAsync("Error while loading chat: " + ex.Message);
        }
    }

    protected override bool OnBackButtonPressed()
    {
        return true;
    }
    private void OnRowLoaded(object sender, EventArgs e)
    {
        if (sender is not VisualElement ve) return;
#if WINDOWS

        if (ve.Handler?.PlatformView is Microsoft.UI.Xaml.FrameworkElement fe)
        {
            AttachContextFlyout(fe, ve);
            return;
        }

        ve.HandlerChanged += (_, __) =>
        {
            if (ve.Handler?.PlatformView is Microsoft.UI.Xaml.FrameworkElement fe2)
            {
                AttachContextFlyout(fe2, ve);
            }
        };
#endif
    }

#if WINDOWS
    private void AttachContextFlyout(Microsoft.UI.Xaml.FrameworkElement fe, VisualElement ve)
    {
        if (fe.ContextFlyout != null) return;

        var flyout = new Microsoft.UI.Xaml.Controls.MenuFlyout();

        var clearItem = new Microsoft.UI.Xaml.Controls.MenuFlyoutItem { Text = "Clear chat" };
        clearItem.Click += async (_, __) =>
        {
            var model = ve.BindingContext;
            if (model is GroupChat chat) 
            {
                var confirm = await AlertModal.ShowAsync(
                    this, "Clear chat",
                    "Are you sure you want to delete all messages in this chat?",
                    "Clear", "Cancel");

                if (!confirm) return;

                await _centralHub.Removal.DeleteGroupChatMessages(chat.Id);
            };
        };

        var deleteItem = new Microsoft.UI.Xaml.Controls.MenuFlyoutItem { Text = "Delete chat" };
        deleteItem.Click += async (_, __) =>
        {
            var model = ve.BindingContext;
            if (model is GroupChat chat)
            {
                var confirm = await AlertModal.ShowAsync(
                    this, "Delete chat",
                    "Are you sure you want to delete this chat? This cannot be undone.",
                    "Delete", "Cancel");
                if (!confirm) return;

                await _centralHub.Removal.DeleteGroupChat(chat.Id);
            }
            ;
        };

        flyout.Items.Add(clearItem);
        flyout.Items.Add(deleteItem);
        fe.ContextFlyout = flyout;
    }
#endif
}
