using System.Collections.ObjectModel;
using System.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using Terminus.BLL.Interfaces;
using Terminus.BLL.Interfaces.Encryption;
using Terminus.BLL.Managers;
using Terminus.DAL.Models.App.Enums;
using Terminus.DAL.Models.DataBaseModels;
using Terminus.DAL.Models.DataBaseModels.User;
using Terminus.DAL.Models.DataBaseModels.Chats.PrivateChat;
using Terminus.DAL.Models.DataBaseModels.RemovalEvent;
using Terminus.DAL.Models.LocalModels.MessageStatus;
using Terminus.DAL.Models.LocalModels.ViewModels.PrivateChat;
using Terminus.Settings;

#if WINDOWS
using Terminus.WinUI.WinUI.Chat;
#endif

namespace Terminus.Pages.Chat;

public partial class ChatPage : ContentPage, IQueryAttributable, INotifyPropertyChanged
{
    private Guid ParticipantId { get; set; }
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
    public ObservableCollection<MessageViewModel> Messages { get; set; }
  
    private string _recipientName;
    public PrivateChat Chat { get; set; }
    public string RecipientName
    {
        get => _recipientName;
        set
        {
            if (_recipientName == value) return;
            _recipientName = value;
            OnPropertyChanged(nameof(RecipientName));
        }
    }

    private UserAvatar _userAvatar;

    public UserAvatar UserAvatar
    {
        get { return _userAvatar;}
        set
        {
            if (_userAvatar != value)
            {
                _userAvatar = value;
                OnPropertyChanged(nameof(UserAvatar));
            }
        }
    }

    public Guid ChatId { get; private set; }

    private readonly ISlackLogger _slackLogger;
    private bool _autoStickToBottom = true;
    private bool _isModalChatOpen;

    private readonly ICentralHubClient _centralHub;

    private readonly IChatManager _chatManager;
    private readonly IUserManager _userManager;
    private readonly IAuthManager _authManager;
    private readonly IEncryptionService _encryptionService;
    private readonly IMessageEncryption _messageEncryption;
    private readonly INotificationEventService _notificationEventService;
    private bool _topPageRequested;
    private const int PageSize = 20;
    private bool _allMessagesLoaded;
    private bool _isLoadingMessages;

    private string _attachedFilePath;
    private string _attachedFileName;
    private string _attachedFileMime;
    private string _attachedFileBase64Thumbnail;
    private bool _isBusyOverlayVisible;
    private string _busyMessage = "Please wait…";
    private string _statusBarTextValue;

    private const long MAX_IMAGE_BYTES = 10 * 1024 * 1024;
    private const long MAX_VIDEO_BYTES = 100 * 1024 * 1024;
    private const long MAX_DOCUMENT_BYTES = 25 * 1024 * 1024;

    public ChatPage(
        ISlackLogger slackLogger,
        ICentralHubClient centralHub,
        IChatManager chatManager,
        IUserManager userManager,
        INotificationEventService notificationEventService,
        IAuthManager authManager,
        IEncryptionService encryptionService,
        IMessageEncryption messageEncryption)
    {
        InitializeComponent();
        BindingContext = this;
        var templates = (Terminus.ResourcesLogic.MessageTemplateEditor)MessagesCollectionView.ItemTemplate;
        templates.CurrentUserTemplate = new DataTemplate(new sl { root = this }.LoadDataTemplate);
        templates.RecipientTemplate = new DataTemplate(new sm { root = this }.LoadDataTemplate);

        MessagesCollectionView.ItemsUpdatingScrollMode = Microsoft.Maui.Controls.ItemsUpdatingScrollMode.KeepLastItemInView;
        MessagesCollectionView.Loaded += MessagesCollectionView_OnLoaded;
        MessagesCollectionView.SizeChanged += MessagesCollectionView_OnSizeChanged;
        MessagesCollectionView.Scrolled += OnMessagesScrolled;

        _slackLogger = slackLogger;
        _notificationEventService = notificationEventService;
        _encryptionService = encryptionService;
        _centralHub = centralHub;
        _chatManager = chatManager;
        _userManager = userManager;
        _messageEncryption = messageEncryption;

        _authManager = authManager;
        MessageEntry.Text = "";
        ChangeSystemStatus("Silent. Safe. Terminus.");

    }

    private async Task ChangeSystemStatus(object obj)
    {
        StatusBarTextValue = $"System status: {obj}";
    }

    private bool _pendingScrollToBottom;
    private void MessagesCollectionView_OnLoaded(object sender, EventArgs e)
    {
        TryScrollPendingToBottom();
    }
    private void MessagesCollectionView_OnSizeChanged(object sender, EventArgs e)
    {
        TryScrollPendingToBottom();
    }

    private void TryScrollPendingToBottom()
    {
        if (_pendingScrollToBottom)
            ScrollToLastMessage();
    }

