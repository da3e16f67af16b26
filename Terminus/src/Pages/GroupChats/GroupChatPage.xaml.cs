/*
 * Drives a group chat screen: it pages and appends messages from the chat manager, sends typed
 * text and an optional attachment through the central hub, and deletes messages via swipe or a
 * right-click menu. Incoming rows are merged by taking a snapshot of the list on the main thread,
 * querying after the last message, and skipping ids already present. Scroll handlers keep the view
 * pinned to the bottom while the user is near it, and request an older page when the user scrolls
 * up near the top. Opening an attachment downloads the encrypted file, unwraps its AES key and IV
 * with the chat's private key from SecureStorage, decrypts it into a per-chat cache folder, and
 * records the local path so later opens reuse the file.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.InteropServices;
using Terminus.BLL.Managers;
using Terminus.DAL.Models;
using Terminus.DAL.Models.DataBaseModels.Chats.GroupChats;
using Terminus.DAL.Models.LocalModels.ViewModels.GroupChat;
using Terminus.Pages.Modals;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Terminus.DAL.Models.LocalModels;
using Terminus.DAL.Models.DataBaseModels.Enums;
using Terminus.Settings;
using System.Net.Http.Headers;
using Teldevik.Infrastructure;
using Plugin.Maui.Audio;

namespace Terminus.Pages.GroupChats;

public partial class GroupChatPage : ContentPage, IQueryAttributable, INotifyPropertyChanged
{
    /// <summary>
    /// Resets all four attachment fields together and hides the preview. OnSendMessage relies on
    /// this clearing everything, because it copies the fields into locals before calling it.
    /// </summary>
    private void ClearAttachment()
    {
        _attachedFilePath = null;
        _attachedFileName = null;
        _attachedFileMime = null;
        _attachedFileBase64Thumbnail = null;

        AttachmentPreview.IsVisible = false;
        AttachmentFileNameLabel.Text = string.Empty;
    }

    private void OnRemoveAttachmentClicked(object sender, EventArgs e)
    {
        ClearAttachment();
    }
    
    /// <summary>
    /// Has two paths. An empty list is filled with the first page. Otherwise only messages newer
    /// than the last shown one are appended. Any failure is logged and swallowed.
    /// </summary>
    private async Task UpdateMessagesList()
    {
        try
        {
            if (Messages == null || Messages.Count == 0)
            {
                var fullMessages = await _chatManager.GetMessagesForChatAsync(ChatId, skip: 0, take: PageSize);
                if (fullMessages.Count > 0)
                {
                    Messages = new ObservableCollection<GroupMessageViewModel>(fullMessages.Select(m => new GroupMessageViewModel(m)));
                    OnPropertyChanged(nameof(Messages));
                }
                return;
            }

            // The last item and the set of known ids are captured on the main thread, so the
            // background query works from a stable snapshot of the collection.
            GroupMessageViewModel lastVm = null;
            HashSet<Guid> existingIds = null;

            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                if (Messages == null || Messages.Count == 0) return;
                lastVm = Messages.Last();
                existingIds = Messages.Select(m => m.Id).ToHashSet();
            });

            if (lastVm == null || existingIds == null)
            {
                return;
            }

            var lastDate = lastVm.Model.SentAt;
            var lastGuid = lastVm.Id;

            // The query is inclusive: the current last message comes back again. The existingIds
            // check below is what prevents it from being added twice.
            var newMessages = await _chatManager.GetMessagesAfterInclusiveAsync(
                ChatId,
                lastDate,
                lastGuid,
                take: 100);

            if (!newMessages.Any())
                return;

            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                if (Messages == null)
                {
                    return;
                }

                foreach (var msg in newMessages)
                {
                    if (existingIds.Contains(msg.Id))
                        continue;

                    Messages.Add(new GroupMessageViewModel(msg));
                }
            });
        }
        catch (Exception ex)
        {
            await _slackLogger.LogAsync("Error updating group messages list: " + ex.Message);
        }
    }

    /// <summary>
    /// Recomputes every bubble's width from the page's current width. Errors are ignored so a
    /// resize can never crash the page.
    /// </summary>
    private void OnPageSizeChanged(object sender, EventArgs e)
    {
        try
        {
            if (Messages == null) return;
            var currentWidth = this.Width;
            foreach (var vm in Messages)
            {
                vm.UpdateBubbleWidth(currentWidth);
            }
        }
        catch
        {
            
        }
    }
    
    /// <summary>
    /// Manages two separate behaviours: sticking to the bottom while new items arrive, and
    /// triggering a load of older messages when the top is reached.
    /// </summary>
    private void OnMessagesScrolled(object sender, ItemsViewScrolledEventArgs e)
{
    if (Messages == null || Messages.Count == 0) 
        return;

    const int threshold = 5;
    // For example, with 50 messages and a threshold of 5, any last-visible index of 45 or more
    // counts as near the bottom.
    bool nearBottom = e.LastVisibleItemIndex >= (Messages.Count - threshold);

    if (nearBottom && !_autoStickToBottom)
    {
        _autoStickToBottom = true;
        MessagesCollectionView.ItemsUpdatingScrollMode = ItemsUpdatingScrollMode.KeepLastItemInView;
    }
    else if (!nearBottom && _autoStickToBottom)
    {
        _autoStickToBottom = false;
        MessagesCollectionView.ItemsUpdatingScrollMode = ItemsUpdatingScrollMode.KeepItemsInView;
    }

    // логика подгрузки вверх
    int triggerPosition = 2;
    // Loads only while scrolling upward (negative delta) with the first visible index at most 2.
    // _topPageRequested is cleared only once the user scrolls past that zone, so each approach to
    // the top fires at most one request.
    if (e.FirstVisibleItemIndex <= triggerPosition)
    {
        if (e.VerticalDelta < 0 && !_topPageRequested && !_isLoadingMessages && !_allMessagesLoaded)
        {
            _topPageRequested = true;
            // The first visible message is passed to LoadMoreMessagesAsync as the anchor. It stays
            // null if the index falls outside the list.
            GroupMessageViewModel anchor = null;
            if (e.FirstVisibleItemIndex >= 0 && e.FirstVisibleItemIndex < Messages.Count)
                anchor = Messages[e.FirstVisibleItemIndex];

            _ = LoadMoreMessagesAsync(anchor);
        }
    }
    else
    {
        _topPageRequested = false;
    }
}

    /// <summary>
    /// The target message is captured before waiting, so messages that arrive meanwhile do not
    /// change what gets scrolled to. _pendingScrollToBottom stays true unless the scroll actually
    /// happens.
    /// </summary>
    private void ScrollToLastMessage()
    {
        try
        {
            if (MessagesCollectionView == null) return;
            if (Messages == null || Messages.Count == 0) return;

            var lastMessage = Messages.Last();
            _pendingScrollToBottom = true;

            MainThread.BeginInvokeOnMainThread(async () =>
            {
                try
                {
                    int attempts = 0;

                    // Polls every 25 ms, up to PageSize times, until the view has a handler, is
                    // loaded and has a height; scrolling earlier would have nothing to act on.
                    while ((MessagesCollectionView.Handler == null ||
                            !MessagesCollectionView.IsLoaded ||
                            MessagesCollectionView.Height <= 0) &&
                           attempts < PageSize)
                    {
                        await Task.Delay(25);
                        attempts++;
                    }

                    if (MessagesCollectionView.Handler == null || !MessagesCollectionView.IsLoaded)
                        return;

                    // If the captured message has since been removed, the current last index is
                    // used instead.
                    int index = Messages.IndexOf(lastMessage);
                    if (index < 0)
                        index = Messages.Count - 1;

                    MessagesCollectionView.ScrollTo(index, position: ScrollToPosition.MakeVisible, animate: false);

                    _pendingScrollToBottom = false;
                }
                catch (Exception ex)
                {
                   await _slackLogger.LogAsync($"ScrollTo failed: {ex.Message}");
                }
            });
        }
        catch (Exception ex)
        {
            _slackLogger.LogAsync($"ScrollToLastMessage error: {ex.Message}");
        }
    }
    
    /// <summary>
    /// Sends either a single message or several text chunks, each carrying the same attachment
    /// arguments. A message with no text but a complete attachment is still sent, with text passed
    /// as null or empty.
    /// </summary>
    private async void OnSendMessage(object sender, EventArgs e)
    {
        try
        {
            // The attachment fields are copied here because ClearAttachment below wipes them
            // before the hub calls run.
            var fileName  = _attachedFileName;
            var fileMime  = _attachedFileMime;
            var filePath  = _attachedFilePath;
            var fileThumb = _attachedFileBase64Thumbnail;

            var text = MessageEntry.Text?.Trim();
            // Returns without sending only when the text is empty and at least one of the
            // attachment name, MIME type or path is missing.
            if (string.IsNullOrEmpty(text) &&
                (string.IsNullOrEmpty(fileName) || string.IsNullOrEmpty(fileMime) || string.IsNullOrEmpty(filePath)))
                return;

            MessageEntry.Text = "";
            ClearAttachment();
            
            var currentUserId = Settings.Settings.UserSettings.Instance?.CURRENT_USER_ID;
            if (currentUserId == null)
            {
                await _slackLogger.LogAsync("CURRENT_USER_ID is null");
                return;
            }

            List<string> allMessages = [];
            if (!string.IsNullOrEmpty(text))
            {
                
                // Text longer than 190 UTF-8 bytes is split on spaces into several chunks. Empty
                // text leaves the list empty, so the single-message branch is taken.
                allMessages = SplitMessageForRSARespectingWords(text, 190);
            }
            
            if (allMessages.Count > 1)
            {
                await _centralHub.GroupChats.SendMessages(
                    allMessages,
                    ChatId,
                    Chat!.ParticipantPublicKey,
                    filePath,
                    fileMime,
                    fileName,
                    fileThumb);
            }
            else
            {
                var singleMessage = text;

                await _centralHub.GroupChats.SendMessage(
                    singleMessage,
                    ChatId,
                    Chat!.ParticipantPublicKey,
                    filePath,
                    fileMime,
                    fileName,
                    fileThumb);
            }
        }
        catch (Exception ex)
        {
            await _slackLogger.LogAsync("Error on send message: " + ex.Message);
            Console.WriteLine("Error on send message");
        }
    }
    
    /// <summary>
    /// Greedily packs space-separated words into chunks whose UTF-8 size stays within
    /// maxByteLength. Example with a limit of 5 and the text "a bb ccc": "a bb" is 4 bytes; adding
    /// " ccc" gives 8, so "a bb" is emitted and "ccc" starts the next chunk, giving ["a bb",
    /// "ccc"].
    /// </summary>
    private List<string> SplitMessageForRSARespectingWords(string message, int maxByteLength)
    {
        var result = new List<string>();
        var words = message.Split(' ');

        var current = new System.Text.StringBuilder();

        foreach (var word in words)
        {
            var previousLength = current.Length;
            if (current.Length > 0) current.Append(' ');
            current.Append(word);

            if (System.Text.Encoding.UTF8.GetBytes(current.ToString()).Length > maxByteLength)
            {
                // Removes the word just appended together with its separating space, restoring the
                // chunk that still fit. A word that follows others and alone exceeds the limit is
                // still kept whole as its own chunk.
                current.Length = previousLength; 
                if (current.Length > 0)
                {
                    result.Add(current.ToString());
                    current.Clear();
                }
                current.Append(word);
            }
        }

        if (current.Length > 0)
            result.Add(current.ToString());

        return result;
    }
    
    /// <summary>
    /// Caps the entry at 720 UTF-8 bytes and shows the live byte count.
    /// </summary>
    private void OnMessageEntryTextChanged(object sender, TextChangedEventArgs e)
    {
        string text = e.NewTextValue;

        int byteCount = System.Text.Encoding.UTF8.GetByteCount(text);

        if (byteCount > 720)
        {
            string trimmed = TrimToUtf8ByteLimit(text, 720);

            // The handler is detached while Text is reassigned, so the change this causes does not
            // re-enter this method.
            MessageEntry.TextChanged -= OnMessageEntryTextChanged;
            MessageEntry.Text = trimmed;
            MessageEntry.TextChanged += OnMessageEntryTextChanged;

            byteCount = System.Text.Encoding.UTF8.GetByteCount(trimmed);
        }

        ByteCounterLabel.Text = $"{byteCount} / {720}";
    }
    
    /// <summary>
    /// Keeps whole chars while the running UTF-8 total fits. With a limit of 720, 719 ASCII chars
    /// followed by "é" (2 bytes) would total 721, so the result stops at the 719 ASCII chars.
    /// </summary>
    private string TrimToUtf8ByteLimit(string text, int maxBytes)
    {
        var sb = new System.Text.StringBuilder();
        int total = 0;
        for (int i = 0; i < text.Length; i++)
        {
            string unit = char.IsHighSurrogate(text[i]) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1])
                ? text.Substring(i++, 2)
                : text[i].ToString();
            int charBytes = System.Text.Encoding.UTF8.GetByteCount(unit);
            if (total + charBytes > maxBytes) break;
            sb.Append(unit);
            total += charBytes;
        }
        return sb.ToString();
    }
    
    private async void OnBackClicked(object sender, EventArgs e)
    {
        // Navigates to the absolute chat-list route. The hardware back path in OnBackButtonPressed
        // goes up one level instead.
        await Shell.Current.GoToAsync("//GroupChatsPage");
    }

    /// <summary>
    /// _isModalChatInviteOpen blocks a second modal while one is open, and finally always clears
    /// it.
    /// </summary>
    private async void OnInviteClicked(object sender, EventArgs e)
    {
        if (_isModalChatInviteOpen) return;
        MessageEntry.Unfocus();

        _isModalChatInviteOpen = true;
        try
        {
            var completion = new TaskCompletionSource<string>();

            var modal = new AddUserToGroupChatModal(completion, _userManager);

            // If the modal closes without a result, the completion is cancelled. The await below
            // then throws TaskCanceledException, which lands in the catch as a plain log entry.
            modal.Disappearing += (s, args) =>
            {
                if (!completion.Task.IsCompleted)
                {
                    completion.TrySetCanceled();
                }
            };

            await Navigation.PushModalAsync(modal, false);

            string userName = await completion.Task;

            // Blank input and the user's own name (compared case-insensitively) are ignored.
            if (!string.IsNullOrWhiteSpace(userName) &&
                userName.ToLower() != Settings.Settings.UserSettings.Instance.CURRENT_USER_USERNAME.ToLower())
            {
                // The "== false" checks also skip the invite when Chat is null, because a null
                // result from ?.Any is not equal to false. An invite is sent only if the user is
                // neither a participant nor has a pending invite.
                if (Chat?.Participants?.Any(x => x.User.UserName == userName) == false &&
                    Chat?.Invites.Any(x => x.Recipient.UserName == userName && x.Status == InviteStatus.Pending) == false)
                {
                    var result =
                        await _centralHub.GroupChats.CreateChatInvite(this.Chat.Id, userName);

                    if (result.Success == false)
                    {
                        await MainThread.InvokeOnMainThreadAsync(async () =>
                        {
                            await AlertModal.ShowAsync(this, "User not found", "Please make sure that you entered the correct username.", "OK", "Cancel");
                        });
                        return;
                    }
                    await MainThread.InvokeOnMainThreadAsync(async () =>
                    {
                        await AlertModal.ShowAsync(this, "Successfully Sent", "Your invitation to the chat has been successfully sent.", "OK", "Cancel");
                    });
                }
            }
        }
        catch (Exception ex)
        {
            await _slackLogger.LogAsync(ex.Message);
        }
        finally
        {
            _isModalChatInviteOpen = false;
        }
    }

    /// <summary>
    /// Reads the chatId passed by Shell navigation. ToString lets both a Guid and a string value
    /// parse. An invalid or missing value leaves ChatId unchanged.
    /// </summary>
    public void ApplyQueryAttributes(IDictionary<string, object> query)
    {
        if (query.TryGetValue("chatId", out var chatIdObj) &&
            Guid.TryParse(chatIdObj?.ToString(), out var chatGuid))
        {
            this.ChatId = chatGuid;
        }
        else
        {
            _slackLogger.LogAsync("ChatId parameter is missing or invalid.");
        }
    }

    /// <summary>
    /// Hides the base event, so listeners attached through INotifyPropertyChanged on this page get
    /// the notifications raised by OnPropertyChanged.
    /// </summary>
    public new event PropertyChangedEventHandler PropertyChanged;
    protected virtual async void OnPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
    
    /// <summary>
    /// Signals the current open-attachment token source. The null check makes this a no-op when no
    /// open is in progress.
    /// </summary>
    private void OnCancelOpenAttachment(object sender, EventArgs e)
    {
        _openAttachmentCts?.Cancel();
    }

    /// <summary>
    /// Sets the text before making the overlay visible, so the overlay never shows a stale message.
    /// UpdateBusy changes only the text while the overlay is up.
    /// </summary>
    private void ShowBusy(string message)
    {
        BusyMessage = message;
        IsBusyOverlayVisible = true;
    }

    private void UpdateBusy(string message)
    {
        BusyMessage = message;
    }

    private void HideBusy()
    {
        IsBusyOverlayVisible = false;
    }

    /// <summary>
    /// Opens an existing file with the system's default handler. A missing path and a launch
    /// failure both show an error popup instead of throwing.
    /// </summary>
    private async Task OpenIfExistsAsync(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            await ShowPopupOnUIAsync("Error", "Failed to restore the file.");
            return;
        }

        try
        {
            await Launcher.Default.OpenAsync(new OpenFileRequest
            {
                File = new ReadOnlyFile(path)
            });
        }
        catch (Exception ex)
        {
            await ShowPopupOnUIAsync("Error", "Cannot open file: " + ex.Message);
        }
    }

    /// <summary>
    /// The swipe item's CommandParameter carries the row's view model. Deletion is sent to the
    /// server through the hub, and no item is removed from Messages here.
    /// </summary>
    private async void OnSwipeDelete(object sender, EventArgs e)
    {
        if (sender is SwipeItemView siv
            && siv.CommandParameter is GroupMessageViewModel mvm)
        {
            var msg = mvm.Model;

            // confirm
            var confirmed = await AlertModal.ShowAsync(this, "Delete message", "Are you sure you want to delete this message?", "Delete", "Cancel");
            // Cancelling returns before the close below, so the swipe row stays open.
            if (!confirmed)
                return;

            // server + msg 
            await _centralHub.Removal.DeleteGroupChatMessage(msg.ChatId!.Value, msg.Id);

            // Walks up from SwipeItemView to SwipeItems to SwipeView to close the swipe after
            // deletion.
            if (siv.Parent is SwipeItems parent
                && parent.Parent is SwipeView swipeView)
            {
                swipeView.Close(true);
            }
        }
    }

    /// <summary>
    /// Returns a decrypted local copy of the attachment. It returns null when there is no
    /// attachment, its download data is incomplete, or restoring fails. It rethrows cancellation
    /// after deleting any partial file.
    /// </summary>
    private async Task<string?> EnsureAttachmentLocalAsync(GroupMessageViewModel messageVm, CancellationToken ct = default)
    {
        var msg = messageVm.Model;
        var att = msg.Attachment;
        if (att == null) return null;

        // A previously recorded path is reused only if the file still exists, so a cleared cache
        // triggers a fresh download.
        if (!string.IsNullOrWhiteSpace(att.LocalFilePath) && File.Exists(att.LocalFilePath))
            return att.LocalFilePath;

        if (string.IsNullOrWhiteSpace(att.EncryptedFileUrl) ||
            string.IsNullOrWhiteSpace(att.EncryptedFileKey) ||
            string.IsNullOrWhiteSpace(att.EncryptedFileIV))
            return null;

        string? targetPath = null;

        try
        {
            ct.ThrowIfCancellationRequested();

            var chatCacheDir = Path.Combine(FileSystem.CacheDirectory, "ChatFiles", msg.ChatId.ToString());
            Directory.CreateDirectory(chatCacheDir);

            // GetFileName strips any directory parts from the stored name. Empty, "." or ".."
            // names get a random name plus an extension guessed from the MIME type.
            var baseName = Path.GetFileName(att.FileName ?? string.Empty);
            if (string.IsNullOrWhiteSpace(baseName) || baseName == "." || baseName == "..")
                baseName = $"{Guid.NewGuid():N}{GuessExtension(att.FileType)}";
            else
                baseName = $"{msg.Id}_{baseName}";

            var cacheRoot = Path.GetFullPath(chatCacheDir);
            // The trailing separator keeps the prefix check exact: a sibling folder whose name
            // merely starts with this chat id does not pass.
            if (!cacheRoot.EndsWith(Path.DirectorySeparatorChar))
                cacheRoot += Path.DirectorySeparatorChar;

            var candidatePath = Path.GetFullPath(Path.Combine(cacheRoot, baseName));
            // Any resolved path outside the cache root is replaced by a random file name inside
            // it.
            if (!candidatePath.StartsWith(cacheRoot, StringComparison.OrdinalIgnoreCase))
                candidatePath = Path.Combine(cacheRoot, $"{Guid.NewGuid():N}{GuessExtension(att.FileType)}");

            targetPath = candidatePath;

            ct.ThrowIfCancellationRequested();
            
            // The private key is looked up in SecureStorage under the chat id. The file's AES key
            // and IV are each decrypted separately with it on the thread pool.
            var privateKey = await SecureStorage.GetAsync(msg.ChatId.ToString()).ConfigureAwait(false);
            ct.ThrowIfCancellationRequested();

            var aesKey = await Task
                .Run(async () => await _messageEncryption.DecryptBytesWithPrivateKeyAsync(privateKey, att.EncryptedFileKey).ConfigureAwait(false), ct)
                .ConfigureAwait(false);

            ct.ThrowIfCancellationRequested();

            var aesIv = await Task
                .Run(async () => await _messageEncryption.DecryptBytesWithPrivateKeyAsync(privateKey, att.EncryptedFileIV).ConfigureAwait(false), ct)
                .ConfigureAwait(false);

            ct.ThrowIfCancellationRequested();

            // The timeout is disabled, so only the token can stop a long download.
            // ResponseHeadersRead returns once headers arrive, letting the body be streamed into
            // decryption instead of buffered.
            using var http = new HttpClient { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
            using var resp = await http.GetAsync(Settings.Settings.GlobalSettings.Instance.FILES_SERVER_URL + att.EncryptedFileUrl, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            resp.EnsureSuccessStatusCode();

            ct.ThrowIfCancellationRequested();

            UpdateBusy("Decrypting attachment…");
            // The network stream is decrypted straight into the target file, and both are disposed
            // before the path is recorded.
            await using (var net = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false))
            await using (var file = File.Create(targetPath))
            {
                await _encryptionService.DecryptFileAsync(net, file, aesKey, aesIv, ct).ConfigureAwait(false);
            }
            
            UpdateBusy("Opening attachment…");

            ct.ThrowIfCancellationRequested();

            // The path is set in memory first. Persisting it runs without being awaited, and
            // TryUpdateAttachmentLocalPathAsync logs its own errors.
            att.LocalFilePath = targetPath;
            _ = TryUpdateAttachmentLocalPathAsync(att);

            return targetPath;
        }
        catch (OperationCanceledException)
        {
            try { if (!string.IsNullOrWhiteSpace(targetPath) && File.Exists(targetPath)) File.Delete(targetPath); }
            catch {}

            throw;
        }
        catch (Exception ex)
        {
            await _slackLogger.LogAsync("Attachment restore failed: " + ex.Message);
    
            try { if (!string.IsNullOrWhiteSpace(targetPath) && File.Exists(targetPath)) File.Delete(targetPath); }
            catch {}

            return null;
        }
        
    }
    
    private async Task TryUpdateAttachmentLocalPathAsync(GroupMessageAttachment att)
    {
        try
        {
            await _chatManager.UpdateAttachment(att);
        }
        catch (Exception ex)
        {
            await _slackLogger.LogAsync("Update attachment local path failed: " + ex.Message);
        }
    }
    
    /// <summary>
    /// Drops everything up to and including the first comma, so
    /// "data:image/png;base64,&lt;payload&gt;" yields only the payload's bytes. Input without a
    /// comma is decoded whole. Invalid base64 makes Convert throw FormatException.
    /// </summary>
    private static byte[] FromMaybeDataUrlBase64(string? value)
    {
        var s = value?.Trim() ?? string.Empty;
        var comma = s.IndexOf(',');
        if (comma >= 0) s = s[(comma + 1)..];
        return Convert.FromBase64String(s);
    }
    
    /// <summary>
    /// Matching ignores case, so "IMAGE/PNG" gives ".png". Null or unlisted types give an empty
    /// extension.
    /// </summary>
    private static string GuessExtension(string? mime)
    {
        return mime?.ToLowerInvariant() switch
        {
            "image/jpeg" => ".jpg",
            "image/png"  => ".png",
            "image/webp" => ".webp",
            "video/mp4"  => ".mp4",
            "video/quicktime" => ".mov",
            "application/pdf" => ".pdf",
            _ => ""
        };
    }
    
    
    /// <summary>
    /// Returning true suppresses the default back handling. Navigation up one level, without
    /// animation, is queued on the main thread instead.
    /// </summary>
    protected override bool OnBackButtonPressed()
    {
        MainThread.BeginInvokeOnMainThread(async () =>
        {
            await Shell.Current.GoToAsync("..", false);
        });
        
        return true;
    }
    
    /// <summary>
    /// The native WinUI element may not exist yet when a row loads. In that case the flyout is
    /// attached once HandlerChanged supplies it.
    /// </summary>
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
                AttachContextFlyout(fe2, ve);
        };
#endif
    }
#if WINDOWS
    
    /// <summary>
    /// The existing-flyout check keeps repeated Loaded or HandlerChanged events on a recycled row
    /// from replacing the menu.
    /// </summary>
    private void AttachContextFlyout(Microsoft.UI.Xaml.FrameworkElement fe, VisualElement ve)
    {
        if (fe.ContextFlyout != null) 
            return;

        var flyout = new Microsoft.UI.Xaml.Controls.MenuFlyout();
        var deleteItem = new Microsoft.UI.Xaml.Controls.MenuFlyoutItem { Text = "Delete" };
        deleteItem.Click += (_, __) =>
        {
            MainThread.BeginInvokeOnMainThread(async () =>
            {
                // BindingContext is read at click time, so a recycled row deletes whichever
                // message it currently shows.
                if (ve.BindingContext is not GroupMessageViewModel vm) 
                    return;

                var msg = vm.Model;
                var ownerPage = Shell.Current?.CurrentPage;
                var confirm = await AlertModal.ShowAsync(this, "Delete message", "Are you sure you want to delete this message?", "Delete", "Cancel");
                
                if (!confirm) return;
                
                 await _centralHub.Removal.DeleteGroupChatMessage(msg.ChatId!.Value, msg.Id);
            });
        };
        flyout.Items.Add(deleteItem);
        fe.ContextFlyout = flyout;
    }
#endif
}
