/*
 * Code-behind for the contacts page, which binds to itself: it loads users from _userManager into
 * Users, filters them by a debounced SearchQuery, and starts outgoing audio or video calls from
 * each row. On appearing it waits for _centralHub.Calls, subscribes to user-list, status and news
 * events, starts the news ticker and loads users. On disappearing it stops the ticker and drops
 * the news subscription. The ticker is one cancellable loop tracked by _marqueeCts, so each
 * restart cancels the previous run before it builds new text.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Reflection;
using Terminus.BLL.Interfaces;
using Terminus.DAL.Models.DataBaseModels;
using Terminus.DAL.Models.LocalModels.System;
using Terminus.Helpers;
using Terminus.Pages.Modals;
using Terminus.Settings.Settings;

namespace Terminus.Pages.Main;

[StaticPage]
public partial class CallsPage : ContentPage, INotifyPropertyChanged
{
    private readonly ICentralHubClient _centralHub;
    private readonly IMergeService _mergeService;
    private readonly ISlackLogger _slackLogger;
    /// <summary>
    /// Set while the subscription modal is shown, so a second call to ShowSubscriptionModalAsync
    /// returns false instead of stacking another modal; the finally block there clears it.
    /// </summary>
    private bool _isModalChatOpen;

    readonly INotificationEventService _notificationEventService;
    private readonly IUserManager _userManager;
    private readonly IAuthManager _authManager;
    /// <summary>
    /// Token source of the most recent pending search; each keystroke cancels it and creates a new
    /// one, so only the last query in the debounce window runs.
    /// </summary>
    private CancellationTokenSource _searchCancellationTokenSource;
    private readonly ISystemNewsMessagesService _systemNewsMessagesService;

    /// <summary>
    /// Controls the running ticker loop in StartMarquee; it is replaced on every restart, and
    /// OnDisappearing cancels it and sets it to null.
    /// </summary>
    private CancellationTokenSource? _marqueeCts;
    private string _statusBarTextValue;
    private bool _loadingCalls;
    private bool _isModalMenuOpen;
    private string _searchQuery;

    /// <summary>
    /// The collection is replaced as a whole rather than edited in place, so every update must
    /// raise PropertyChanged for Users or the CollectionView keeps showing the old instance.
    /// </summary>
    public ObservableCollection<UserModel> Users { get; set; }

    public string StatusBarTextValue
    {
        get => _statusBarTextValue;
        set
        {
            // Skipping equal values avoids raising PropertyChanged when the bound label already
            // shows this text.
            if (_statusBarTextValue != value)
            {
                _statusBarTextValue = value;
                OnPropertyChanged(nameof(StatusBarTextValue));
            }
        }
    }

    public bool LoadingCalls
    {
        get => _loadingCalls;
        set
        {
            if (_loadingCalls != value)
            {
                _loadingCalls = value;
                OnPropertyChanged(nameof(LoadingCalls));
            }
        }
    }

    public string SearchQuery
    {
        get => _searchQuery;
        set
        {
            // The equality check also stops the two-way Entry binding from restarting the debounce
            // when it writes back the same text.
            if (_searchQuery != value)
            {
                _searchQuery = value;
                OnPropertyChanged(nameof(SearchQuery));
                DebounceFilterChats();
            }
        }
    }

    /// <summary>
    /// Each call cancels the previous delay, so for keystrokes "a" then "ab" typed 200 ms apart
    /// only "ab" is filtered, 500 ms after the last key. FilterUsers runs on a pool thread, not the
    /// UI thread.
    /// </summary>
    private void DebounceFilterChats()
    {
        _searchCancellationTokenSource?.Cancel();
        _searchCancellationTokenSource = new CancellationTokenSource();
        var token = _searchCancellationTokenSource.Token;

        Task.Run(async () =>
        {
            try
            {
                await Task.Delay(500, token); // debounce 500ms
                await FilterUsers();
            }
            catch (TaskCanceledException)
            {
                // A cancelled delay is the normal result of a superseded keystroke; it is logged
                // and otherwise ignored.
                await this._slackLogger.LogAsync("TaskCanceledException filter");
            }
        }, token);
    }


    /// <summary>
    /// Puts a fixed label in front of whatever payload the notification carries, formatted through
    /// its ToString.
    /// </summary>
    private async Task ChangeSystemStatus(object obj)
    {
        StatusBarTextValue = $"System status: {obj}";
    }

    public event PropertyChangedEventHandler PropertyChanged;

    protected virtual void OnPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }


    public CallsPage(
        ICentralHubClient centralHub,
        ISlackLogger slackLogger,
        IUserManager userManager,
        IMergeService mergeService,
        IAuthManager authManager,
        INotificationEventService notificationEventService,
        ISystemNewsMessagesService systemNewsMessagesService)
    {
        InitializeComponent();
        _centralHub = centralHub;
        _slackLogger = slackLogger;
        _authManager = authManager;
        _notificationEventService = notificationEventService;
        _systemNewsMessagesService = systemNewsMessagesService;
        _userManager = userManager;
        _mergeService = mergeService;
        _isModalMenuOpen = false;

        // The page is its own binding source, which is why it implements INotifyPropertyChanged
        // and the XAML binds straight to StatusBarTextValue, SearchQuery and Users.
        BindingContext = this;
        ChangeSystemStatus("Silent. Safe. Terminus.");
    }

    /// <summary>
    /// Order matters here: the hub must exist before subscribing to its Calls channel, and the
    /// LoadingCalls flag wraps both the user load and the merge start. Any failure, including a hub
    /// wait that times out, is logged and the page stays on screen.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        try
        {
            await WaitUntilHubIsReady();
            // Any "users" event from the hub reloads the full list, which replaces any search
            // results on screen.
            _centralHub.Calls.Subscribe("users", async (obj) => await UpdateUsersList());

            _notificationEventService.Subscribe("events_calls_page", async (obj) => await this.ChangeSystemStatus(obj));
            _systemNewsMessagesService.Subscribe("sys_news_calls", async (obj) => { StartMarquee(); });

            // Not awaited: the ticker's task finishes only when its loop is cancelled, so awaiting
            // it would block the user load below.
            StartMarquee();

            LoadingCalls = true;
            await UpdateUsersList();
            await _mergeService.StartTasksAsync();
            LoadingCalls = false;
        }
        catch (Exception ex)
        {
            LoadingCalls = false;
            await this._slackLogger.LogAsync($"Failed On appearing calls: {ex.Message}");
        }
    }

    /// <summary>
    /// Checks for _centralHub.Calls up to 10 times, 200 ms apart, so the page waits about 2 seconds
    /// at most before throwing.
    /// </summary>
    private async Task WaitUntilHubIsReady()
    {
        const int maxAttempts = 10;
        const int delayMs = 200;

        for (int i = 0; i < maxAttempts; i++)
        {
            if (_centralHub?.Calls != null)
            {
                return; // all good
            }

            await Task.Delay(delayMs);
        }

        throw new Exception("CentralHub PrivateChats is not initialized.");
    }

    /// <summary>
    /// Rebuilds the news ticker: it stops the previous run, picks the messages to show, builds
    /// coloured spans and scrolls them right to left until _marqueeCts is cancelled. It is called
    /// on appearing and on every news event, so each call must first tear down the old animation.
    /// </summary>
    private async Task StartMarquee()
    {
        try
        {
            _marqueeCts?.Cancel();
            _marqueeCts = new CancellationTokenSource();
            var token = _marqueeCts.Token;

            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                // Only touches the label once it has a platform handler, that is, once it is
                // attached to a native view.
                if (MarqueeLabel?.Handler != null)
                {
                    try
                    {
                        MarqueeLabel.AbortAnimation("MarqueeScrollAnim");
                    }
                    catch
                    {

                    }
                    finally
                    {
                        MarqueeLabel.FormattedText = null;
                    }
                }
            });

            var messages = _systemNewsMessagesService.NewsMessages;

            // Works out the running version: the informational version if present, else the
            // assembly version, else "unknown".
            var assembly = Assembly.GetExecutingAssembly();
            var informationalVersion = assembly
                .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;

            if (informationalVersion is null)
            {
                informationalVersion = assembly.GetName().Version?.ToString() ?? "unknown";
            }

            // Drops build metadata after '+', so "1.4.0+build5" compares as "1.4.0".
            var version = informationalVersion.Split('+')[0];

            // When AppInfo.AppVersion equals the running version, messages whose Status is
            // "update" (any case) are dropped; otherwise, including when AppInfo is null, all
            // messages are copied into a new list.
            var validMessages = _systemNewsMessagesService.AppInfo?.AppVersion == version
                ? messages.Where(m => !string.Equals(m.Status, "update", StringComparison.OrdinalIgnoreCase)).ToList()
                : [.. messages];

            // With nothing to show, the label is emptied and no animation starts.
            if (!validMessages.Any())
            {
                MarqueeLabel.FormattedText = null;
                return;
            }

            var formatted = new FormattedString();
            // The message list is written three times in a row, each message preceded by a yellow
            // warning sign, so two messages give twelve spans.
            for (int i = 0; i < 3; i++)
            {
                foreach (var m in validMessages)
                {
                    formatted.Spans.Add(new Span { Text = "⚠ ", TextColor = Colors.Yellow });
                    formatted.Spans.Add(new Span
                    {
                        Text = m.MessageText + "   ",
                        TextColor = GetColorByStatus(m.Status)
                    });
                }
            }

            // Layout, measuring and the animation all run on the main thread; this await lasts
            // until the loop below is cancelled.
            await MainThread.InvokeOnMainThreadAsync(async () =>
            {
                await WaitForLayout(MarqueeScroll);

                // The label is hidden and placed at the right edge before the new text is set, and
                // shown only after it is measured, so it never flashes at its old position.
                MarqueeLabel.Opacity = 0;
                MarqueeLabel.TranslationX = MarqueeScroll.Width;
                MarqueeLabel.FormattedText = formatted;

                await WaitForLayout(MarqueeLabel);
                MarqueeLabel.Opacity = 1;

                double labelWidth = MarqueeLabel.Width;
                double scrollWidth = MarqueeScroll.Width;

                // Text that fits inside the visible strip is not animated.
                if (labelWidth <= scrollWidth)
                {
                    MarqueeLabel.TranslationX = 0;
                    return;
                }

                double speedPxPerSec = 50;
                // Time to cover the label's width plus the strip's width at 50 px/s; for a 900 px
                // label in a 300 px strip that is 1200 / 50 * 1000 = 24000 ms per pass.
                uint duration = (uint)((labelWidth + scrollWidth) / speedPxPerSec * 1000);

                // Runs one pass after another until the token is cancelled; each pass is awaited
                // through a TaskCompletionSource that the finish callback or the cancellation
                // check completes.
                async Task LoopAnimation()
                {
                    while (!token.IsCancellationRequested)
                    {
                        MarqueeLabel.TranslationX = scrollWidth;

                        var tcs = new TaskCompletionSource<bool>();
                        MarqueeLabel.Animate("MarqueeScrollAnim"
                            , progress =>
                            {
                                // Checked on every frame, so cancellation stops the label mid-pass
                                // and releases the awaiting loop with false; the while condition
                                // then ends the loop.
                                if (token.IsCancellationRequested)
                                {
                                    MarqueeLabel.AbortAnimation("MarqueeScrollAnim");
                                    tcs.TrySetResult(false);
                                    return;
                                }
                                // Progress 0 puts the label's left edge at the strip's right edge;
                                // progress 1 moves it to -labelWidth, where its right edge has
                                // just left the strip on the left.
                                MarqueeLabel.TranslationX = scrollWidth + (-labelWidth - scrollWidth) * progress;
                            }
                            , rate: 16
                            , length: duration
                            , easing: Easing.Linear
                            , finished: (v, c) => tcs.TrySetResult(true));

                        await tcs.Task;
                    }
                }


                await LoopAnimation();
            });
        }
        catch (Exception ex)
        {
            await _slackLogger.LogAsync("Error while starting marquee: " + ex.Message);
        }
    }


    /// <summary>
    /// Maps a status, compared in lower case, to its text colour; any status not listed is drawn
    /// white.
    /// </summary>
    private Color GetColorByStatus(string status)
    {
        return status.ToLower() switch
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
    }

    /// <summary>
    /// Shows SubscriptionExpiredModal and waits for its answer, passing it the completion source
    /// through SetCompletionSource. If the modal disappears first, the Disappearing handler
    /// completes the source with false, so the await cannot hang. A true answer reloads user data
    /// through _authManager.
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

            modal.Disappearing += (s, e) =>
            {
                if (!tcs.Task.IsCompleted)
                    tcs.TrySetResult(false);
            };

            await Application.Current.MainPage.Navigation.PushModalAsync(modal, false);

            bool result = await tcs.Task;

            if (result)
            {
                await _authManager.GetUserData();
            }

            return result;
        }
        finally
        {
            _isModalChatOpen = false;
        }
    }


    /// <summary>
    /// Checks every 50 ms until the element has a positive width and height, giving up after 20
    /// tries, about 1 second; it never throws, so callers may still read zero sizes.
    /// </summary>
    private async Task WaitForLayout(VisualElement element)
    {
        int attempts = 0;
        while ((element.Width <= 0 || element.Height <= 0) && attempts < 20)
        {
            await Task.Delay(50);
            attempts++;
        }
    }

    /// <summary>
    /// Loads every user with avatars and swaps in a new collection; on failure the error is logged
    /// and the current list stays.
    /// </summary>
    private async Task UpdateUsersList()
    {
        try
        {
            List<UserModel> users = await _userManager.GetAllUsersWithAvatarAsync();

            Users = new ObservableCollection<UserModel>(users);

            OnPropertyChanged(nameof(Users));
        }
        catch (Exception ex)
        {
            await _slackLogger.LogAsync("Failed On appearing users on calls: " + ex.Message);
        }
    }

    /// <summary>
    /// An empty or null query reloads all users through GetAllUsersAsync; otherwise the list
    /// becomes the results of GetUserBySearch. It runs from the debounce task, off the UI thread.
    /// </summary>
    private async Task FilterUsers()
    {
        try
        {
            if (string.IsNullOrEmpty(SearchQuery))
            {
                var users = await _userManager.GetAllUsersAsync();

                Users = new ObservableCollection<UserModel>(users);

                OnPropertyChanged(nameof(Users));
                return;
            }

            var responseAllowedUsers = await _userManager.GetUserBySearch(SearchQuery);
            Users = new ObservableCollection<UserModel>(responseAllowedUsers);

            OnPropertyChanged(nameof(Users));
        }
        catch (Exception ex)
        {
            await _slackLogger.LogAsync($"Error while filtering users: " + ex.Message);
        }
    }


    /// <summary>
    /// The button's CommandParameter is bound to the row's UserModel, and any other value is
    /// ignored. The username is stored in CallSettings before navigating to CallPage as an outgoing
    /// audio call; the full name is URI-escaped because it may contain spaces or symbols.
    /// </summary>
    private async void OnCallUserTapped(object sender, EventArgs e)
    {
        try
        {
            // get data
            if (sender is ImageButton button)
            {
                if (button.CommandParameter is not UserModel chat)
                    return;

                string usernameValue = chat.UserName;
                string chatNameValue = chat.FullName;
                CallSettings.Instance.CURRENT_CALL_USER_USERNAME = usernameValue;
                await Shell.Current.GoToAsync($"/CallPage?type=outgoing&callType=audio&username={usernameValue}&name={Uri.EscapeDataString(chatNameValue)}", true);
            }
        }
        catch (Exception ex)
        {
            await _slackLogger.LogAsync($"Error while loading call page for user: " + ex.Message);
        }
    }

    /// <summary>
    /// Same as OnCallUserTapped, except that the route asks for a video call.
    /// </summary>
    private async void OnVideoCallUserTapped(object sender, EventArgs e)
    {
        try
        {
            // get data
            if (sender is ImageButton button)
            {
                if (button.CommandParameter is not UserModel chat)
                    return;

                string usernameValue = chat.UserName;
                string chatNameValue = chat.FullName;
                CallSettings.Instance.CURRENT_CALL_USER_USERNAME = usernameValue;
                await Shell.Current.GoToAsync($"/CallPage?type=outgoing&callType=video&username={usernameValue}&name={Uri.EscapeDataString(chatNameValue)}", true);
            }
        }
        catch (Exception ex)
        {
            await _slackLogger.LogAsync($"Error while loading call page for user: " + ex.Message);
        }
    }

    /// <summary>
    /// The bottom-bar handlers switch to absolute Shell routes without animation; OnCallTapped
    /// targets this same page.
    /// </summary>
    private async void OnFlashTapped(object sender, EventArgs e)
    {
        await Shell.Current.GoToAsync("//ChatsPage", false);
    }

    private async void OnGFlashTapped(object sender, EventArgs e)
    {
        await Shell.Current.GoToAsync("//GroupChatsPage", false);
    }

    private async void OnMailTapped(object sender, EventArgs e)
    {
        await Shell.Current.GoToAsync("//MailsPage", false);
    }

    private async void OnCallTapped(object sender, EventArgs e)
    {
        await Shell.Current.GoToAsync("//CallsPage", false);
    }

    private async void OnGroupCallTapped(object sender, EventArgs e)
    {
        await Shell.Current.GoToAsync("//GroupCallsPage", false);
    }

    private async void OnRegisterInterestClicked(object sender, EventArgs e)
    {
        // Opens the modal on this page's own navigation stack, without animation.
        await Navigation.PushModalAsync(new RegisterInterestModal(), false);
    }

    private async void OnOpenMenuClicked(object sender, EventArgs e)
    {
        Shell.Current.FlyoutIsPresented = true;
    }

    /// <summary>
    /// The news subscription is removed first so that no news event restarts the ticker while the
    /// page is hidden. Cancelling _marqueeCts then ends the loop in StartMarquee, and the running
    /// animation is stopped and the text cleared on the main thread.
    /// </summary>
    protected override async void OnDisappearing()
    {
        base.OnDisappearing();
        try
        {
            _systemNewsMessagesService.Unsubscribe("sys_news_calls");
            _notificationEventService.Unsubscribe("events_calls_page");

            _marqueeCts?.Cancel();
            _marqueeCts = null;
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                if (MarqueeLabel?.Handler != null)
                {
                    try
                    {
                        MarqueeLabel.AbortAnimation("MarqueeScrollAnim");
                    }
                    catch
                    {

                    }
                    finally
                    {
                        MarqueeLabel.FormattedText = null;
                    }
                }
            });
        }
        catch (Exception ex)
        {
            await _slackLogger.LogAsync($"Failed On disappearing chats: " + ex.Message);
        }
    }

    /// <summary>
    /// Returning true consumes the hardware back button, so it never navigates away from this page.
    /// </summary>
    protected override bool OnBackButtonPressed()
    {
        return true;
    }
}