    private async Task UpdateMessageStatus(object obj)
    {
        try
        {
            if (obj is not MessageStatusUpdate update)
                return;

            var message = Messages
                .FirstOrDefault(m => m.Id == update.MessageId);

            if (message?.Model != null)
                message.Model.StateStatus = update.Status;
        }
        catch (Exception e)
        {
            await _slackLogger.LogAsync("Failed to update message status: " + e.Message);
        }

      
    }

    private bool _initialized;

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        if (!_initialized)
        {
            _initialized = true;
            await InitializeMessagesList();
        }
        _centralHub.PrivateChats.Subscribe("messages", async obj =>
        {
            await UpdateMessagesList();
        });
        _centralHub.PrivateChats.Subscribe("messages_add_list", async obj =>
        {
            await AddListMessagesToList(obj);
        });

        _centralHub.PrivateChats.Subscribe("messages_add", async obj =>
        {
            await AddMessageToList(obj);
        });



        _centralHub.PrivateChats.Subscribe("messages_status", async obj =>
        {
            await UpdateMessageStatus(obj);
        });

        _centralHub.Removal.Subscribe("privateMessages_status", async obj =>
        {
            await UpdateMessageStatus(obj);
        });

        _notificationEventService.Subscribe("events_chat_page", async obj =>
        {
            await ChangeSystemStatus(obj);
        });


