#if WINDOWS
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
#endif
using System.ComponentModel;
using Terminus.BLL.Interfaces;
using Terminus.DAL.Models.DataBaseModels.Chats.PrivateChat;
using Terminus.DAL.Models.LocalModels.ViewModels.PrivateChat;
using Terminus.Pages.Modals;

namespace Terminus.Pages.Chat;

public partial class ChatPage : IQueryAttributable, INotifyPropertyChanged
{
    private async Task TryUpdateAttachmentLocalPathAsync(PrivateMessageAttachment att)
    {
        try
        {
            await _chatManager.UpdateAttachment(att);
        }
        catch (Exception ex)
        {
            await _slackLogger.LogAsync($"Update attachment local path failed: {ex.Message}");
        }
    }

    static byte[] FromMaybeDataUrlBase64(string value)
    {
        var s = value?.Trim() ?? string.Empty;
        var idx = s.IndexOf(',');
        if (idx >= 0)
        {
            s = s.Substring(idx + 1);
        }

        return Convert.FromBase64String(s);
    }

    static string GuessExtension(string mime) => mime?.ToLowerInvariant() switch
    {
        "image/jpeg" => ".jpg",
        "image/png" => ".png",
        "image/webp" => ".webp",
        "video/mp4" => ".mp4",
        "video/quicktime" => ".mov",
        "application/pdf" => ".pdf",
        _ => ""
    };

    protected override bool OnBackButtonPressed()
    {
        MainThread.BeginInvokeOnMainThread(async () =>
        {
            await Shell.Current.GoToAsync("..", false);
        });
        return true;
    }

    private void OnRowLoaded(object sender, EventArgs e)
    {
        if (sender is not VisualElement ve)
        {
            return;
        }

#if WINDOWS
        // If already attached, hook directly.
        if (ve.Handler?.PlatformView is FrameworkElement fe)
        {
            AttachContextFlyout(fe, ve);
            return;
        }

        // Otherwise wait for handler to be created.
        ve.HandlerChanged += (_, __) =>
        {
            if (ve.Handler?.PlatformView is FrameworkElement fe2)
            {
                AttachContextFlyout(fe2, ve);
            }
        };
#endif
    }

#if WINDOWS
    private void AttachContextFlyout(FrameworkElement fe, VisualElement ve)
    {
        if (fe.ContextFlyout != null)
        {
            return;
        }

        var flyout = new Microsoft.UI.Xaml.Controls.MenuFlyout();

        var deleteItem = new Microsoft.UI.Xaml.Controls.MenuFlyoutItem { Text = "Delete" };
        deleteItem.Click += (_, __) =>
        {
            // Do heavy stuff only when user actually chooses Delete.
            MainThread.BeginInvokeOnMainThread(async () =>
            {
                if (ve.BindingContext is not MessageViewModel m)
                {
                    return;
                }

                var msg = m.Model;

                var page = Shell.Current?.CurrentPage;

                var confirmed = await AlertModal.ShowAsync(this, "Delete message", "Are you sure you want to delete this message?", "Delete", "Cancel");

                if (!confirmed)
                {
                    return;
                }

                await _centralHub.Removal.DeletePrivateChatMessage(msg.ChatId, msg.Id);
            });
        };

        flyout.Items.Add(deleteItem);
        fe.ContextFlyout = flyout;
    }
#endif
}
