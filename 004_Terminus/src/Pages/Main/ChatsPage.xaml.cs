using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using CommunityToolkit.Maui.Extensions;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;
using Microsoft.Maui.Networking;
using CommunityToolkit.Mvvm.Input;
using Terminus.BLL.Extensions;
using Terminus.BLL.Interfaces;
using Terminus.DAL.Models.DataBaseModels.Chats.PrivateChat;
using Terminus.DAL.Models.DataBaseModels.Files;
using Terminus.DAL.Models.DataBaseModels.User;
using Terminus.Helpers;
using Terminus.Pages.Partials;
using Terminus.Settings;
using Terminus.Settings.Settings;
using Terminus.Value;
using Terminus.Settings.Enums;
using Terminus.DAL.Models.DataBaseModels.Chats.PrivateChat.ChatReaction;
using Terminus.Pages.Modals;
using CommunityToolkit.Maui.Views;
using Terminus.BLL.Services;
using Terminus.Pages.Partials.Settings;
using Terminus.BLL.Tools;
using Terminus.Helpers.ReactionHelpers;
using Terminus.DAL.Models.DataBaseModels.Chats.PrivateChat.PinnedPrivateChatMessage;
using CommunityToolkit.Maui.Alerts;
using Terminus.DAL.Models.TerminusBot;
using Plugin.Maui.Audio;
namespace Terminus.Pages.Main;

public partial class ChatsPage : ContentPage, INotifyPropertyChanged
{
    private async void OnSwipeClearChatMessages(object sender, EventArgs e)
    {
        // Get tapped item
        var swipeItem = sender as SwipeItemView;
        if (swipeItem == null)
            return;
        var chat = swipeItem.CommandParameter as PrivateChat;
        if (chat == null)
            return;
        
        if (!await AlertModal.ShowAsync(this, "Clear chat", "Are you sure you want to delete all messages in this chat?", "Clear", "Cancel"))
            return;

        await _centralHub.Removal.DeletePrivateChatMessages(chat.Id);
    }

    private async void OnChatTapped(object sender, TappedEventArgs e)
    {
        try
        {
            var chat = e.Parameter as PrivateChat;
            if (chat == null)
                return;
            
            string chatId = chat.Id.ToString();
            string chatName = "";
            if (chat.RealInitiatorId == UserSettings.Instance.CURRENT_USER_ID)
            {
                chatName = chat.Recipient.FullName; 
            }
            else
            {
                chatName = chat.Initiator.FullName;
            }
            
            Guid chatGuid = Guid.Parse(chatId);
            
            NavigationSettings.Instance.CURRENT_CHAT_ID = chatGuid;
            _centralHub.PrivateChats.ChangeUpdatedChat(chatId);
            
            await Shell.Current.GoToAsync($"/ChatPage?chatId={chatId}&name={Uri.EscapeDataString(chatName)}", true);
        }
        catch (Exception ex)
        {
            await _slackLogger.LogAsync($"Error while loading chat: {ex.Message}");
        }
    }

    /// <summary>
    /// Efficiently updates the ObservableCollection by syncing differences
    /// instead of clearing and re-adding everything.
    /// </summary>
    private void UpdateFilteredChatsList(List<PrivateChat> newFilteredChats)
    {
        if (newFilteredChats == null) return;
        
        foreach (var oldChat in Chats.Where(x => !newFilteredChats.Any(y => y.Id == x.Id)).ToList())
        {
            Chats.Remove(oldChat);
        }

        foreach (var newChat in newFilteredChats)
        {
            var existingChat = Chats.FirstOrDefault(x => x.Id == newChat.Id);
            
            if (existingChat == null)
            {
                Chats.Add(newChat);
            }
            else
            {
                bool hasChanges = false;
                
                if (!AreChatsEqual(existingChat, newChat))
                    hasChanges = true;
                
                if (newChat.Initiator?.Avatar != null)
                {
                    if (existingChat.Initiator?.Avatar == null || existingChat.Initiator.Avatar.UploadedAt != newChat.Initiator.Avatar.UploadedAt)
                    {
                        existingChat.Initiator.Avatar = newChat.Initiator.Avatar;
                        hasChanges = true;
                    }
                }
                
                if (newChat.Recipient?.Avatar != null)
                {
                    if (existingChat.Recipient?.Avatar == null || existingChat.Recipient.Avatar.UploadedAt != newChat.Recipient.Avatar.UploadedAt)
                    {
                        existingChat.Recipient.Avatar = newChat.Recipient.Avatar;
                        hasChanges = true;
                    }
                }

                if (hasChanges)
                {
                    int index = Chats.IndexOf(existingChat);
                    Chats[index] = newChat;
                }
            }
        }
        
        // --- 3. SORTING ---
        var sortedList = Chats.OrderByDescending(x => x.LastUpdate).ToList();

        for (int i = 0; i < sortedList.Count; i++)
        {
            if (Chats[i] != sortedList[i])
            {
                int currentIndex = Chats.IndexOf(sortedList[i]);
                Chats.Move(currentIndex, i);
            }
        }
    }

    protected override bool OnBackButtonPressed()
    {
        return true;
    }
    
    private void OnRowLoaded(object sender, EventArgs e)
    {
        if (sender is not VisualElement ve) return;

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
    }

    private void AttachContextFlyout(Microsoft.UI.Xaml.FrameworkElement fe, VisualElement ve)
    {
        if (fe.ContextFlyout is not null) return;

        var flyout = new Microsoft.UI.Xaml.Controls.MenuFlyout();

        var clearItem = new Microsoft.UI.Xaml.Controls.MenuFlyoutItem { Text = "Clear chat" };
        clearItem.Click += async (_, __) =>
        {
            if (ve.BindingContext is PrivateChat chat)
            {
                if (!await AlertModal.ShowAsync(this, "Clear chat", "Are you sure you want to delete all messages in this chat?", "Clear", "Cancel"))
                    return;
                await _centralHub.Removal.DeletePrivateChatMessages(chat.Id);
            }
        };

        var deleteItem = new Microsoft.UI.Xaml.Controls.MenuFlyoutItem { Text = "Delete chat" };
        deleteItem.Click += async (_, __) =>
        {
            if (ve.BindingContext is PrivateChat chat)
            {
                if (!await AlertModal.ShowAsync(this, "Delete chat", "Are you sure you want to delete this chat? This cannot be undone.", "Delete", "Cancel"))
                    return;
                await _centralHub.Removal.DeletePrivateChat(chat.Id);
            }
        };

        flyout.Items.Add(clearItem);
        flyout.Items.Add(deleteItem);

        fe.ContextFlyout = flyout;
    }
}
