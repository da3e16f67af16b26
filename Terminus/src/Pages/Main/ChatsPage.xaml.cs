using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;
using Microsoft.Maui.Networking;
using CommunityToolkit.Mvvm.Input;
using Terminus.BLL.Interfaces;
using Terminus.DAL.Models.DataBaseModels.Chats.PrivateChat;
using Terminus.DAL.Models.DataBaseModels.User;
using Terminus.Helpers;
using Terminus.Settings;
using Terminus.Settings.Settings;
using Terminus.Pages.Modals;
using Terminus.BLL.Services;
using Plugin.Maui.Audio;
using System.Collections.ObjectModel;
using Terminus.BLL.Services;
using Terminus.DAL.Models.App.Enums;
using Terminus.DAL.Models.LocalModels.ChatStatus;
using Terminus.ResourcesLogic;
namespace Terminus.Pages.Main;

[StaticPage]
public partial class ChatsPage : ContentPage, INotifyPropertyChanged
{
    private readonly ISlackLogger _slackLogger;
    private readonly IMergeService _mergeService;
    private readonly ICentralHubClient _centralHub;
    private readonly IChatManager _chatManager;
    private readonly IAuthManager _authManager;
    private readonly INotificationEventService _notificationEventService;
    private readonly INotificationEventServiceSync _notificationEventServiceSync;
    private readonly ISystemNewsMessagesService _systemNewsMessagesService;

    private CancellationTokenSource? _marqueeCts;
    private CancellationTokenSource? _searchCancellationTokenSource;
    private CancellationTokenSource? _updateChatsDebounceCts;
    private readonly SemaphoreSlim _chatsUpdateLock = new(1, 1);
    private bool _isModalChatOpen;

    /// <summary>
    /// The visible rows: the chats of AllChats that pass the search, kept in place by
    /// UpdateFilteredChatsList and sorted newest first.
    /// </summary>
    public ObservableCollection<PrivateChat> Chats { get; } = new();
    private List<PrivateChat> AllChats { get; set; } = new();

    private const double MaxProgressWidth = 100;

    private string _statusBarTextValue = "";
    private string _statusBarTextSyncValue = "";
    private double _syncProgressWidth;
    private bool _needProgressBar;
    private bool _isLoading;
    private bool _loadingChats;
    private string _searchQuery = "";

    public string StatusBarTextValue { get => _statusBarTextValue; set { _statusBarTextValue = value; OnPropertyChanged(nameof(StatusBarTextValue)); } }
    public string StatusBarTextSyncValue { get => _statusBarTextSyncValue; set { _statusBarTextSyncValue = value; OnPropertyChanged(nameof(StatusBarTextSyncValue)); } }
    public double SyncProgressWidth { get => _syncProgressWidth; set { _syncProgressWidth = value; OnPropertyChanged(nameof(SyncProgressWidth)); } }
    public bool NeedProgressBar { get => _needProgressBar; set { _needProgressBar = value; OnPropertyChanged(nameof(NeedProgressBar)); } }
    public bool IsLoading { get => _isLoading; set { _isLoading = value; OnPropertyChanged(nameof(IsLoading)); } }
    public bool LoadingChats { get => _loadingChats; set { _loadingChats = value; OnPropertyChanged(nameof(LoadingChats)); } }

    public string SearchQuery
    {
        get => _searchQuery;
        set
        {
            if (_searchQuery == value) return;
            _searchQuery = value ?? "";
            OnPropertyChanged(nameof(SearchQuery));
            // Only the last keystroke within 300 ms filters the list.
            _searchCancellationTokenSource?.Cancel();
            var cts = _searchCancellationTokenSource = new CancellationTokenSource();
            Task.Delay(300, cts.Token).ContinueWith(t => { if (!t.IsCanceled) MainThread.BeginInvokeOnMainThread(ApplySearchFilter); });
        }
    }

    public new event PropertyChangedEventHandler? PropertyChanged;