        _centralHub.Removal.Subscribe("privateMessages_remove", async obj =>
        {
            await RemoveMessage(obj);
        });
    }

    private async void MessageEntry_Focused(object sender, FocusEventArgs e)
    {
        ScrollToLastMessage();
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();

        _centralHub.PrivateChats.Unsubscribe("messages");
        _centralHub.PrivateChats.Unsubscribe("messages_add_list");
        _centralHub.PrivateChats.Unsubscribe("messages_add");
        _centralHub.PrivateChats.Unsubscribe("messages_status");
        _centralHub.Removal.Unsubscribe("privateMessages_status");
        _centralHub.Removal.Unsubscribe("privateMessages_remove");
        _notificationEventService.Unsubscribe("events_chat_page");


        _openAttachmentCts?.Cancel();
        _openAttachmentCts?.Dispose();
        _openAttachmentCts = null;
        _openingAttachment = false;

        ClearAttachment();

        if (Messages != null)
        {
            Messages.Clear();
            OnPropertyChanged(nameof(Messages));
        }

        _allMessagesLoaded = false;
        _isLoadingMessages = false;
        _autoStickToBottom = true;
        _initialized = false;
    }

    private async Task InitializeMessagesList()
    {
        try
        {
            var chat = await _chatManager.GetChatForPageAsync(this.ChatId);
            if (chat != null)
            {
                Chat = chat;
                var partner = Chat.Initiator?.Id != Terminus.Settings.Settings.UserSettings.Instance.CURRENT_USER_ID
                    ? Chat.Initiator
                    : Chat.Recipient;
                if (partner?.Avatar is not null)
                {
                    UserAvatar = partner.Avatar;
                    OnPropertyChanged(nameof(UserAvatar));
                }
                _allMessagesLoaded = false;
                _isLoadingMessages = false;
                _autoStickToBottom = true;

                Messages = new ObservableCollection<MessageViewModel>();
                OnPropertyChanged(nameof(Messages));

                await LoadMoreMessagesAsync();

                ScrollToLastMessage();
            }
            else
                 _slackLogger.LogAsync("Error getting chat from database.");
        }
        catch (Exception e)
        {
             _slackLogger.LogAsync("Error initializing messages list: " + e.Message);
        }
    }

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

    private async Task AddMessageToList(object obj)
    {
        try
        {
            if (obj is PrivateMessage message)
            {
                await MainThread.InvokeOnMainThreadAsync(() =>
                {
                    if (Messages == null)
                        Messages = new ObservableCollection<MessageViewModel>();

                    MessageViewModel vm = new MessageViewModel(message);
                    
                    Messages.Add(vm);
                   
                    // Прокручуємо в кінець после добавления 
                    if (_autoStickToBottom)
                        ScrollToLastMessage();
                });
            }
        }
        catch (Exception e)
        {
            await _slackLogger.LogAsync("Error AddMessageToList: " + e.Message);
        }
    }

    private void OnPageSizeChanged(object sender, EventArgs e)
    {
        try
        {
            if (Messages == null) return;

            double w = this.Width;
           
            foreach (var item in Messages)
                item.UpdateBubbleWidth(w);
        }
        catch { }
    }

    private async Task RemoveMessage(object obj)
    {
        try
        {
            if (obj is RemovalEvent message)
            {
                if (this.ChatId != message.ChatId )
                {
                    return;
                }
                await MainThread.InvokeOnMainThreadAsync(() =>
                {
                    var vm = Messages.FirstOrDefault(m => m.Id == message.MessageId.Value);
                    if (vm != null)
                    Messages.Remove(vm);
                });
            }
        }
        catch (Exception e)
        {
            await _slackLogger.LogAsync("Error RemoveMessage: " + e.Message);
            
        }
    }

    private async Task AddListMessagesToList(object obj)
    {
        try
        {
            if (obj is List<PrivateMessage> messages)
            {
                await MainThread.InvokeOnMainThreadAsync(() =>
                {
                    if (Messages == null)
                        Messages = new ObservableCollection<MessageViewModel>();
                    foreach (var msg in messages)
                    {
                        Messages.Add(new MessageViewModel(msg));
                    }
                   
                    // Прокручуємо в кінець при получении
                    if (_autoStickToBottom)
                        ScrollToLastMessage();
                    
                });
            }
        }
        catch (Exception e)
        {
            await _slackLogger.LogAsync("Error AddListMessagesToList: " + e.Message);
            
        }
    }

    private async Task LoadMoreMessagesAsync(MessageViewModel anchorMessage = null)
    {
        if (_isLoadingMessages || _allMessagesLoaded)
            return;

        _isLoadingMessages = true;

        try
        {
            int currentCount = Messages?.Count ?? 0;
            var older = await _chatManager.GetMessagesAsync(ChatId, currentCount, PageSize);

            if (older.Count < PageSize)
                _allMessagesLoaded = true;

            if (older.Count == 0)
                return;

            if (Messages == null || Messages.Count == 0)
            {
                Messages = new ObservableCollection<MessageViewModel>(
                    older.Select(m => new MessageViewModel(m))
                );
                OnPropertyChanged(nameof(Messages));

                // при первом открытии чата — только в конец
                _pendingScrollToBottom = true;
                TryScrollPendingToBottom();
            }
            else
            {
                // вставляем историю в начало
                for (int i = older.Count - 1; i >= 0; i--)
                {
                    var vm = new MessageViewModel(older[i]);
                    Messages.Insert(0, vm);
                }

                if (anchorMessage != null && MessagesCollectionView != null)
                {
                    await MainThread.InvokeOnMainThreadAsync(async () =>
                    {
                        for (int attempts = 0;
                             (MessagesCollectionView.Handler == null || !MessagesCollectionView.IsLoaded || MessagesCollectionView.Height <= 0) &&
                             attempts < PageSize;
                             attempts++)
                        {
                            await Task.Delay(15);
                        }

                        if (MessagesCollectionView.Handler == null ||
                            !MessagesCollectionView.IsLoaded)
                            return;

                        MessagesCollectionView.ScrollTo(
                            anchorMessage,
                            position: ScrollToPosition.Start,
                            animate: false);
                    });
                }
            }
        }
        catch (Exception e)
        {
            await _slackLogger.LogAsync("Error loading more messages: " + e.Message);
        }
        finally
        {
            _isLoadingMessages = false;
        }
    }

    private async Task UpdateMessagesList()
    {
        try
        {
            if (Messages == null || Messages.Count == 0)
            {
                // Історії ще не було - просто грузимо першу сторінку
                var firstPage = await _chatManager.GetMessagesAsync(ChatId, skip: 0, take: PageSize);
                if (firstPage.Count > 0)
                {
                    await MainThread.InvokeOnMainThreadAsync(() =>
                    {
                        var list = firstPage.Select(m => new MessageViewModel(m)).ToList();
                        Messages = new ObservableCollection<MessageViewModel>(list);
                        OnPropertyChanged(nameof(Messages));
                    });
                }
                return;
            }

            // Знімаємо останні локальні повідомлення
            MessageViewModel lastVm = null;
            HashSet<Guid> existingIds = null;

            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                if (Messages == null || Messages.Count == 0)
                    return;

                lastVm = Messages.Last();
                existingIds = Messages.Select(m => m.Id).ToHashSet();
            });

            if (lastVm == null || existingIds == null)
                return;

            var afterUtc = lastVm.Model.SentAt;
            var lastId = lastVm.Id;

            var newMessages = await _chatManager.GetMessagesAfterInclusiveAsync(
                this.ChatId,
                afterUtc,
                lastId,
                take: 100);

            if (!newMessages.Any())
                return;

            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                if (Messages == null)
                    return;

                foreach (var pm in newMessages)
                {
                    if (!existingIds.Contains(pm.Id))
                    {
                        var vm = new MessageViewModel(pm);
                        Messages.Add(vm);
                    }
                }
            });
        }
        catch (Exception e)
        {
            await _slackLogger.LogAsync($"Error updating messages list: {e}");
        }
    }

    private void OnMessagesScrolled(object sender, ItemsViewScrolledEventArgs e)
    {
        if (Messages == null || Messages.Count == 0)
            return;

        bool nearBottom = e.LastVisibleItemIndex >= Messages.Count - 5;

        // Обновляем _autoStickToBottom и режим прокрутки
        if (nearBottom && !_autoStickToBottom)
        {
            _autoStickToBottom = true;

            MessagesCollectionView.ItemsUpdatingScrollMode =
                Microsoft.Maui.Controls.ItemsUpdatingScrollMode.KeepLastItemInView;
        }
        else if (!nearBottom && _autoStickToBottom)
        {
            _autoStickToBottom = false;

            MessagesCollectionView.ItemsUpdatingScrollMode =
                Microsoft.Maui.Controls.ItemsUpdatingScrollMode.KeepItemsInView;
        }

        // Логика подгрузки истории снизу вверх
        if (!nearBottom && e.FirstVisibleItemIndex <= 2)
        {
            if (e.VerticalDelta < 0 && !_topPageRequested && !_isLoadingMessages && !_allMessagesLoaded)
            {
                _topPageRequested = true;

                MessageViewModel anchor = null;
                if (e.FirstVisibleItemIndex >= 0 &&
                    e.FirstVisibleItemIndex < Messages.Count)
                {
                    anchor = Messages[e.FirstVisibleItemIndex];
                }

                _ = LoadMoreMessagesAsync(anchor);
            }
        }
        else
        {
            _topPageRequested = false;
        }
    }

    private void ScrollToLastMessage()
    {
        try
        {
            if (MessagesCollectionView is null || Messages is null || Messages.Count == 0)
                return;

            var lastMessage = Messages.Last();
            _pendingScrollToBottom = true;

            MainThread.BeginInvokeOnMainThread(async () =>
            {
                try
                {
                    for (int attempts = 0;
                         (MessagesCollectionView.Handler == null || !MessagesCollectionView.IsLoaded ||
                          MessagesCollectionView.Height <= 0) &&
                         attempts < PageSize;
                         attempts++)
                    {
                        await Task.Delay(25);
                    }

                    if (MessagesCollectionView.Handler == null || !MessagesCollectionView.IsLoaded)
                        return;

                    int index = Messages.IndexOf(lastMessage);
                    if (index < 0)
                        index = Messages.Count - 1;

                    MessagesCollectionView.ScrollTo(index,position: ScrollToPosition.MakeVisible,animate: false);

                    _pendingScrollToBottom = false;
                }
                catch (Exception e)
                {
                    await _slackLogger.LogAsync("ScrollTo failed: " + e.Message);
                    
                }
            });
        }
        catch (Exception e)
        {
            _slackLogger.LogAsync("ScrollToLastMessage error: " + e.Message);
            
        }
    }

    private async void OnSendMessage(object sender, EventArgs e)
    {
        try
        {
            var preservedFileName = _attachedFileName;
            var preservedMime = _attachedFileMime;
            var preservedPath = _attachedFilePath;
            var preservedThumb = _attachedFileBase64Thumbnail;

            var trimmedMessage = MessageEntry.Text?.Trim();

            if (string.IsNullOrEmpty(trimmedMessage) &&
                (string.IsNullOrEmpty(preservedFileName) || string.IsNullOrEmpty(preservedMime) || string.IsNullOrEmpty(preservedPath)))
            {
                return;
            }

            MessageEntry.Text = "";
            ClearAttachment();

            var senderId = Terminus.Settings.Settings.UserSettings.Instance?.CURRENT_USER_ID;
            if (senderId == null)
            {
                await _slackLogger.LogAsync("CURRENT_USER_ID is null");
                return;
            }

            var pbk = Chat.GetParticipantPublicKey(senderId.Value);

            List<string> value = new List<string>();

            if (!string.IsNullOrEmpty(trimmedMessage))
            {
                value = SplitMessageForRSARespectingWords(trimmedMessage, 190);
            }
            
            if (value.Count > 1)
            {
                _centralHub.PrivateChats.SendMessages(value, this.ChatId, participantPublicKey: pbk, attachedFilePath: preservedPath, attachedFileMime: preservedMime, attachedFileName: preservedFileName, attachedThumbnail: preservedThumb);
                return;
            }

            string safe = trimmedMessage;

            _centralHub.PrivateChats.SendMessage(
            message: safe,
            chatId: this.ChatId,
            participantPublicKey: pbk,
            attachedFilePath: preservedPath,
            attachedFileMime: preservedMime,
            attachedFileName: preservedFileName,
            attachedThumbnail: preservedThumb
        );

        }
        catch (Exception ex)
        {
            await _slackLogger.LogAsync("Error on send message: " + ex.Message);
            Console.WriteLine("Error on send message");
        }
    }


    private bool _openingAttachment = false;
    private CancellationTokenSource _openAttachmentCts;
}
