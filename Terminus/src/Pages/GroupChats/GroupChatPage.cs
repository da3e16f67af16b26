/*
 * Updates a group chat page's message collection from loosely typed objects and opens message
 * attachments on tap. Incoming messages are wrapped in GroupMessageViewModel before being added to
 * Messages, and removals match on chat and message ids. Each handler logs exceptions instead of
 * rethrowing them. Attachment opening keeps a busy flag and a cancellation source in shared fields
 * for the duration of one open.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Timers;
using Terminus.Settings;
using Terminus.DAL.Models.DataBaseModels.Chats.GroupChats;
using Terminus.DAL.Models.DataBaseModels.RemovalEvent;
using Terminus.DAL.Models.LocalModels.ViewModels.GroupChat;
using Microsoft.Maui.Platform;
using Timer = System.Timers.Timer;

namespace Terminus.Pages.GroupChats;

public partial class GroupChatPage : ContentPage, IQueryAttributable, INotifyPropertyChanged
{
    /// <summary>
    /// Objects that are not a List&lt;GroupChatMessage&gt; are ignored, and unlike AddMessageToList
    /// this never scrolls; a failure partway keeps the messages already added.
    /// </summary>
    public async Task AddListMessagesToList(object obj)
    {
        try
        {
            if (obj is List<GroupChatMessage> chatMessages)
            {
                foreach (var chatMessage in chatMessages)
                    Messages.Add(new GroupMessageViewModel(chatMessage));
            }
        }
        catch (Exception ex)
        {
            _ = _slackLogger.LogAsync($"Error AddListMessagesToListt: {ex.Message}");
        }
    }

    public async Task AddMessageToList(object obj)
    {
        try
        {
            if (obj is GroupChatMessage chatMessage)
            {
                var viewModelMessage = new GroupMessageViewModel(chatMessage);
                Messages.Add(viewModelMessage);

                // The view follows new messages only while _autoStickToBottom is set.
                if (_autoStickToBottom)
                {
                    ScrollToLastMessage();
                }
            }
        }
        catch (Exception ex)
        {
            _ = _slackLogger.LogAsync($"Error AddMessageToList: {ex.Message}");
        }
    }

    public async Task RemoveMessage(object obj)
    {
        try
        {
            if (obj is RemovalEvent message)
            {
                // Events for other chats are ignored, so one event source can serve several pages.
                if (ChatId == message.ChatId)
                {
                    // Only the first view model whose model Id equals the event's MessageId is
                    // removed.
                    var messageToRemove = Messages.FirstOrDefault(m => m.Model.Id == message.MessageId.Value);

                    if (messageToRemove is not null) // Ensure the message is found
                        Messages.Remove(messageToRemove);
                }
            }
        }
        catch (Exception ex)
        {
            _ = _slackLogger.LogAsync($"Error RemoveMessage: {ex.Message}");
        }
    }

    /// <summary>
    /// 1) Downloads (if needed) 
    /// 2) Launches OS default viewer for the chosen file
    /// </summary>
    private async void OnAttachmentTapped(object sender, EventArgs e)
    {
        // Taps are ignored while an open is in progress; the finally block clears this flag.
        if (_openingAttachment) return;

        try
        {
            _openingAttachment = true;
            // Each open gets a fresh token source, which the finally block disposes and nulls.
            _openAttachmentCts = new CancellationTokenSource();
            var token = _openAttachmentCts.Token;

            ShowBusy("Opening attachment…");

            // The tapped element's BindingContext supplies the message; anything else just hides
            // the busy indicator.
            var model = (sender as Element)?.BindingContext as GroupMessageViewModel;
            if (model == null) { HideBusy(); return; }

            var local = await EnsureAttachmentLocalAsync(model, token).ConfigureAwait(false);

            HideBusy();

            await OpenIfExistsAsync(local).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            HideBusy();
        }
        catch (Exception ex)
        {
            HideBusy();
            await ShowPopupOnUIAsync("Error", $"Failed to open: {ex.Message}");
        }
        finally
        {
            _openAttachmentCts?.Dispose();
            _openAttachmentCts = null;
            _openingAttachment = false;
        }
    }
}
