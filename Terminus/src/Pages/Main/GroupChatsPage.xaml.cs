/*
 * Backs the group-chat list page: it loads group chats and pending invites into full lists and
 * copies a name-filtered subset into the two bound collections, editing them in place. On
 * appearing it waits for the hub, subscribes to hub, notification, sync and news events by string
 * keys, loads both lists and then starts the merge service's tasks. On disappearing it drops the
 * same keys. Chat refreshes and searches are debounced by cancelling the previous delayed task,
 * and a lock keeps chat refreshes one at a time. Sync events drive the progress bar and status
 * text, and news messages are rebuilt into coloured spans for the marquee label.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Terminus.DAL.Models.DataBaseModels.Chats.GroupChats;
using Terminus.BLL.Interfaces;
using Terminus.Helpers;
using Terminus.Pages.Modals;
using Terminus.Settings;
using Terminus.DAL.Models.LocalModels.ChatStatus;
using Terminus.DAL.Models.LocalModels.System;

namespace Terminus.Pages.Main;

[StaticPage]
public partial class GroupChatsPage : ContentPage, INotifyPropertyChanged
{
    private readonly ISlackLogger _slackLogger; 
    private readonly IMergeService _mergeService;
    private readonly ICentralHubClient _centralHub;
    private readonly IGroupChatManager _chatManager;

    private readonly IGroupChatInvitesManager _chatInvitesManager;
    private readonly INotificationEventService _notificationEventService;
    private readonly INotificationEventServiceSync _notificationEventServiceSync;
    private readonly ISystemNewsMessagesService _systemNewsMessagesService;
    /// <summary>
    /// Replaced on each marquee rebuild after the previous source is cancelled, and cancelled and
    /// cleared when the page disappears.
    /// </summary>
    private CancellationTokenSource? _marqueeCts;


    private readonly IAuthManager _authManager;

    /// <summary>
    /// Set while the subscription modal is open, so a second call to ShowSubscriptionModalAsync
    /// returns false instead of stacking another modal.
    /// </summary>
    private bool _isModalChatOpen;
    private bool _isModalMenuOpen;

    /// <summary>
    /// Bound collections that hold only the items passing the current search filter, drawn from
    /// AllChats and AllInvites; ApplySearchFilter edits them in place rather than replacing them.
    /// </summary>
    public ObservableCollection<GroupChat> Chats { get; set; }
    public ObservableCollection<GroupChatInvite> Invites { get; set; }

    /// <summary>
    /// Holds the pending search debounce, so each keystroke can cancel the delay started by the one
    /// before.
    /// </summary>
    private CancellationTokenSource _searchCancellationTokenSource;
    /// <summary>
    /// Width of a full progress bar; SyncProgress is a fraction from 0 to 1 and is scaled by this
    /// value.
    /// </summary>
    public const double MaxProgressWidth = 100;

    private string _statusBarTextValue;
    private string _statusBarTextSyncValue;
    private double _syncProgress;
    private double _syncProgressWidth;
    private bool _needProgressBar;
    private bool _isLoading;
    private bool _loadingChats;
    private string _searchQuery;

    public bool NeedProgressBar
    {
        get => _needProgressBar;
        set
        {
            _needProgressBar = value;
            OnPropertyChanged(nameof(NeedProgressBar));
        }
    }

    public double SyncProgressWidth
    {
        get => _syncProgressWidth;
        set
        {
            _syncProgressWidth = value;
            OnPropertyChanged(nameof(SyncProgressWidth));
        }
    }

    public double SyncProgress
    {
        get => _syncProgress;
        set
        {
            _syncProgress = value;
            OnPropertyChanged(nameof(SyncProgress));
            // The bar width follows the fraction, so a progress of 0.3 gives a width of 30.
            SyncProgressWidth = value * MaxProgressWidth;
        }
    }

    /// <summary>
    /// Holds the pending chat-list refresh; RequestUpdateChatsList cancels it whenever a newer
    /// request arrives.
    /// </summary>
    private CancellationTokenSource _updateChatsDebounceCts;

    public string StatusBarTextValue
    {
        get => _statusBarTextValue;
        set
        {
            // Raises the change notification only when the text really changes, so repeated
            // identical status events cause no UI update.
            if (_statusBarTextValue != value)
            {
                _statusBarTextValue = value;
                OnPropertyChanged(nameof(StatusBarTextValue));
            }
        }
    }

    public string StatusBarTextSyncValue
    {
        get => _statusBarTextSyncValue;
        set
        {
            if (_statusBarTextSyncValue != value)
            {
                _statusBarTextSyncValue = value;
                OnPropertyChanged(nameof(StatusBarTextSyncValue));
            }
        }
    }

    public bool IsLoading
    {
        get => _isLoading;
        set
        {
            if (_isLoading != value)
            {
                _isLoading = value;
                OnPropertyChanged(nameof(IsLoading));
            }
        }
    }

    public bool LoadingChats
    {
        get => _loadingChats;
        set
        {
            if (_loadingChats != value)
            {
                _loadingChats = value;
                OnPropertyChanged(nameof(LoadingChats));
            }
        }
    }

    public string SearchQuery
    {
        get => _searchQuery;
        set
        {
            if (_searchQuery != value)
            {
                _searchQuery = value;
                OnPropertyChanged(nameof(SearchQuery));

                // Every real change to the query restarts the 300 ms debounce, so typing "abc"
                // quickly schedules only one filter run.
                DebounceFilterChats();
            }
        }
    }

    /// <summary>
    /// The class lists INotifyPropertyChanged again, so binding through that interface picks up
    /// this event rather than the inherited one; OnPropertyChanged raises only this event.
    /// </summary>
    public new event PropertyChangedEventHandler? PropertyChanged;

    protected virtual void OnPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    private async Task ChangeSystemStatus(object obj)
    {
        // Contains no await, so it finishes synchronously; the constructor's un-awaited call
        // therefore sets the text at once.
        StatusBarTextValue = $"System status: {obj}";
    }

    // Debounce filtering to reduce UI thread work on rapid key-stroke entry
    private void DebounceFilterChats()
    {
        // Cancelling the earlier source makes its Task.Delay throw TaskCanceledException, which
        // the catch below swallows, so only the last keystroke within 300 ms reaches FilterChats.
        _searchCancellationTokenSource?.Cancel();
        var cts = _searchCancellationTokenSource = new CancellationTokenSource();
        Task.Run(async () =>
        {
            try
            {
                await Task.Delay(300, cts.Token);
                await MainThread.InvokeOnMainThreadAsync(FilterChats);
            }
            catch (TaskCanceledException)
            {
                // Ignore cancellation
            }
        });
    }
    
    /// <summary>
    /// Unfiltered snapshots from the managers, replaced whole on each load or refresh; the visible
    /// collections are rebuilt from them.
    /// </summary>
    private List<GroupChat> AllChats { get; set; } = new();
    private List<GroupChatInvite> AllInvites { get; set; } = new();
    
    private readonly SemaphoreSlim _semaphore = new(1, 1);
    private readonly SemaphoreSlim _chatsUpdateLock = new(1, 1);
    

    public GroupChatsPage(IMergeService mergeService, ISlackLogger slackLogger, ICentralHubClient centralHub, IGroupChatManager chatManager, IAuthManager authManager, IGroupChatInvitesManager chatInvitesManager, INotificationEventService notificationEventService, INotificationEventServiceSync notificationEventServiceSync, ISystemNewsMessagesService systemNewsMessagesService)
    {
        InitializeComponent();
        InvitesView.ItemTemplate = CreatePendingInviteTemplate();
        
        _systemNewsMessagesService = systemNewsMessagesService;
        _slackLogger = slackLogger;
        _centralHub = centralHub;
        _chatManager = chatManager;
        _authManager = authManager;
        _mergeService = mergeService;
        _notificationEventService = notificationEventService;
        _notificationEventServiceSync = notificationEventServiceSync;
        
        _isModalChatOpen = false;
        _isModalMenuOpen = false;
        
        // Binding to the page itself lets the XAML read Chats, Invites, SearchQuery and the status
        // properties directly.
        BindingContext = this;
        
        _chatInvitesManager = chatInvitesManager;
        
        Chats = new ObservableCollection<GroupChat>();
        Invites = new ObservableCollection<GroupChatInvite>();
        
        OnPropertyChanged(nameof(Chats));
        OnPropertyChanged(nameof(Invites));
        
        ChangeSystemStatus("Silent. Safe. Terminus.");
    }
    
    private async void OnSwipeClearChatMessages(object sender, EventArgs e)
    {
        if (sender is SwipeItemView swipeItem && swipeItem.CommandParameter is GroupChat chat)
        {
            var result = await AlertModal.ShowAsync(
                this,
                "Clear chat",
                "Are you sure you want to delete all messages in this chat?",
                "Clear",
                "Cancel");

            if (!result) return;

            // Only sends the removal request; the list changes later, when the hub raises a
            // Removal event and the handler subscribed in OnAppearing refreshes it.
            await _centralHub.Removal.DeleteGroupChatMessages(chat.Id);
        }
    }

    private async void OnSwipeDeleteChat(object sender, EventArgs e)
    {
        if (sender is SwipeItemView swipeItem && swipeItem.CommandParameter is GroupChat chat)
        {
            var result = await AlertModal.ShowAsync(
                this,
                "Delete chat",
                "Are you sure you want to delete this chat? This cannot be undone.",
                "Delete",
                "Cancel");

            if (!result) return;

            // The chat stays in the list until the hub's "groupChats" Removal event triggers a
            // debounced refresh.
            await _centralHub.Removal.DeleteGroupChat(chat.Id);
        }
    }
    
    private async Task ChangeSyncStatus(object obj)
    {
        // Once the tracker reports that the startup sync has ended, later sync events no longer
        // touch the bar or the text.
        if (Settings.Settings.AppStateTracker.Instance.OnStartSyncEnd)
            return;

        if (obj is not "end")
        {
            if (obj is not "start" && !NeedProgressBar)
                NeedProgressBar = true;

            if (!LoadingChats)
                LoadingChats = true;
        }

        // Numeric strings map to fractions of the bar: for example, "40" sets SyncProgress to 0.4
        // and the width to 40 with the matching step text. Both "end" and any unknown value hide
        // the bar, end the loading state and clear the text.
        switch (obj)
        {
            case "start":
                StatusBarTextSyncValue = "Starting chat synchronization...";
                break;
            case "10":
                SyncProgress = 0.1;
                StatusBarTextSyncValue = "Retrieving encryption keys...";
                break;
            case "20":
                SyncProgress = 0.2;
                StatusBarTextSyncValue = "Fetching chat data...";
                break;
            case "30":
                SyncProgress = 0.3;
                StatusBarTextSyncValue = "Decrypting data...";
                break;
            case "40":
                SyncProgress = 0.4;
                StatusBarTextSyncValue = "Checking for updates...";
                break;
            case "50":
                SyncProgress = 0.5;
                StatusBarTextSyncValue = "Applying updates...";
                break;
            case "60":
                SyncProgress = 0.6;
                StatusBarTextSyncValue = "Saving to local database...";
                break;
            case "70":
                SyncProgress = 0.7;
                StatusBarTextSyncValue = "Refreshing chat list...";
                break;
            case "80":
                SyncProgress = 0.8;
                StatusBarTextSyncValue = "Finalizing synchronization...";
                break;
            case "90":
                SyncProgress = 0.9;
                StatusBarTextSyncValue = "Cleaning up...";
                break;
            case "100":
                SyncProgress = 1.0;
                StatusBarTextSyncValue = "Finishing...";
                break;
            case "end":
                NeedProgressBar = false;
                LoadingChats = false;
                StatusBarTextSyncValue = "";
                break;
            default:
                NeedProgressBar = false;
                LoadingChats = false;
                StatusBarTextSyncValue = "";
                break;
        }
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();

        try
        {
            // If the hub never becomes ready, the throw lands in the catch below, which logs it,
            // so nothing is subscribed or loaded.
            await WaitUntilHubIsReady();

            // Chat events go through the debounced request, so a burst of hub events leads to one
            // reload, while invite events reload the invites at once.
            _centralHub.GroupChats.Subscribe("groupChats", async (obj) => { RequestUpdateChatsList(); });
            _centralHub.GroupChats.Subscribe("groupChatsInvite", async (obj) => { await UpdateChatsInvitesList(); });
            _notificationEventService.Subscribe("events_groupchats_page", async (obj) => { await ChangeSystemStatus(obj); });
            _notificationEventServiceSync.Subscribe("events_groupchats_page_sync", async (obj) => { await ChangeSyncStatus(obj); });

            _systemNewsMessagesService.Subscribe("sys_news_group_chats", async (obj) => { StartMarquee(); });

            _centralHub.Removal.Subscribe("groupChats", async (obj) => { RequestUpdateChatsList(); });
            _centralHub.Removal.Subscribe("groupChat_status", async (obj) => { ChangeChatStatus(obj); });

            // The marquee is built before the lists are loaded; later news events rebuild it
            // through the "sys_news_group_chats" subscription.
            StartMarquee();
            LoadingChats = true;
            StatusBarTextSyncValue = "Syncing chats...";
            await InitializeChatsList();
            await InitializeChatsInvitesList();
            
            // The merge service's tasks start only after both lists have loaded once, and the sync
            // text and loading flag are cleared afterwards.
            _mergeService.StartTasks();
            StatusBarTextSyncValue = "";
            LoadingChats = false;
            
        }
        catch (Exception ex)
        {
            await _slackLogger.LogAsync("Failed On appearing chats: " + ex.Message);
        }
    }

    private async Task ChangeChatStatus(object obj)
    {
        try
        {
            // Any payload that is not a ChatStatusUpdate is ignored.
            if (obj is not ChatStatusUpdate update)
                return;

            // Searches only the visible filtered collection, so a chat hidden by the current
            // search is not updated here; a found chat is the same instance held in AllChats.
            var chat = Chats.FirstOrDefault(m => m.Id == update.ChatId);
            if (chat != null)
            {
                chat.ChatStatus = update.Status;
            }
        }
        catch (Exception ex)
        {
            await _slackLogger.LogAsync("Failed to update message status: " + ex.Message);
        }
    }

    public void RequestUpdateChatsList(int delayMs = 150)
    {
        _updateChatsDebounceCts?.Cancel();

        // The new source is also kept in a local, so the delay below waits on the token of this
        // request even after the field has moved on to a newer one.
        var cts = _updateChatsDebounceCts = new CancellationTokenSource();

        Task.Run(async () =>
        {
            try
            {
                // With the default of 150 ms, three events that arrive 50 ms apart cancel the
                // first two delays, and UpdateChatsList runs once, 150 ms after the last event.
                await Task.Delay(delayMs, cts.Token);
                await UpdateChatsList();
            }
            catch (TaskCanceledException)
            {
            }
        });
    }

    private async Task WaitUntilHubIsReady()
    {
        var maxAttempts = 10;
        var delayMs = 200;

        // Polls at most 10 times, 200 ms apart, so it gives up after about two seconds if the
        // GroupChats client is still null.
        for (int i = 0; i < maxAttempts; i++)
        {
            if (_centralHub?.GroupChats != null)
                return;

            await Task.Delay(delayMs);
        }

        throw new Exception("CentralHub PrivateChats is not initialized.");
    }

    private async Task StartMarquee()
    {
        try
        {
            // Cancelling the previous source and clearing the label first means a rebuild always
            // starts from an empty label.
            _marqueeCts?.Cancel();
            _marqueeCts = new CancellationTokenSource();
            var token = _marqueeCts.Token;

            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                if (MarqueeLabel?.Handler != null)
                {
                    try { MarqueeLabel.AbortAnimation("MarqueeScrollAnim"); }
                    catch { }
                    finally { MarqueeLabel.FormattedText = null; }
                }
            });
            
            var messages = _systemNewsMessagesService.NewsMessages;

            // Takes the informational version, falls back to the assembly version and then to
            // "unknown".
            var currentVersion = Assembly.GetExecutingAssembly()
                .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?
                .InformationalVersion
                ?? Assembly.GetExecutingAssembly().GetName().Version?.ToString()
                ?? "unknown";

            // Keeps only the text before the first '+', which drops any build-metadata suffix so
            // the result can be compared with the version held in AppInfo.
            var cleanCurrentVersion = currentVersion.Split('+')[0];    

            // When AppInfo's version equals the running version, messages whose status is "update"
            // (in any letter case) are left out; otherwise every message is shown.
            var filteredMessages = _systemNewsMessagesService.AppInfo?.AppVersion == cleanCurrentVersion
                ? messages.Where(m => !string.Equals(m.Status, "update", StringComparison.OrdinalIgnoreCase)).ToList()
                : messages.ToList();

            if (!filteredMessages.Any())
            {
                MarqueeLabel.FormattedText = null;
                return;
            }

            var formatted = new FormattedString();
            // Each message becomes two spans: a yellow warning sign and its text in the status
            // colour with trailing spaces. The whole list is repeated three times, so two messages
            // give twelve spans.
            const int repeatCount = 3;

            for (int i = 0; i < repeatCount; i++)
            {
                foreach (var msg in filteredMessages)
                {
                    formatted.Spans.Add(new Span { Text = "⚠ ", TextColor = Colors.Yellow });
                    formatted.Spans.Add(new Span { Text = msg.MessageText + "   ", TextColor = GetColorByStatus(msg.Status) });
                }
            }

            // The label is assigned on the main thread, because this method can run from a
            // background news-event handler.
            await MainThread.InvokeOnMainThreadAsync(async () =>
            {
                MarqueeLabel.FormattedText = formatted;
            });
        }
        catch (Exception ex)
        {
            await _slackLogger.LogAsync("Error while starting marquee: " + ex.Message);
        }
    }

    /// <summary>
    /// Status is matched case-insensitively through ToLower; any status not listed falls back to
    /// white.
    /// </summary>
    private Color GetColorByStatus(string status)
        => status.ToLower() switch
        {
            "critical" => Color.FromArgb("#FF4C78"),
            "subscription" => Colors.OrangeRed,
            "warning" => Color.FromArgb("#FFB86C"),
            "update" => Color.FromArgb("#BD93F9"),
            "announcement" => Color.FromArgb("#CFA0FF"),
            "info" => Color.FromArgb("#8BE9FD"),
            "event" => Color.FromArgb("#9995B7"),
            _ => Color.FromArgb("#FFFFFF")
        };

    private async Task<bool> ShowSubscriptionModalAsync()
    {
        if (_isModalChatOpen)
            return false;

        _isModalChatOpen = true;

        try
        {
            // The modal receives this completion source and sets the result; awaiting tcs.Task
            // below suspends the method until the user answers.
            var tcs = new TaskCompletionSource<bool>();
            var subsModal = new SubscriptionExpiredModal();

            subsModal.SetCompletionSource(tcs);

            // If the modal closes without setting a result, it completes with false, so the await
            // below never hangs.
            subsModal.Disappearing += (s, e) =>
            {
                if (!tcs.Task.IsCompleted)
                    tcs.TrySetResult(false);
            };

            await Application.Current.MainPage.Navigation.PushModalAsync(subsModal, false);

            var result = await tcs.Task;
            if (result)
            {
                // Refreshes the user's data only when the modal reports success.
                await _authManager.GetUserData();
            }
            return result;
        }
        finally
        {
            // Runs on both success and exception, so the guard flag never stays set and blocks
            // later modals.
            _isModalChatOpen = false;
        }
    }

    private async Task WaitForLayout(VisualElement element)
    {
        int attempts = 0;
        // Polls every 50 ms for at most 20 attempts, about one second, and returns quietly even if
        // the element still has no size.
        while ((element.Width <= 0 || element.Height <= 0) && attempts < 20)
        {
            await Task.Delay(50);
            attempts++;
        }
    }
    
    protected override async void OnDisappearing()
    {
        base.OnDisappearing();

        try
        {
            // The keys must match those used in OnAppearing, because handlers are removed by key;
            // the "groupChats" key is dropped from both the GroupChats and Removal hubs.
            _centralHub.GroupChats.Unsubscribe("groupChats");
            _centralHub.GroupChats.Unsubscribe("groupChatsInvite");

            _notificationEventService.Unsubscribe("events_groupchats_page");
            _notificationEventServiceSync.Unsubscribe("events_groupchats_page_sync");

            _systemNewsMessagesService.Unsubscribe("sys_news_group_chats");

            _centralHub.Removal.Unsubscribe("groupChats");
            _centralHub.Removal.Unsubscribe("groupChat_status");

            _marqueeCts?.Cancel();
            _marqueeCts = null;

            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                if (MarqueeLabel?.Handler != null)
                {
                    // Any error from stopping the animation is swallowed, and the label text is
                    // cleared in finally either way.
                    try { MarqueeLabel.AbortAnimation("MarqueeScrollAnim"); }
                    catch { }
                    finally { MarqueeLabel.FormattedText = null; }
                }
            });
        }
        catch (Exception ex)
        {
            await _slackLogger.LogAsync("Failed On disappearing chats: " + ex.Message);
        }
    }

    private async Task InitializeChatsList()
    {
        try
        {
            var chats = await _chatManager.GetChatsAsync();
            
            // Replaces the full snapshot and then re-filters, so a search typed before loading is
            // applied to the first results.
            AllChats = chats.ToList();
            ApplySearchFilter();
        }
        catch (Exception ex)
        {
            await _slackLogger.LogAsync("Failed to load group chats: " + ex.Message);
        }
    }

    private async Task InitializeChatsInvitesList()
    {
        try
        {
            var invites = await _chatInvitesManager.GetPendingChatsInvitesAsync();
            
            AllInvites = invites.ToList();
            // Also re-filters chats, using the AllChats already loaded by the preceding call.
            ApplySearchFilter();
        }
        catch (Exception ex)
        {
            await _slackLogger.LogAsync("Failed to load invites: " + ex.Message);
        }
    }

    private async Task UpdateChatsList()
    {
        // Serialises refreshes so two overlapping reloads cannot interleave their AllChats
        // assignment and collection edits; the finally releases the lock even on the early return
        // for a null result.
        await _chatsUpdateLock.WaitAsync();
        try
        {
            List<GroupChat> serviceChats = await _chatManager.GetChatsAsync();
            if (serviceChats == null) return;
            
            AllChats = serviceChats.ToList();
            await MainThread.InvokeOnMainThreadAsync(() => ApplySearchFilter());
        }
        catch (Exception ex)
        {
            await _slackLogger.LogAsync("Failed to update group chats: " + ex.Message);
        }
        finally
        {
            _chatsUpdateLock.Release();
        }
    }

    private bool AreChatsEqual(GroupChat chat1, GroupChat chat2)
    {
        // Two chats count as different when the name, last message id, status, UpdatedChat or
        // DisplayTimestamp differ; a null last message on both sides counts as equal.
        if (chat1.Name != chat2.Name ||
            chat1.LastMessage?.Id != chat2.LastMessage?.Id ||
            chat1.ChatStatus != chat2.ChatStatus ||
            chat1.UpdatedChat != chat2.UpdatedChat ||
            chat1.DisplayTimestamp != chat2.DisplayTimestamp)
        {
            return false;
        }

        return true;
    }

    private async Task UpdateChatsInvitesList()
    {
        try
        {
            List<GroupChatInvite> serviceChats = await _chatInvitesManager.GetPendingChatsInvitesAsync();
            // A null result leaves the current invites and the visible list unchanged.
            if (serviceChats == null) return;
            
            AllInvites = serviceChats.ToList();
            await MainThread.InvokeOnMainThreadAsync(() => ApplySearchFilter());
        }
        catch (Exception ex)
        {
            await _slackLogger.LogAsync("Failed to update invites: " + ex.Message);
        }
    }
    
    private void ApplySearchFilter()
    {
        // A blank or whitespace query shows everything; otherwise matching is a case-insensitive
        // substring test, so "dev" matches "DevOps" and "Android dev", and items with a null name
        // are left out.
        var filteredChats = string.IsNullOrWhiteSpace(SearchQuery)
            ? AllChats
            : AllChats.Where(c => c.Name?.Contains(SearchQuery, StringComparison.OrdinalIgnoreCase) ?? false).ToList();

        var filteredInvites = string.IsNullOrWhiteSpace(SearchQuery)
            ? AllInvites
            : AllInvites.Where(i => i.ChatName?.Contains(SearchQuery, StringComparison.OrdinalIgnoreCase) ?? false).ToList();

        UpdateFilteredCollection(Chats, filteredChats);
        UpdateFilteredCollection(Invites, filteredInvites);
    }

    /// <summary>
    /// Brings the bound collection in line with the filtered list through single removes, adds,
    /// replacements and moves rather than replacing the collection, so the bound view receives
    /// item-level change notifications.
    /// </summary>
    private void UpdateFilteredCollection<T>(ObservableCollection<T> collection, List<T> filtered)
        where T : class
    {
        if (collection == null) return;

        // First removes items no longer present, using a copied list because removing while
        // enumerating the collection itself would throw.
        foreach (var item in collection.Where(c => !filtered.Contains(c)).ToList())
        {
            collection.Remove(item);
        }

        foreach (var item in filtered)
        {
            // Looks up the item by reference, since the class constraint makes == a reference
            // comparison; new items are appended at the end.
            var existing = collection.FirstOrDefault(c => c == item);
            if (existing == null)
            {
                collection.Add(item);
            }
            else if (!AreItemsEqual(existing, item))
            {
                collection[collection.IndexOf(existing)] = item;
            }
        }

        // Only types that declare DisplayTimestamp are sorted, newest first; a null timestamp
        // sorts last in this descending order.
        if (typeof(T).GetProperty("DisplayTimestamp") != null)
        {
            var sorted = collection.OrderByDescending(c => (DateTime?)((dynamic)c).DisplayTimestamp).ToList();
            // After each step, positions 0 to i match the sorted order. For example, [B, D] where
            // D is newer becomes [D, B] through a single Move(1, 0), and items already in place
            // are not moved.
            for (int i = 0; i < sorted.Count; i++)
            {
                var item = sorted[i];
                var oldIndex = collection.IndexOf(item);
                if (oldIndex != i && oldIndex >= 0)
                {
                    collection.Move(oldIndex, i);
                }
            }
        }
    }
}
