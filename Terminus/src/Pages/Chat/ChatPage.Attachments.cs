/*
 * Lets the user attach an image, video or document to a chat, shows a square thumbnail for images,
 * keeps the typed message within 720 UTF-8 bytes, starts calls with the other chat member, and
 * deletes messages or the whole chat. Picked files are copied into a per-chat cache folder, and
 * the pending attachment is held in the _attachedFile* fields until ClearAttachment resets them.
 * Received attachments go the other way in EnsureAttachmentLocalAsync: a cached copy is reused,
 * otherwise the file key and IV are decrypted with the chat's stored private key, and the file is
 * downloaded, decrypted to disk and its path recorded. Long-running steps check a cancellation
 * token that OnCancelOpenAttachment can trigger.
 */
using System.ComponentModel;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;
using Terminus.BLL.Interfaces;
using Terminus.DAL.Models.DataBaseModels.Chats.PrivateChat;
using System.IO.Compression;
using SkiaSharp;
using Terminus.DAL.Models.LocalModels.ViewModels.PrivateChat;
using Terminus.Pages.Modals;
using Terminus.Settings;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Devices;
using Microsoft.Win32;
using Stream = System.IO.Stream;

namespace Terminus.Pages.Chat;

public partial class ChatPage : ContentPage, IQueryAttributable, INotifyPropertyChanged
{
    /// <summary>
    /// Classifies the picked file, rejects unsupported kinds, checks its size against the limit for
    /// its kind, then copies it into the chat cache folder. The attachment fields are set only
    /// after every check has passed, so a rejected pick leaves any earlier attachment in place.
    /// </summary>
    private async void OnAttachFileClicked(object? sender, EventArgs e)
    {
        try
        {
            var pick = await FilePicker.PickAsync(new PickOptions
            {
                PickerTitle = "Choose a file",
                FileTypes = GetAllowedFileTypes()
            });

            if (pick is null) return;

            // The kind decides the size limit below, and whether a thumbnail is made.
            var kind = GetAttachmentKind(pick.ContentType, pick.FileName);

            if (kind == AttachmentKind.Other)
            {
                await _slackLogger.LogAsync("Unsupported file type.");
                await ShowPopupOnUIAsync("Unsupported file", "Please choose an image, video, or document.");
                return;
            }

            long limitBytes = kind switch
            {
                AttachmentKind.Image => MAX_IMAGE_BYTES,
                AttachmentKind.Video => MAX_VIDEO_BYTES,
                AttachmentKind.Document => MAX_DOCUMENT_BYTES,
                _ => MAX_DOCUMENT_BYTES
            };

            // Each chat gets its own subfolder under the app cache, and the folder is created on
            // demand.
            string destFolder = System.IO.Path.Combine(FileSystem.CacheDirectory, "ChatFiles", this.Chat.Id.ToString());
            Directory.CreateDirectory(destFolder);
            string ext = System.IO.Path.GetExtension(pick.FileName);
            // A GUID suffix keeps repeated picks of the same name from overwriting each other,
            // e.g. "photo.jpg" becomes "photo_" plus 32 hex digits plus ".jpg".
            string destName = $"{System.IO.Path.GetFileNameWithoutExtension(pick.FileName)}_{Guid.NewGuid():N}{ext}";
            string destPath = System.IO.Path.Combine(destFolder, destName);

            string? srcPath = pick.FullPath;

            if (!string.IsNullOrEmpty(srcPath))
            {
                var fi = new FileInfo(srcPath);
                // The size is checked on the source file before copying, so an oversized file is
                // never written to the cache.
                if (fi.Length > limitBytes)
                {
                    await DisplayAlert("File too large", $"Selected {(kind == AttachmentKind.Image ? "image" : kind == AttachmentKind.Video ? "video" : "document")} exceeds the limit of {FormatBytes(limitBytes)}.", "OK");
                    return;
                }
                File.Copy(srcPath, destPath, overwrite: true);
                _attachedFileBase64Thumbnail = null;

                // The thumbnail is read from the cached copy, not from the source. If it cannot be
                // made, the field is set to null and the file still stays attached.
                if (kind == AttachmentKind.Image)
                {
                    try
                    {
                        using (var original = System.IO.File.OpenRead(destPath))
                        {
                            // Produces a 256x256 center-cropped PNG, encoded as Base64.
                            _attachedFileBase64Thumbnail = await ResizeAndConvertToBase64Async(original, 256, 256);
                        }
                    }
                    catch (Exception ex)
                    {
                        _attachedFileBase64Thumbnail = null;
                        await _slackLogger.LogAsync("Thumbnail generation failed: " + ex.Message);
                    }
                }
            }
            else
            {
                await DisplayAlert("Error", "Failed to access selected file.", "OK");
                return;
            }

            // Falls back to the extension when the picker reports no content type, e.g. an empty
            // type with ".mkv" gives "video/x-matroska".
            _attachedFileMime = !string.IsNullOrWhiteSpace(pick.ContentType) ? pick.ContentType : GuessMimeByExtension(ext);

            _attachedFileName = pick.FileName;
            _attachedFilePath = destPath;

            AttachmentPreview.IsVisible = true;
            AttachmentFileNameLabel.Text = "Attached Files: 1";

        }
        catch (Exception ex)
        {
            await _slackLogger.LogAsync("File pick error: " + ex.Message);
            await ShowPopupOnUIAsync("Error", "Failed to attach the file.");
        }
    }