    protected virtual void OnPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    public ChatsPage(IMergeService mergeService, ISlackLogger slackLogger, ICentralHubClient centralHub, IChatManager chatManager, IAuthManager authManager, INotificationEventService notificationEventService, INotificationEventServiceSync notificationEventServiceSync, ISystemNewsMessagesService systemNewsMessagesService)
    {
        InitializeComponent();

        _mergeService = mergeService;
        _slackLogger = slackLogger;
        _centralHub = centralHub;
        _chatManager = chatManager;
        _authManager = authManager;
        _notificationEventService = notificationEventService;
        _notificationEventServiceSync = notificationEventServiceSync;
        _systemNewsMessagesService = systemNewsMessagesService;

        BindingContext = this;

        // Every status shows the row of ChatsPage.ChatRow, naming the other side; a chat the other side
        // started and this user has not answered yet offers accept and decline.
        var toRecipient = new DataTemplate(() => Swipeable(new ChatRowTemplate(this, "Recipient").LoadDataTemplate()));
        var toInitiator = new DataTemplate(() => Swipeable(new ChatRowTemplate(this, "Initiator").LoadDataTemplate()));
        ChatsCollection.ItemTemplate = new ChatTemplateSelector
        {
            PendingTemplate = (DataTemplate)Resources["PendingChatTemplate"],
            PendingTemplateInitiator = toRecipient,
            AcceptedTemplate = toInitiator, AcceptedTemplateInitiator = toRecipient,
            RejectedTemplate = toInitiator, RejectedTemplateInitiator = toRecipient,
            ClosedTemplate = toInitiator, ClosedTemplateInitiator = toRecipient,
            DeletedTemplate = toInitiator, DeletedTemplateInitiator = toRecipient,
            ClearedTemplate = toInitiator, ClearedTemplateInitiator = toRecipient,
        };

        StatusBarTextValue = "System status: Silent. Safe. Terminus.";
    }

    // A row's swipe items, as the Windows flyout offers them: clear the chat's messages, delete the chat.
    private SwipeView Swipeable(object row)
    {
        var clear = new SwipeItemView { Content = new Label { Text = "Clear", TextColor = Colors.White, Padding = 12 } };
        clear.SetBinding(SwipeItemView.CommandParameterProperty, ".");
        clear.Invoked += OnSwipeClearChatMessages;
        var delete = new SwipeItemView { Content = new Label { Text = "Delete", TextColor = Colors.White, Padding = 12 } };
        delete.SetBinding(SwipeItemView.CommandParameterProperty, ".");
        delete.Invoked += DeleteChat;
        return new SwipeView { RightItems = new SwipeItems { clear, delete }, Content = (View)row };
    }

    // The row of ChatsPage.ChatRow for this page, showing the participant named by other.
    private sealed partial class ChatRowTemplate
    {
        private readonly ChatsPage root;
        private readonly string other;

        public ChatRowTemplate(ChatsPage root, string other)
        {
            this.root = root;
            this.other = other;
        }
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();

        try
        {
            await WaitUntilHubIsReady();

            _centralHub.PrivateChats.Subscribe("chats", _ => RequestUpdateChatsList());
            _centralHub.Removal.Subscribe("chats", _ => RequestUpdateChatsList());
            _centralHub.Removal.Subscribe("privateChat_status", ChangeChatStatus);
            _notificationEventService.Subscribe("events_chats_page", obj => MainThread.BeginInvokeOnMainThread(() => StatusBarTextValue = $"System status: {obj}"));
            _notificationEventServiceSync.Subscribe("events_chats_page_sync", obj => MainThread.BeginInvokeOnMainThread(() => ChangeSyncStatus(obj)));
            _systemNewsMessagesService.Subscribe("sys_news_chats", _ => MainThread.BeginInvokeOnMainThread(StartMarquee));

            StartMarquee();
            LoadingChats = true;
            StatusBarTextSyncValue = "Syncing chats...";
            await UpdateChatsList();

            _mergeService.StartTasks();
            StatusBarTextSyncValue = "";
            LoadingChats = false;
        }
        catch (Exception ex)
        {
            await _slackLogger.LogAsync("Failed On appearing chats: " + ex.Message);
        }
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();

