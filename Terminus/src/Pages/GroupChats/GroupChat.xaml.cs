/*
 * Runs one group chat screen: it loads the chat's message history in pages of 20 into the bound
 * Messages collection and applies live updates that arrive through the hub and notification
 * subscriptions. OnAppearing registers those subscriptions and OnDisappearing removes the same
 * keys. OnDisappearing also clears the list and the paging flags, so the next appearance rebuilds
 * everything from the chat manager. The header menu sends clear and delete requests through the
 * hub's removal channel. Attaching a file goes through these steps: pick it, classify it by MIME
 * type or extension, check its size against a per-kind limit, copy it into a per-chat cache
 * folder, and for images build a thumbnail.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using SkiaSharp;
using Terminus.BLL.Interfaces;
using Terminus.BLL.Interfaces.Encryption;
using Terminus.DAL.Models.App.Enums;
using Terminus.DAL.Models.DataBaseModels.Chats.GroupChats;
using Terminus.DAL.Models.LocalModels.MessageStatus;
using Terminus.DAL.Models.LocalModels.ViewModels.GroupChat;
using Terminus.Pages.Modals;

namespace Terminus.Pages.GroupChats;

public partial class GroupChatPage : ContentPage, IQueryAttributable, INotifyPropertyChanged
{
    #region FIELDS

    //Private


    private string _name;

    //Services
    private readonly ISlackLogger _slackLogger;
    /// <summary>
    /// Hub client whose GroupChats and Removal channels deliver live group events and also carry
    /// the delete requests for messages and whole chats.
    /// </summary>
    private readonly ICentralHubClient _centralHub;
    /// <summary>
    /// Source of the chat record and of paged message history; the init, paging and invite-refresh
    /// paths all read from it.
    /// </summary>
    private readonly IGroupChatManager _chatManager;
    private readonly IUserManager _userManager;
    private readonly IAuthManager _authManager;
    private readonly IMessageEncryption _messageEncryption;
    private readonly IEncryptionService _encryptionService;

    /// <summary>
    /// Re-entry guard for ShowSubscriptionModalAsync: while it is true, a second call returns false
    /// at once instead of stacking another modal.
    /// </summary>
    private bool _isModalChatOpen;
    #endregion

    #region INIT

    /// <summary>
    /// Publishes status events under the "events_groupchat_page" key, which OnAppearing routes into
    /// the status bar text.
    /// </summary>
    private readonly INotificationEventService _notificationEventService;

    private Guid ParticipantId { get; set; }

    /// <summary>
    /// Rows requested per history load; a batch shorter than this marks the history as complete,
    /// and the same number caps the retry count of the scroll-settle wait.
    /// </summary>
    private const int PageSize = 20;
    private bool _autoStickToBottom = true;
    /// <summary>
    /// Set once a page comes back short; it blocks further loads until InitializeMessagesList or
    /// OnDisappearing clears it.
    /// </summary>
    private bool _allMessagesLoaded;
    /// <summary>
    /// In-flight flag, so overlapping triggers cannot start two page loads that would read the same
    /// offset and insert duplicate rows.
    /// </summary>
    private bool _isLoadingMessages;

    // --- FIELDS ---
    private string? _attachedFilePath;
    /// <summary>
    /// Original picked name, kept for display; _attachedFilePath points to the cached copy, whose
    /// name carries an extra unique suffix.
    /// </summary>
    private string? _attachedFileName;
    private string? _attachedFileMime;
    /// <summary>
    /// Base64 PNG preview, filled only for images and left null when decoding or resizing fails.
    /// </summary>
    private string? _attachedFileBase64Thumbnail;

    // ---- Size limits per media kind ----
    private const long MAX_IMAGE_BYTES = 10 * 1024 * 1024;   // 10 MB
    /// <summary>
    /// Each limit is compared with the source file's length before copying; for example, 100 * 1024
    /// * 1024 is 104,857,600 bytes.
    /// </summary>
    private const long MAX_VIDEO_BYTES = 100 * 1024 * 1024;  // 100 MB
    private const long MAX_DOCUMENT_BYTES = 25 * 1024 * 1024; // 25 MB

    // ---------- GUARDS ----------
    private bool _openingAttachment;

    // Top-page guard (per page instance)
    private bool _topPageRequested;

    // Track when new messages are inserted to ensure we scroll only to the latest.
    private bool _pendingScrollToBottom;

    // Cancellation token for opening attachments
    private CancellationTokenSource? _openAttachmentCts;

    #endregion

    /// <summary>
    /// Each bindable property here raises change notification only when the value really differs,
    /// so repeated equal assignments cause no extra UI refresh.
    /// </summary>
    public bool IsBusyOverlayVisible
    {
        get => _isBusyOverlayVisible;
        set
        {
            if (_isBusyOverlayVisible != value)
            {
                _isBusyOverlayVisible = value;
                OnPropertyChanged(nameof(IsBusyOverlayVisible));
            }
        }
    }

    public string BusyMessage
    {
        get => _busyMessage;
        set
        {
            if (_busyMessage != value)
            {
                _busyMessage = value;
                OnPropertyChanged(nameof(BusyMessage));
            }
        }
    }

    /// <summary>
    /// Replaced wholesale on the first page and on reinitialization; every replacement is followed
    /// by OnPropertyChanged so the view rebinds to the new instance.
    /// </summary>
    public ObservableCollection<GroupMessageViewModel> Messages { get; set; }

    private bool _isBusyOverlayVisible;
    private string _busyMessage = "Please wait…";
    private string _statusBarTextValue;
    public string StatusBarTextValue
    {
        get => _statusBarTextValue;
        set
        {
            if (_statusBarTextValue != value)
            {
                _statusBarTextValue = value;
                OnPropertyChanged(nameof(StatusBarTextValue));
            }
        }
    }

    public GroupChat? Chat { get; set; }

    public string Name
    {
        get => _name;
        set
        {
            if (_name != value)
            {
                _name = value;
                OnPropertyChanged(nameof(Name));
            }
        }
    }

    /// <summary>
    /// Chat whose record and messages this page queries; only this class can set it, while hub
    /// deletes and the cache folder use Chat.Id instead.
    /// </summary>
    public Guid ChatId { get; private set; }

    /// <summary>
    /// Only prefixes the value; the constructor's call, for instance, yields "System status:
    /// Silent. Safe. Terminus.".
    /// </summary>
    private async Task ChangeSystemStatus(object obj)
    {
        StatusBarTextValue = $"System status: {obj}";
    }

    public GroupChatPage(IEncryptionService encryptionService, IAuthManager authManager, ISlackLogger slackLogger, ICentralHubClient centralHub, IGroupChatManager chatManager, IUserManager userManager, INotificationEventService notificationEventService, IMessageEncryption messageEncryption)
    {
        InitializeComponent();
        // The page is its own binding source, so XAML bindings resolve against Messages, Name,
        // StatusBarTextValue and the busy-overlay properties.
        BindingContext = this;

        // KeepLastItemInView keeps the newest item visible as items are added at the end; older
        // pages inserted at the top rely instead on the anchor scroll in LoadMoreMessagesAsync.
        MessagesCollectionView.ItemsUpdatingScrollMode = ItemsUpdatingScrollMode.KeepLastItemInView;
        MessagesCollectionView.Loaded += MessagesCollectionView_OnLoaded;
        MessagesCollectionView.SizeChanged += MessagesCollectionView_OnSizeChanged;

        MessagesCollectionView.Scrolled += OnMessagesScrolled;

        _slackLogger = slackLogger;

        _messageEncryption = messageEncryption;
        _centralHub = centralHub;
        _notificationEventService = notificationEventService;
        _chatManager = chatManager;
        _userManager = userManager;
        _encryptionService = encryptionService;
        _authManager = authManager;
        MessageEntry.Text = "";
        ChangeSystemStatus("Silent. Safe. Terminus.");
    }

    private void MessagesCollectionView_OnLoaded(object? sender, EventArgs e)
    {
        TryScrollPendingToBottom();
    }
    private async void MessagesCollectionView_OnSizeChanged(object? sender, EventArgs e)
    {
        TryScrollPendingToBottom();
    }

    /// <summary>
    /// Loaded and SizeChanged both funnel here, because a scroll issued before the view has a size
    /// may not take effect; while _pendingScrollToBottom is set, each such event retries the scroll
    /// to the last message.
    /// </summary>
    private void TryScrollPendingToBottom()
    {
        if (_pendingScrollToBottom)
        {
            ScrollToLastMessage();
        }
    }
    private bool _initialized = false;
    protected override async void OnAppearing()
    {
        base.OnAppearing();

        // Loading runs once per appearance cycle; OnDisappearing clears _initialized, so returning
        // to the page reloads from scratch.
        if (!_initialized)
        {
            _initialized = true;
            await InitializeMessagesList();
        }

        // Eight subscriptions are made on every appearance, and OnDisappearing removes the same
        // eight keys. Both status keys share UpdateMessageStatus, while "groupMessages" triggers a
        // full list refresh rather than an incremental add.
        _centralHub.GroupChats.Subscribe("groupMessages", async obj => await UpdateMessagesList());
        _centralHub.GroupChats.Subscribe("groupMessages_add", async obj => await AddMessageToList(obj));
        _centralHub.Removal.Subscribe("groupMessages_remove", async obj => await RemoveMessage(obj));
        _centralHub.GroupChats.Subscribe("groupMessages_add_list", async obj => await AddListMessagesToList(obj));
        _centralHub.GroupChats.Subscribe("groupMessages_status", async obj => await UpdateMessageStatus(obj));
        _centralHub.GroupChats.Subscribe("groupChatsInvite", async obj => await UpdateChat());
        _centralHub.Removal.Subscribe("groupRMessages_status", async obj => await UpdateMessageStatus(obj));
        _notificationEventService.Subscribe("events_groupchat_page", async obj => await ChangeSystemStatus(obj));
        
    }

    // (Optional safety)
    private async void MessageEntry_Focused(object sender, FocusEventArgs e)
    {
        ScrollToLastMessage();
    }

    protected override async void OnDisappearing()
    {
        base.OnDisappearing();

        _centralHub.GroupChats.Unsubscribe("groupMessages");
        _centralHub.GroupChats.Unsubscribe("groupChatsInvite");
        _centralHub.GroupChats.Unsubscribe("groupMessages_add");
        _centralHub.GroupChats.Unsubscribe("groupMessages_add_list");
        _centralHub.GroupChats.Unsubscribe("groupMessages_status");
        _centralHub.Removal.Unsubscribe("groupMessages_remove");
        _centralHub.Removal.Unsubscribe("groupRMessages_status");
        _notificationEventService.Unsubscribe("events_groupchat_page");

        // Cancel any ongoing open-attachment operation, if still active
        _openAttachmentCts?.Cancel();
        // The source is cancelled before it is disposed and then set to null, so no later code
        // touches a disposed source; clearing _openingAttachment stops a stale guard from blocking
        // the next open.
        _openAttachmentCts?.Dispose();
        _openAttachmentCts = null;
        _openingAttachment = false;
        ClearAttachment();

        // Destroy / stop everything
        if (Messages != null)
        {
            // Clearing the list together with the flag resets below returns the page to its
            // pre-load state.
            Messages.Clear();              // stop any UI updates
            OnPropertyChanged(nameof(Messages));
        }

        _allMessagesLoaded = false;
        _isLoadingMessages = false;
        _autoStickToBottom = true;
        _initialized = false;
    }

    private async Task UpdateMessageStatus(object obj)
    {
        try
        {
            if (obj is not MessageStatusUpdate update)
                return;

            // Only messages in the currently loaded window can match; updates for older rows that
            // are not loaded are dropped without effect. The status is changed in place on the
            // view model's Model.
            GroupMessageViewModel? message = Messages.FirstOrDefault(m => m.Model.Id == update.MessageId);
            if (message != null)
                message.Model.StateStatus = update.Status;
        }
        catch (Exception ex)
        {
            // Errors are logged and not rethrown, since this runs inside hub callbacks.
            await _slackLogger.LogAsync($"Failed to update group message status: {ex.Message}");
        }
    }
    private void OnHeaderMenuClicked(object sender, EventArgs e)
    {
        HeaderMenuOverlay.IsVisible = !HeaderMenuOverlay.IsVisible;
    }

    private void OnHeaderMenuBackgroundTapped(object sender, EventArgs e)
    {
        HeaderMenuOverlay.IsVisible = false;
    }

    private async void OnHeaderClearChatClicked(object sender, EventArgs e)
    {
        HeaderMenuOverlay.IsVisible = false;

        var confirmed = await AlertModal.ShowAsync(
            this,
            "Clear chat",
            "Are you sure you want to delete all messages in this group chat?",
            "Clear",
            "Cancel");

        if (!confirmed)
            return;

        // Chat! requires the chat to be loaded. The local list is cleared only after the hub
        // deletion completes.
        await _centralHub.Removal.DeleteGroupChatMessages(Chat!.Id);
        Messages.Clear();
        OnPropertyChanged(nameof(Messages));
    }

    private async void OnHeaderDeleteChatClicked(object sender, EventArgs e)
    {
        HeaderMenuOverlay.IsVisible = false;

        var confirmed = await AlertModal.ShowAsync(
            this,
            "Delete chat",
            "Are you sure you want to delete this group chat? This cannot be undone.",
            "Delete",
            "Cancel");

        if (!confirmed)
            return;

        // The page is popped only after the hub call returns, so navigation back happens once the
        // delete request has finished.
        await _centralHub.Removal.DeleteGroupChat(Chat!.Id);
        await Navigation.PopAsync();
    }

    private async Task InitializeMessagesList()
    {
        try
        {
            // When no record is found, nothing is loaded and Messages keeps whatever it held
            // before.
            GroupChat? chat = await _chatManager.GetChatAsync(ChatId);

            if (chat is not null)
            {
                Chat = chat;
                _allMessagesLoaded = false;
                _isLoadingMessages = false;
                _autoStickToBottom = true;
                // A new empty collection makes LoadMoreMessagesAsync take its first-page branch,
                // because the Count is 0.
                Messages = new ObservableCollection<GroupMessageViewModel>();

                Name = Chat.Name;
                OnPropertyChanged(nameof(Messages));
                await LoadMoreMessagesAsync();
                ScrollToLastMessage();
            }
            else
                _ = _slackLogger.LogAsync("Error getting group chat from database.");
        }
        catch (Exception e)
        {
            _ = _slackLogger.LogAsync($"Error initializing group messages list: {e.Message}");
        }
    }

    private async Task LoadMoreMessagesAsync(GroupMessageViewModel? anchorMessage = null)
    {

        // A call made during a load, or after the history is exhausted, returns immediately
        // without querying.
        if (_isLoadingMessages || _allMessagesLoaded)
            return;
        // The offset is Messages.Count, so each call asks for the rows after those already held:
        // with 40 loaded, it requests offset 40 with count 20. If 12 come back, _allMessagesLoaded
        // is set; if exactly 20 come back, the next call gets 0 and sets it then.
        _isLoadingMessages = true;
        try
        {
            // Offset is the number of messages we already have loaded.
            int offset = Messages.Count;

            // Ask manager for the next page of messages in this chat.
            List<GroupChatMessage> batch =
                await _chatManager.GetMessagesForChatAsync(ChatId, offset, PageSize);

            // If we got fewer than a full page -> no more history on the server/local DB.
            if (batch.Count < PageSize)
                _allMessagesLoaded = true;

            // Nothing to add -> just exit.
            if (batch.Count == 0)
                return;

            // First page: seed the collection directly (no need to remember a scroll anchor).
            if (Messages == null || Messages.Count == 0)
            {
                // The first page is used in the order the manager returns it, and
                // _pendingScrollToBottom lets the later Loaded or SizeChanged events finish the
                // scroll to the end.
                Messages = new ObservableCollection<GroupMessageViewModel>(
                             batch.Select(m => new GroupMessageViewModel(m)));
                OnPropertyChanged(nameof(Messages));
                _pendingScrollToBottom = true;
                TryScrollPendingToBottom();
                return;
            }

            // Load older page: prepend in chronological order so
            // the overall list remains ordered oldest -> newest.
            for (int i = batch.Count - 1; i >= 0; i--)
            {
                // Walking the batch backwards while inserting at index 0 keeps the batch's own
                // order: for batch [A, B, C], inserting C, then B, then A yields [A, B, C,
                // ...existing].
                var model = batch[i];
                Messages.Insert(0, new GroupMessageViewModel(model));
            }

            // After prepending older messages, ensure the scroll position is adjusted
            // so the user doesn't hit the "top" flag again immediately.
            if (anchorMessage is not null && MessagesCollectionView is not null)
            {
                // This step waits until the view has a handler, is loaded and has a height,
                // polling up to 20 times at 15 ms, which is about 300 ms at most.
                await MainThread.InvokeOnMainThreadAsync(async () =>
                {
                    // Wait a short period for the handler/items to settle
                    for (int attempts = 0; (MessagesCollectionView.Handler is null || !MessagesCollectionView.IsLoaded || MessagesCollectionView.Height <= 0) && attempts < PageSize; attempts++)
                    {
                        await Task.Delay(15);
                    }

                    // If the view still is not ready, the anchor scroll is skipped and the list
                    // stays wherever the insert left it.
                    if (MessagesCollectionView.Handler is null || !MessagesCollectionView.IsLoaded)
                        return;

                    // Pinning the former top item to the start keeps the reader's place, instead
                    // of leaving the view at the new top where another page load would trigger at
                    // once.
                    MessagesCollectionView.ScrollTo(anchorMessage, position: ScrollToPosition.Start, animate: false);
                });
            }
        }
        catch (Exception e)
        {
            await _slackLogger.LogAsync($"Error loading more messages: {e.Message}");
        }
        finally
        {
            // Done loading, allow next page triggers.
            _isLoadingMessages = false;
        }
    }
    /// <summary>
    /// The method returns true only when the modal completes its source with true; in that case
    /// user data is refreshed before returning.
    /// </summary>
    private async Task<bool> ShowSubscriptionModalAsync()
    {
        if (_isModalChatOpen)
            return false;

        _isModalChatOpen = true;
        try
        {
            var tcs = new TaskCompletionSource<bool>();

            var modal = new SubscriptionExpiredModal();
            modal.SetCompletionSource(tcs);

            // This is a backstop: if the modal closes without setting a result, the await below
            // resolves to false instead of hanging.
            modal.Disappearing += (s, e) =>
            {
                if (!tcs.Task.IsCompleted)
                    tcs.TrySetResult(false);
            };

            // The modal is pushed on the application's main page navigation, not this page's, and
            // without animation.
            await Application.Current.MainPage.Navigation.PushModalAsync(modal, false);

            var result = await tcs.Task;
            if (result)
                await _authManager.GetUserData();

            return result;
        }
        finally
        {
            // The flag is reset in finally, so a failed push or an exception still allows the
            // modal to open again later.
            _isModalChatOpen = false;
        }
    }
    private bool _isModalChatInviteOpen;

    private async Task UpdateChat()
    {
        // Triggered by invite events; a null result leaves the current Chat unchanged.
        var chat = await _chatManager.GetChatAsync(ChatId);

        if (chat is not null)
            Chat = chat;
    }
    // Helpers for file attachment

    private async void OnAttachFileClicked(object sender, EventArgs e)
    {
        try
        {
            var options = new PickOptions
            {
                PickerTitle = "Choose a file",
                FileTypes = GetAllowedFileTypes()
            };

            // A null result means the user cancelled the picker.
            var result = await FilePicker.PickAsync(options);
            if (result is null)
                return;

            var kind = GetAttachmentKind(result.ContentType, result.FileName);
            if (kind == AttachmentKind.Other)
            {
                await _slackLogger.LogAsync("Unsupported file type.");
                await ShowPopupOnUIAsync("Unsupported file", "Please choose an image, video, or document.");
                return;
            }

            long maxBytes = kind switch
            {
                AttachmentKind.Image => MAX_IMAGE_BYTES,
                AttachmentKind.Video => MAX_VIDEO_BYTES,
                AttachmentKind.Document => MAX_DOCUMENT_BYTES,
                _ => MAX_DOCUMENT_BYTES
            };

            // Copies are grouped per chat under the app cache, in ChatFiles/<chat id>/.
            var chatFilesDir = Path.Combine(FileSystem.CacheDirectory, "ChatFiles", Chat!.Id.ToString());
            Directory.CreateDirectory(chatFilesDir);

            var ext = Path.GetExtension(result.FileName);
            // The GUID suffix avoids name clashes: "report.pdf" becomes "report_<32 hex
            // digits>.pdf".
            var fileName = $"{Path.GetFileNameWithoutExtension(result.FileName)}_{Guid.NewGuid():N}{ext}";
            var destPath = Path.Combine(chatFilesDir, fileName);

            // A file system path is needed to read the size; without one the attachment is refused
            // with an error alert.
            var sizeKnown = result.FullPath;
            if (!string.IsNullOrEmpty(sizeKnown))
            {
                var info = new FileInfo(sizeKnown);
                if (info.Length > maxBytes)
                {
                    await DisplayAlert("File too large",
                        $"Selected {(kind == AttachmentKind.Video ? "video" : kind == AttachmentKind.Image ? "image" : "document")} exceeds the limit of {FormatBytes(maxBytes)}.",
                        "OK");
                    return;
                }

                // The size check passed, so the source is copied before any thumbnail work, and
                // the thumbnail is then built from the copy.
                File.Copy(sizeKnown, destPath, overwrite: true);
                _attachedFileBase64Thumbnail = null;
                if (kind == AttachmentKind.Image)
                {
                    try
                    {
                        using var fs = File.OpenRead(destPath);
                        // The thumbnail is a 256x256 square; a failure here leaves it null but
                        // does not cancel the attachment.
                        _attachedFileBase64Thumbnail = await ResizeAndConvertToBase64Async(fs, 256, 256);
                    }
                    catch (Exception ex)
                    {
                        _attachedFileBase64Thumbnail = null;
                        await _slackLogger.LogAsync($"Thumbnail generation failed: {ex.Message}");
                    }
                }
            }
            else
            {
                await DisplayAlert("Error", "Failed to access selected file.", "OK");
                return;
            }

            // The extension is used only when the picker supplied no content type.
            _attachedFileMime = !string.IsNullOrWhiteSpace(result.ContentType)
                ? result.ContentType
                : GuessMimeByExtension(ext);

            _attachedFileName = result.FileName;
            _attachedFilePath = destPath;

            // The attached state is complete only at this point; any earlier return leaves the
            // previous attachment fields as they were.
            AttachmentPreview.IsVisible = true;
            AttachmentFileNameLabel.Text = _attachedFileName;
        }
        catch (Exception ex)
        {
            await _slackLogger.LogAsync($"File pick error: {ex.Message}");
            await ShowPopupOnUIAsync("Error", "Failed to attach the file.");
        }
    }

    private Task ShowPopupOnUIAsync(string title, string message) =>
       MainThread.InvokeOnMainThreadAsync(async () =>
       {
           // A popup is skipped when the page has no handler or is not loaded, for example after
           // it has been navigated away from.
           if (Handler is null || !IsLoaded)
               return;

           await AlertModal.ShowAsync(this, title, message, "OK", "Cancel");
       });

    /// <summary>
    /// Each platform is filtered in its own vocabulary: MIME types on Android, uniform type
    /// identifiers on iOS, extensions on WinUI, and any file on Tizen.
    /// </summary>
    private static FilePickerFileType GetAllowedFileTypes()
    {
        // Platforms may ignore unknown entries.
        return new FilePickerFileType(new Dictionary<DevicePlatform, IEnumerable<string>>
    {
        { DevicePlatform.Android, new[] { "image/*", "video/*", "application/pdf", "text/plain", "application/msword", "application/vnd.openxmlformats-officedocument.wordprocessingml.document", "application/vnd.ms-excel", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", "application/vnd.ms-powerpoint", "application/vnd.openxmlformats-officedocument.presentationml.presentation" } },
        { DevicePlatform.iOS, new[] { "public.image", "public.movie", "com.adobe.pdf", "public.plain-text", "com.microsoft.word.doc", "org.openxmlformats.wordprocessingml.document", "com.microsoft.excel.xls", "org.openxmlformats.spreadsheetml.sheet", "com.microsoft.powerpoint.ppt", "org.openxmlformats.presentationml.presentation" } },
        { DevicePlatform.WinUI, new[] { ".jpg", ".jpeg", ".png", ".bmp", ".gif", ".webp", ".mp4", ".mov", ".m4v", ".avi", ".mkv", ".pdf", ".txt", ".doc", ".docx", ".xls", ".xlsx", ".ppt", ".pptx" } },
        { DevicePlatform.Tizen, new[] { "*/*" } }
    });
    }

    private static AttachmentKind GetAttachmentKind(string? mime, string fileName)
    {
        // The extension is lowercased once, so the comparisons below are case-insensitive.
        var ext = (Path.GetExtension(fileName ?? string.Empty) ?? string.Empty).ToLowerInvariant();

        // MIME wins when present and recognized. For "application/octet-stream" with ".mp4", the
        // MIME checks all fail and the extension check returns Video.
        if (!string.IsNullOrWhiteSpace(mime))
        {
            if (mime.StartsWith("image/", StringComparison.OrdinalIgnoreCase))
                return AttachmentKind.Image;
            if (mime.StartsWith("video/", StringComparison.OrdinalIgnoreCase))
                return AttachmentKind.Video;
            if (IsDocMime(mime))
                return AttachmentKind.Document;
        }

        if (ext == ".jpg" || ext == ".jpeg" || ext == ".png" || ext == ".webp" || ext == ".bmp" || ext == ".gif")
            return AttachmentKind.Image;

        if (ext == ".mp4" || ext == ".mov" || ext == ".m4v" || ext == ".avi" || ext == ".mkv")
            return AttachmentKind.Video;

        if (IsDocExt(ext))
            return AttachmentKind.Document;

        return AttachmentKind.Other;
    }

    private static bool IsDocMime(string mime)
    {
        mime = mime.ToLowerInvariant();
        // Prefix checks cover whole families: for example, all three of the docx, xlsx and pptx
        // types start with "application/vnd.openxmlformats-officedocument".
        return mime == "application/pdf"
            || mime == "text/plain"
            || mime.StartsWith("application/msword")
            || mime.StartsWith("application/vnd.openxmlformats-officedocument")
            || mime.StartsWith("application/vnd.ms-excel")
            || mime.StartsWith("application/vnd.ms-powerpoint");
    }

    private static bool IsDocExt(string ext)
    {
        // Exact matches on an extension that is already lowercase and includes the leading dot.
        return ext is ".pdf" or ".txt" or ".doc" or ".xls" or ".ppt" or ".docx" or ".xlsx" or ".pptx";
    }

    private static string GuessMimeByExtension(string? ext)
    {
        ext = (ext ?? string.Empty).ToLowerInvariant();
        // Any unlisted extension, including an empty one, falls back to the generic binary type.
        return ext switch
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
    }

    private static string FormatBytes(long bytes)
    {
        string[] sizes = { "B", "KB", "MB", "GB" };
        double len = bytes;
        int order = 0;
        // The value is divided by 1024 until it drops below 1024 or reaches GB: 10,485,760 becomes
        // 10240 KB and then 10 MB. 1536 gives "1.5 KB", and 500 stays "500 B".
        while (len >= 1024 && order < sizes.Length - 1)
        {
            order++;
            len /= 1024;
        }
        // The "0.#" format shows at most one decimal and drops a trailing zero.
        return $"{len:0.#} {sizes[order]}";
    }

    // Small helper for thumbnails (kept minimal for images)
    private async Task<string> ResizeAndConvertToBase64Async(Stream originalStream, int maxWidth, int maxHeight)
    {
        try
        {
            // The stream is rewound, so a stream that has already been read still decodes from its
            // first byte.
            if (originalStream.CanSeek) originalStream.Position = 0;

            // A decode failure becomes an exception, which the catch below logs and rethrows.
            using var original = SKBitmap.Decode(originalStream) ?? throw new InvalidOperationException("Failed to decode image stream.");

            // Center-crop to square
            int side = Math.Min(original.Width, original.Height);
            // The largest centered square is cropped out: a 1200x800 image gives side 800, x 200
            // and y 0, so the rectangle is (200, 0, 1000, 800).
            int x = (original.Width - side) / 2;
            int y = (original.Height - side) / 2;

            using var squareBitmap = new SKBitmap(side, side, false);
            original.ExtractSubset(squareBitmap, new SKRectI(x, y, x + side, y + side));

            // Resize to desired square dimensions
            using var resized = squareBitmap.Resize(new SKImageInfo(maxWidth, maxHeight), SKFilterQuality.High)
                ?? throw new InvalidOperationException("Failed to resize image.");

            // The resize produces exactly maxWidth by maxHeight; the square crop avoids distortion
            // when the two are equal, as in the 256x256 call. The result is encoded as PNG and
            // then base64.
            using var image = SKImage.FromBitmap(resized);
            using var data = image.Encode(SKEncodedImageFormat.Png, 100);
            var bytes = data.ToArray();
            return Convert.ToBase64String(bytes);
        }
        catch (Exception ex)
        {
            await _slackLogger.LogAsync($"Error while resizing image: {ex.Message}");
            // The rethrown generic exception is caught by the thumbnail step in
            // OnAttachFileClicked, which logs it and sets the thumbnail to null.
            throw new Exception("Failed to resize image.");
        }
    }
}