    /// <summary>
    /// Builds the picker filter for each platform: Android takes MIME types, iOS takes uniform type
    /// identifiers, WinUI takes file extensions and Tizen accepts everything. GetAttachmentKind
    /// checks the result again, because a filter may let through types that are not supported.
    /// </summary>
    private static FilePickerFileType GetAllowedFileTypes()
    {
        return new FilePickerFileType(new Dictionary<DevicePlatform, IEnumerable<string>>
        {
            { DevicePlatform.Android,
                new[]
                {
                    "image/*",
                    "video/*",
                    "application/pdf","text/plain",
                    "application/msword","application/vnd.openxmlformats-officedocument.wordprocessingml.document",
                    "application/vnd.ms-excel","application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
                    "application/vnd.ms-powerpoint","application/vnd.openxmlformats-officedocument.presentationml.presentation"
                } },

            { DevicePlatform.iOS,
                new[]
                {
                    "public.image","public.movie","com.adobe.pdf","public.plain-text",
                    "com.microsoft.word.doc","org.openxmlformats.wordprocessingml.document",
                    "com.microsoft.excel.xls","org.openxmlformats.spreadsheetml.sheet",
                    "com.microsoft.powerpoint.ppt","org.openxmlformats.presentationml.presentation"
                } },

            { DevicePlatform.WinUI,
                new[]
                {
                    ".jpg",".jpeg",".png",".bmp",".gif",".webp",
                    ".mp4",".mov",".m4v",".avi",".mkv",
                    ".pdf",".txt",
                    ".doc",".docx",".xls",".xlsx",".ppt",".pptx"
                } },

            { DevicePlatform.Tizen, new[] { "*/*" } },
        });
    }