        _centralHub.PrivateChats?.Unsubscribe("chats");
        _centralHub.Removal?.Unsubscribe("chats");
        _centralHub.Removal?.Unsubscribe("privateChat_status");
        _notificationEventService.Unsubscribe("events_chats_page");
        _notificationEventServiceSync.Unsubscribe("events_chats_page_sync");
        _systemNewsMessagesService.Unsubscribe("sys_news_chats");

        _marqueeCts?.Cancel();
        _marqueeCts = null;
    }

    private async Task WaitUntilHubIsReady()
    {
        for (int i = 0; i < 10; i++)
        {
            if (_centralHub?.PrivateChats != null)
                return;
            await Task.Delay(200);
        }

        throw new Exception("CentralHub PrivateChats is not initialized.");
    }

    private static readonly Dictionary<string, string> SyncSteps = new()
    {
        ["start"] = "Starting chat synchronization...", ["10"] = "Retrieving encryption keys...", ["20"] = "Fetching chat data...",
        ["30"] = "Decrypting data...", ["40"] = "Checking for updates...", ["50"] = "Applying updates...",
        ["60"] = "Saving to local database...", ["70"] = "Refreshing chat list...", ["80"] = "Finalizing synchronization...",
        ["90"] = "Cleaning up...", ["100"] = "Finishing...",
    };

    private void ChangeSyncStatus(object obj)
    {
        if (Settings.Settings.AppStateTracker.Instance.OnStartSyncEnd)
            return;

        if (obj is string step && SyncSteps.TryGetValue(step, out var text))
        {
            LoadingChats = true;
            NeedProgressBar = step != "start";
            if (int.TryParse(step, out var percent))
                SyncProgressWidth = percent / 100.0 * MaxProgressWidth;
            StatusBarTextSyncValue = text;
        }
        else
        {
            NeedProgressBar = false;
            LoadingChats = false;
            StatusBarTextSyncValue = "";
        }
    }

    private void ChangeChatStatus(object obj)
    {
        if (obj is ChatStatusUpdate update && AllChats.FirstOrDefault(c => c.Id == update.ChatId) is { } chat)
            MainThread.BeginInvokeOnMainThread(() => chat.ChatStatus = update.Status);
    }

    public void RequestUpdateChatsList(int delayMs = 150)
    {
        _updateChatsDebounceCts?.Cancel();
        var cts = _updateChatsDebounceCts = new CancellationTokenSource();
        Task.Delay(delayMs, cts.Token).ContinueWith(t => { if (!t.IsCanceled) MainThread.BeginInvokeOnMainThread(async () => await UpdateChatsList()); });
    }

    private async Task UpdateChatsList()
    {
        await _chatsUpdateLock.WaitAsync();
        try
        {
            AllChats = await _chatManager.GetChatsAsync() ?? AllChats;
            ApplySearchFilter();
        }
        catch (Exception ex)
        {
            await _slackLogger.LogAsync("Failed to update chats: " + ex.Message);
        }
        finally
        {
            _chatsUpdateLock.Release();
        }
    }

    private void ApplySearchFilter()
    {
        UpdateFilteredChatsList(string.IsNullOrWhiteSpace(SearchQuery) ? AllChats : AllChats.Where(MatchesSearchQuery).ToList());
    }

    private bool AreChatsEqual(PrivateChat chat1, PrivateChat chat2)
    {
        return chat1.ChatStatus == chat2.ChatStatus &&
               chat1.UpdatedChat == chat2.UpdatedChat &&
               chat1.LastMessage?.Id == chat2.LastMessage?.Id &&
               chat1.DisplayTimestamp == chat2.DisplayTimestamp &&
               chat1.Initiator?.FullName == chat2.Initiator?.FullName &&
               chat1.Recipient?.FullName == chat2.Recipient?.FullName;
    }

