/*
 * Opens a tapped message's attachment: the message comes from the tapped element's binding
 * context, is made available locally, then opened, with a busy overlay shown meanwhile. The
 * cancellation source is a field so OnDisappearing can cancel a running download, and finally
 * clears it along with the in-progress flag.
 */
using System;
using System.IO.Compression;
using System.Threading;
using System.Threading.Tasks;
using Terminus.BLL.Interfaces;
using Terminus.DAL.Models.DataBaseModels;
using Terminus.DAL.Models.DataBaseModels.Chats.PrivateChat;
using Terminus.DAL.Models.LocalModels.ViewModels;
using Terminus.DAL.Models.LocalModels.ViewModels.PrivateChat;
using Terminus.Settings;
using Microsoft.EntityFrameworkCore;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;
namespace Terminus.Pages.Chat;

public partial class ChatPage
{
    private async void OnOpenAttachmentClicked(object? sender, EventArgs e)
    {
        // A second tap while an open is running returns at once instead of starting another
        // download.
        if (_openingAttachment) return;
        _openingAttachment = true;

        _openAttachmentCts = new CancellationTokenSource();
        var ct = _openAttachmentCts.Token;

        ShowBusy("Downloading attachment…");

        try
        {
            // Get message model from BindingContext of the clicked view
            var bound = (sender as Element)?.BindingContext;

            // Accepts a view model, using its Model, or a bare PrivateMessage; any other context
            // leaves msg null.
            var msg =
                (bound as MessageViewModel)?.Model ??
                (bound as PrivateMessage) ??
                null;

            if (msg is null) { HideBusy(); return; }

            var local = await EnsureAttachmentLocalAsync(msg, ct).ConfigureAwait(false);

            HideBusy();
            await OpenIfExistsAsync(local).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation, such as from OnDisappearing, only hides the overlay, with no error
            // popup.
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