    /// <summary>
    /// The MIME type is tried first and the lowercased extension second. For example,
    /// "application/octet-stream" with "report.pdf" matches no MIME rule, so the ".pdf" extension
    /// makes it a Document. Anything unmatched is Other, and the caller rejects it.
    /// </summary>
    private static AttachmentKind GetAttachmentKind(string? mime, string? fileName)
    {
        // A null file name becomes an empty string, which gives an empty extension that matches
        // nothing.
        var ext = (System.IO.Path.GetExtension(fileName ?? string.Empty) ?? string.Empty).ToLowerInvariant();

        if (!string.IsNullOrWhiteSpace(mime))
        {
            if (mime.StartsWith("image/", StringComparison.OrdinalIgnoreCase)) return AttachmentKind.Image;
            if (mime.StartsWith("video/", StringComparison.OrdinalIgnoreCase)) return AttachmentKind.Video;
            if (IsDocMime(mime)) return AttachmentKind.Document;
        }

        if (ext is ".jpg" or ".jpeg" or ".png" or ".webp" or ".bmp" or ".gif") return AttachmentKind.Image;
        if (ext is ".mp4" or ".mov" or ".m4v" or ".avi" or ".mkv") return AttachmentKind.Video;
        if (IsDocExt(ext)) return AttachmentKind.Document;

        return AttachmentKind.Other;
    }

    private static bool IsDocMime(string mime)
    {
        // The match ignores case, and prefix checks also cover variants, e.g.
        // "application/vnd.ms-excel.sheet.macroEnabled.12" starts with the ms-excel prefix and
        // counts as a document.
        mime = mime.ToLowerInvariant();
        return mime == "application/pdf" || mime == "text/plain"
            || mime.StartsWith("application/msword")
            || mime.StartsWith("application/vnd.openxmlformats-officedocument")
            || mime.StartsWith("application/vnd.ms-excel")
            || mime.StartsWith("application/vnd.ms-powerpoint");
    }

    /// <summary>
    /// Expects an extension that is already lowercased and includes the dot, as GetAttachmentKind
    /// passes it.
    /// </summary>
    private static bool IsDocExt(string ext) => ext switch
    {
        ".pdf" or ".txt" or ".doc" or ".xls" or ".ppt" or ".docx" or ".xlsx" or ".pptx" => true,
        _ => false
    };

    /// <summary>
    /// Maps an extension to a MIME type, ignoring case. Unknown or null extensions give
    /// "application/octet-stream".
    /// </summary>
    private static string GuessMimeByExtension(string? ext) => ext?.ToLowerInvariant() switch
    {
        ".jpg" or ".jpeg" => "image/jpeg",
        ".png" => "image/png",
        ".gif" => "image/gif",
        ".bmp" => "image/bmp",
        ".webp" => "image/webp",
        ".mp4" => "video/mp4",
        ".mov" or ".m4v" => "video/quicktime",
        ".avi" => "video/x-msvideo",
        ".mkv" => "video/x-matroska",
        ".pdf" => "application/pdf",
        ".txt" => "text/plain",
        ".doc" => "application/msword",
        ".docx" => "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
        ".xls" => "application/vnd.ms-excel",
        ".xlsx" => "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
        ".ppt" => "application/vnd.ms-powerpoint",
        ".pptx" => "application/vnd.openxmlformats-officedocument.presentationml.presentation",
        _ => "application/octet-stream"
    };