    private async void StartMarquee()
    {
        try
        {
            _marqueeCts?.Cancel();
            _marqueeCts = new CancellationTokenSource();

            var formatted = new FormattedString();
            foreach (var msg in _systemNewsMessagesService.NewsMessages.ToList())
            {
                formatted.Spans.Add(new Span { Text = "⚠ ", TextColor = Colors.Yellow });
                formatted.Spans.Add(new Span { Text = msg.MessageText + "   ", TextColor = Colors.White });
            }

            await StartMarqueeScroll(formatted, _marqueeCts.Token);
        }
        catch (Exception ex)
        {
            await _slackLogger.LogAsync("Error while starting marquee: " + ex.Message);
        }
    }

    private async Task WaitForLayout(VisualElement element)
    {
        for (int attempts = 0; (element.Width <= 0 || element.Height <= 0) && attempts < 20; attempts++)
            await Task.Delay(50);
    }

    private async void OnAddChatClicked(object sender, EventArgs e)
    {
        // LICENSE CHECK, as on the group chats page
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

        try
        {
            // AddChatModal sets the user name (or null on cancel) and leaves closing to its caller.
            var tcs = new TaskCompletionSource<string>();
            await Navigation.PushModalAsync(new AddChatModal(tcs), false);
            var userName = await tcs.Task;
            await Navigation.PopModalAsync(false);

            if (!string.IsNullOrWhiteSpace(userName))
            {
                IsLoading = true;
                await _centralHub.PrivateChats.CreateChat(userName.Trim());
            }
        }
        catch (Exception ex)
        {
            await _slackLogger.LogAsync("Error creating chat: " + ex.Message);
        }
        finally
        {
            _isModalChatOpen = false;
            IsLoading = false;
        }
    }

    private async Task ShowSubscriptionModalAsync()
    {
        var tcs = new TaskCompletionSource<bool>();
        var subsModal = new SubscriptionExpiredModal();
        subsModal.SetCompletionSource(tcs);
        subsModal.Disappearing += (s, e) => tcs.TrySetResult(false);

        await Navigation.PushModalAsync(subsModal, false);
        if (await tcs.Task)
            await _authManager.GetUserData();
    }

    private async void OnAcceptChatClicked(object sender, EventArgs e)
    {
        if (sender is Button { CommandParameter: PrivateChat chat })
            await _centralHub.PrivateChats.AcceptChat(chat.Id);
    }

    private async void OnDeclineChatClicked(object sender, EventArgs e)
    {
        if (sender is Button { CommandParameter: PrivateChat chat })
            await _centralHub.PrivateChats.ChangeСhatStatus(chat.Id, ChatStatus.Rejected, "reject");
    }

    private void OnOpenMenuClicked(object sender, EventArgs e)
    {
        Shell.Current.FlyoutIsPresented = true;
    }

    private async void OnFlashTapped(object sender, EventArgs e) => await Shell.Current.GoToAsync("//ChatsPage", false);
    private async void OnGFlashTapped(object sender, EventArgs e) => await Shell.Current.GoToAsync("//GroupChatsPage", false);
    private async void OnMailTapped(object sender, EventArgs e) => await Shell.Current.GoToAsync("//MailsPage", false);
    private async void OnCallTapped(object sender, EventArgs e) => await Shell.Current.GoToAsync("//CallsPage", false);
    private async void OnGroupCallTapped(object sender, EventArgs e) => await Shell.Current.GoToAsync("//GroupCallsPage", false);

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
                        if (existingChat.Initiator != null)
                            existingChat.Initiator.Avatar = newChat.Initiator.Avatar;
                        hasChanges = true;
                    }
                }
                
                if (newChat.Recipient?.Avatar != null)
                {
                    if (existingChat.Recipient?.Avatar == null || existingChat.Recipient.Avatar.UploadedAt != newChat.Recipient.Avatar.UploadedAt)
                    {
                        if (existingChat.Recipient != null)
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
        var sortedList = Chats.OrderByDescending(x => x.DisplayTimestamp).ToList();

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
#if WINDOWS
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
#endif
    }

#if WINDOWS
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
#endif
}