    /// <summary>
    /// Divides by 1024 until the value is below 1024 or the unit reaches GB, then keeps at most one
    /// decimal. For example, 1536 gives "1.5 KB", and 5242880 gives "5 MB".
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        string[] sizes = { "B", "KB", "MB", "GB" };
        double len = bytes;
        int order = 0;
        while (len >= 1024 && order < sizes.Length - 1)
        {
            order++;
            len /= 1024;
        }
        return $"{len:0.#} {sizes[order]}";
    }

    /// <summary>
    /// Crops the largest centered square from the image, scales it to maxWidth by maxHeight and
    /// returns the PNG bytes as Base64. Any failure is logged and thrown again as a general
    /// exception, which the caller catches.
    /// </summary>
    private async Task<string> ResizeAndConvertToBase64Async(Stream originalStream, int maxWidth, int maxHeight)
    {
        try
        {
            // Rewinds a seekable stream so the image is decoded from its start.
            if (originalStream.CanSeek)
                originalStream.Position = 0;

            using (var original = SKBitmap.Decode(originalStream))
            {
                if (original == null)
                    throw new InvalidOperationException("Failed to decode image stream.");

                // A worked example: a 400x300 image gives side 300, left 50 and top 0, so the crop
                // is (50,0)-(350,300) before it is resized to 256x256.
                int side = Math.Min(original.Width, original.Height);
                int left = (original.Width - side) / 2;
                int top = (original.Height - side) / 2;
                var rect = new SKRectI(left, top, left + side, top + side);

                using (var squared = new SKBitmap(side, side))
                {
                    original.ExtractSubset(squared, rect);

                    using (var resized = squared.Resize(new SKImageInfo(maxWidth, maxHeight), SKFilterQuality.High))
                    {
                        if (resized == null)
                            throw new InvalidOperationException("Failed to resize image.");

                        using (var image = SKImage.FromBitmap(resized))
                        using (var data = image.Encode(SKEncodedImageFormat.Png, 100))
                        {
                            return Convert.ToBase64String(data.ToArray());
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            await _slackLogger.LogAsync("Error while resizing image: " + ex.Message);
            throw new Exception("Failed to resize image.");
        }
    }

    /// <summary>
    /// Same image test as GetAttachmentKind, but only for images: a MIME type starting with
    /// "image/" or one of six image extensions.
    /// </summary>
    private static bool IsImage(string? mime, string fileName)
    {
        if (!string.IsNullOrEmpty(mime) && mime.StartsWith("image/", StringComparison.OrdinalIgnoreCase))
            return true;

        var ext = System.IO.Path.GetExtension(fileName ?? "").ToLowerInvariant();
        return ext is ".jpg" or ".jpeg" or ".png" or ".webp" or ".bmp" or ".gif";
    }

    /// <summary>
    /// Resets every pending-attachment field and hides the preview. The thumbnail is cleared too,
    /// so it cannot carry over to the next file.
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

    private void OnRemoveAttachmentClicked(object sender, EventArgs e) => ClearAttachment();

    /// <summary>
    /// Shows the subscription-expired modal at most once at a time, and returns whether the user
    /// completed it. If the modal is already open, it returns false at once.
    /// </summary>
    private async Task<bool> ShowSubscriptionModalAsync()
    {
        if (_isModalChatOpen) return false;
        _isModalChatOpen = true;


        try
        {
            var tcs = new TaskCompletionSource<bool>();
            var modal = new SubscriptionExpiredModal();
            modal.SetCompletionSource(tcs);

            // Closing the modal without a result counts as false, so the await below always
            // finishes.
            modal.Disappearing += (s, e) =>
            {
                if (!tcs.Task.IsCompleted)
                    tcs.TrySetResult(false);
            };

            await Navigation.PushModalAsync(modal, false);
            var result = await tcs.Task;

            // A positive result refreshes the user data so the new subscription state is loaded.
            if (result)
            {
                await _authManager.GetUserData();
            }

            return result;
        }
        finally
        {
            // The guard is reset even if navigation or the refresh throws, so the modal can be
            // shown again later.
            _isModalChatOpen = false;
        }
    }

    /// <summary>
    /// Groups space-separated words into chunks whose UTF-8 size stays within maxByteLength. For
    /// example, with a limit of 10, "hello world again" gives "hello", "world" and "again". A
    /// single word larger than the limit is not split and becomes its own chunk.
    /// </summary>
    private List<string> SplitMessageForRSARespectingWords(string message, int maxByteLength)
    {
        var chunks = new List<string>();
        var words = message.Split(' ');
        var current = new System.Text.StringBuilder();

        foreach (var word in words)
        {
            if (current.Length > 0)
                current.Append(' ');

            current.Append(word);

            if (System.Text.Encoding.UTF8.GetBytes(current.ToString()).Length > maxByteLength)
            {
                // Removes the word just added and the space before it. For the first word there is
                // no space, so the result would be -1 and is clamped to 0.
                current.Length = Math.Max(0, current.Length - (word.Length + 1));
                if (current.Length > 0)
                {
                    chunks.Add(current.ToString());
                    current.Clear();
                }
                current.Append(word);
            }
        }

        if (current.Length > 0)
            chunks.Add(current.ToString());

        return chunks;
    }

    /// <summary>
    /// Reports whether decoding the byte range as UTF-8 finishes without an exception. The decoded
    /// text is thrown away.
    /// </summary>
    private bool IsValidUtf8Chunk(byte[] data, int offset, int length)
    {
        try
        {
            _ = new System.Text.UTF8Encoding(false, true).GetString(data, offset, length);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Keeps the entry within 720 UTF-8 bytes and updates the counter. Multi-byte characters count
    /// by their encoded size, so 400 "é" characters (800 bytes) are cut to 360.
    /// </summary>
    private void OnMessageEntryTextChanged(object sender, TextChangedEventArgs e)
    {
        string newText = e.NewTextValue;
        int realBytes = System.Text.Encoding.UTF8.GetByteCount(newText);

        if (realBytes > 720)
        {
            string trimmed = TrimToUtf8ByteLimit(newText, 720);

            // The handler is detached while the trimmed text is written back, so that the write
            // does not start this handler again.
            MessageEntry.TextChanged -= OnMessageEntryTextChanged;
            MessageEntry.Text = trimmed;
            MessageEntry.TextChanged += OnMessageEntryTextChanged;

            realBytes = System.Text.Encoding.UTF8.GetByteCount(trimmed);
        }

        ByteCounterLabel.Text = $"{realBytes} / {720}";
    }

    /// <summary>
    /// Adds characters one at a time while the running byte total stays within maxBytes. It stops
    /// at the first character that does not fit instead of skipping it.
    /// </summary>
    private string TrimToUtf8ByteLimit(string text, int maxBytes)
    {
        var sb = new System.Text.StringBuilder();
        int byteCount = 0;

        for (int i = 0; i < text.Length; i++)
        {
            string unit = char.IsHighSurrogate(text[i]) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1])
                ? text.Substring(i++, 2)
                : text[i].ToString();
            int charBytes = System.Text.Encoding.UTF8.GetByteCount(unit);
            if (byteCount + charBytes > maxBytes)
                break;

            sb.Append(unit);
            byteCount += charBytes;
        }

        return sb.ToString();
    }

    /// <summary>
    /// Starts an outgoing audio call to the other member of the chat. If the current user started
    /// the chat, the recipient is called, otherwise the initiator. The other user's username is
    /// stored in the call settings before going to CallPage.
    /// </summary>
    private async void CallFriend(object sender, EventArgs e)
    {
        try
        {
            if (Terminus.Settings.Settings.UserSettings.Instance?.CURRENT_USER_ID == this.Chat.RealInitiatorId)
            {
                var User = await _userManager.FindUserById(this.Chat.RealRecipientId!.Value);
                var username = User.UserName;
                var name = User.FullName;

                Terminus.Settings.Settings.CallSettings.Instance.CURRENT_CALL_USER_USERNAME = username;

                // The display name is escaped for the query string.
                await Shell.Current.GoToAsync($"/CallPage?type=outgoing&callType=audio&username={username}&name={Uri.EscapeDataString(name)}");
            }

            else
            {
                var User = await _userManager.FindUserById(this.Chat.RealInitiatorId!.Value);
                var username = User.UserName;
                var name = User.FullName;

                Terminus.Settings.Settings.CallSettings.Instance.CURRENT_CALL_USER_USERNAME = username;

                await Shell.Current.GoToAsync($"/CallPage?type=outgoing&callType=audio&username={username}&name={Uri.EscapeDataString(name)}");
            }
        }

        catch (Exception ex)
        {
            await _slackLogger.LogAsync("Error on call friend: " + ex.Message);
        }
    }


    /// <summary>
    /// Runs the alert on the main thread, and does nothing if the page has no handler or is not
    /// loaded, so a popup is never shown on a detached page.
    /// </summary>
    private Task ShowPopupOnUIAsync(string title, string message)
    {
        return MainThread.InvokeOnMainThreadAsync(async () =>
        {
            if (this.Handler == null || !this.IsLoaded)
                return;

            await AlertModal.ShowAsync(this, title, message, "OK", "Cancel");
        });
    }

    /// <summary>
    /// The same as CallFriend, but it requests a video call.
    /// </summary>
    private async void CallFriendVideo(object sender, EventArgs e)
    {
        try
        {
            if (Terminus.Settings.Settings.UserSettings.Instance?.CURRENT_USER_ID == this.Chat.RealInitiatorId)
            {
                var User = await _userManager.FindUserById(this.Chat.RealRecipientId!.Value);
                var username = User.UserName;
                var name = User.FullName;

                Terminus.Settings.Settings.CallSettings.Instance.CURRENT_CALL_USER_USERNAME = username;

                await Shell.Current.GoToAsync($"/CallPage?type=outgoing&callType=video&username={username}&name={Uri.EscapeDataString(name)}");
            }
            else
            {
                var User = await _userManager.FindUserById(this.Chat.RealInitiatorId!.Value);
                var username = User.UserName;
                var name = User.FullName;

                Terminus.Settings.Settings.CallSettings.Instance.CURRENT_CALL_USER_USERNAME = username;

                await Shell.Current.GoToAsync($"/CallPage?type=outgoing&callType=video&username={username}&name={Uri.EscapeDataString(name)}");
            }
        }
        catch (Exception ex)
        {
            await _slackLogger.LogAsync("Error on call friend: " + ex.Message);
        }
    }

    private async void OnBackClicked(object sender, EventArgs e)
    {
        await Shell.Current.GoToAsync("//ChatsPage");
    }

    /// <summary>
    /// Asks for confirmation, deletes the message on the server, then removes it from the list. The
    /// local item is removed only after the server call returns.
    /// </summary>
    private async void OnSwipeDelete(object sender, EventArgs e)
    {
        if (sender is SwipeItemView siv && siv.CommandParameter is MessageViewModel vm)
        {
            var msg = vm.Model;

            var restore = await AlertModal.ShowAsync(this, "Delete message", "Are you sure you want to delete this message?", "Delete", "Cancel");

            if (!restore)
            {
                return;
            }

            await _centralHub.Removal.DeletePrivateChatMessage(msg.ChatId, msg.Id);

            Messages.Remove(vm);

            // 2) визуально закрыть "свайпаемую" строку
            if (siv.Parent is SwipeItems items && items.Parent is SwipeView swipeView)
                swipeView.Close(animated: true);

        }
    }

    /// <summary>
    /// Reads the navigation parameters. A missing or non-Guid chatId is logged and leaves ChatId
    /// unchanged. The name is URL-unescaped. Logging is fire-and-forget, so a logger failure does
    /// not block navigation.
    /// </summary>
    public void ApplyQueryAttributes(IDictionary<string, object> query)
    {
        if (query.TryGetValue("chatId", out var chatIdObj) &&
            Guid.TryParse(chatIdObj?.ToString(), out var id))
        {
            ChatId = id;
        }
        else
        {
            _ = _slackLogger.LogAsync("ChatId parameter is missing or invalid.");
        }

        if (query.TryGetValue("name", out var nameObj))
            RecipientName = Uri.UnescapeDataString(nameObj?.ToString());
        else
            _ = _slackLogger.LogAsync("Name parameter is missing.");
    }

    /// <summary>
    /// This hides the inherited PropertyChanged event. OnPropertyChanged raises the event declared
    /// here.
    /// </summary>
    public new event PropertyChangedEventHandler? PropertyChanged;

    protected virtual async void OnPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Cancels the attachment download in progress. EnsureAttachmentLocalAsync checks this token
    /// between its steps.
    /// </summary>
    private void OnCancelOpenAttachment(object? sender, EventArgs e)
    {
        _openAttachmentCts?.Cancel();
    }

    /// <summary>
    /// Hands an existing file to the operating system's default app. A missing path or a launcher
    /// error is shown as a popup instead of being thrown.
    /// </summary>
    private async Task OpenIfExistsAsync(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !System.IO.File.Exists(path))
        {
            await ShowPopupOnUIAsync("Error", "Failed to restore the file.");
            return;
        }

        try
        {
            await Launcher.OpenAsync(new OpenFileRequest
            {
                File = new ReadOnlyFile(path)
            });
        }
        catch (Exception e)
        {
            await ShowPopupOnUIAsync("Error", $"Cannot open file: {e.Message}");
        }
    }

    private async void OnHeaderChatVariationsClicked(object sender, EventArgs e)
    {
        HeaderMenuOverlay.IsVisible = false;
        await Microsoft.Maui.Controls.Shell.Current.GoToAsync($"/PrivateChatDevicesPage?chatId={this.Chat.Id}", animate: true);
    }

    /// <summary>
    /// After confirmation, deletes all messages on the server, then empties the local list and
    /// raises a change notification for Messages.
    /// </summary>
    private async void OnHeaderClearChatClicked(object sender, EventArgs e)
    {
        HeaderMenuOverlay.IsVisible = false;
        if (!await AlertModal.ShowAsync(this, "Clear chat", "Are you sure you want to delete all messages in this chat?", "Clear", "Cancel"))
        {
            return;
        }

        await _centralHub.Removal.DeletePrivateChatMessages(this.Chat.Id);

        Messages.Clear();

        OnPropertyChanged("Messages");
    }

    private void OnHeaderMenuClicked(object sender, EventArgs e)
    {
        HeaderMenuOverlay.IsVisible = !HeaderMenuOverlay.IsVisible;
    }

    private void OnHeaderMenuBackgroundTapped(object sender, EventArgs e)
    {
        HeaderMenuOverlay.IsVisible = false;
    }

    /// <summary>
    /// Deletes the chat on the server after confirmation, then leaves the page, since it no longer
    /// has a chat to show.
    /// </summary>
    private async void OnHeaderDeleteChatClicked(object sender, EventArgs e)
    {
        HeaderMenuOverlay.IsVisible = false;
        var restore = await AlertModal.ShowAsync(this, "Delete chat", "Are you sure you want to delete this chat? This cannot be undone.", "Delete", "Cancel");
        if (!restore)
        {
            return;
        }
        await _centralHub.Removal.DeletePrivateChat(this.Chat.Id);

        await this.Navigation.PopAsync();
    }

    /// <summary>
    /// Returns a local path to the decrypted attachment, or null if there is no attachment, the
    /// encrypted data is incomplete or the restore fails. Cancellation is thrown to the caller. In
    /// both failure cases any partly written file is deleted.
    /// </summary>
    private async Task<string?> EnsureAttachmentLocalAsync(PrivateMessage message, CancellationToken ct = default)
    {
        var att = message.Attachment;
        if (att == null) return null;

        // A copy that was restored earlier is reused while the file still exists on disk.
        if (!string.IsNullOrWhiteSpace(att.LocalFilePath) && System.IO.File.Exists(att.LocalFilePath))
            return att.LocalFilePath;

        if (string.IsNullOrWhiteSpace(att.EncryptedFileUrl) ||
            string.IsNullOrWhiteSpace(att.EncryptedFileKey) ||
            string.IsNullOrWhiteSpace(att.EncryptedFileIV))
            return null;

        string? targetPath = null;

        try
        {
            ct.ThrowIfCancellationRequested();
            var folder = System.IO.Path.Combine(FileSystem.CacheDirectory, "ChatFiles", message.ChatId.ToString());
            Directory.CreateDirectory(folder);

            // GetFileName drops any directory part of the supplied name, e.g. "../../x.txt"
            // becomes "x.txt". Empty, "." or ".." names are replaced by a GUID with a guessed
            // extension.
            var suppliedName = System.IO.Path.GetFileName(att.FileName ?? string.Empty);
            var fileName = string.IsNullOrWhiteSpace(suppliedName) || suppliedName is "." or ".."
                ? $"{Guid.NewGuid():N}{GuessExtension(att.FileType)}"
                : $"{message.Id}_{suppliedName}";

            // Second check on the path: the full path must still start with the folder root plus a
            // separator, otherwise a GUID name is used. Adding the separator stops a sibling
            // folder whose name starts with the chat id from passing the check.
            var folderRoot = System.IO.Path.GetFullPath(folder);
            if (!folderRoot.EndsWith(System.IO.Path.DirectorySeparatorChar))
                folderRoot += System.IO.Path.DirectorySeparatorChar;
            var candidatePath = System.IO.Path.GetFullPath(System.IO.Path.Combine(folderRoot, fileName));
            if (!candidatePath.StartsWith(folderRoot, StringComparison.Ordinal))
                candidatePath = System.IO.Path.Combine(folderRoot, $"{Guid.NewGuid():N}{GuessExtension(att.FileType)}");

            targetPath = candidatePath;

            ct.ThrowIfCancellationRequested();
            // The private key is stored under the chat id. The file's key and IV are encrypted
            // with it, and both are decrypted on the thread pool.
            var privateKey = await SecureStorage.GetAsync(message.ChatId.ToString()).ConfigureAwait(false);

            ct.ThrowIfCancellationRequested();
            byte[] aesKey = await Task.Run(async () =>
                await _messageEncryption.DecryptBytesWithPrivateKeyAsync(privateKey!, att.EncryptedFileKey!).ConfigureAwait(false), ct).ConfigureAwait(false);

            ct.ThrowIfCancellationRequested();
            byte[] aesIv = await Task.Run(async () =>
                await _messageEncryption.DecryptBytesWithPrivateKeyAsync(privateKey!, att.EncryptedFileIV!).ConfigureAwait(false), ct).ConfigureAwait(false);

            ct.ThrowIfCancellationRequested();
            // The infinite timeout means only the cancellation token can stop a slow download.
            // Reading from headers lets the body be streamed rather than buffered.
            using var http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
            using var resp = await http.GetAsync(
                $"{Settings.Settings.GlobalSettings.Instance.FILES_SERVER_URL}{att.EncryptedFileUrl}", HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            resp.EnsureSuccessStatusCode();

            ct.ThrowIfCancellationRequested();
            UpdateBusy("Decrypting attachment…");
            // The response stream is decrypted straight into the target file, so the plaintext is
            // written only to the cache folder.
            await using (var net = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false))
            await using (var file = System.IO.File.Create(targetPath))
            {
                await _encryptionService.DecryptFileAsync(net, file, aesKey, aesIv, ct).ConfigureAwait(false);
            }

            UpdateBusy("Opening attachment…");

            ct.ThrowIfCancellationRequested();
            // Records the path so the next call takes the early return above.
            // TryUpdateAttachmentLocalPathAsync receives the attachment and is not awaited.
            att.LocalFilePath = targetPath;
            TryUpdateAttachmentLocalPathAsync(att);

            return targetPath;
        }

        catch (OperationCanceledException)
        {
            try { if (!string.IsNullOrWhiteSpace(targetPath) && System.IO.File.Exists(targetPath)) System.IO.File.Delete(targetPath); } catch { }
            throw;
        }
        catch (Exception ex)
        {
            await _slackLogger.LogAsync("Attachment restore failed: " + ex.Message);
            try { if (!string.IsNullOrWhiteSpace(targetPath) && System.IO.File.Exists(targetPath)) System.IO.File.Delete(targetPath); } catch { }
            return null;
        }
    }
}
