/*
 * Runs the outgoing-call screen. Shell query parameters set the callee's username, display name
 * and call type. OnAppearing then subscribes to hub and notification messages, loads the avatar
 * and sends one call request. It also starts a timer that plays a looping ring and, after 120
 * seconds, hangs up and returns to the calls list. The cancel button, the back button, hub
 * messages, navigation away, OnDisappearing and Dispose all cancel the shared timer source, and
 * each of them either stops the ring player or leaves the page.
 */
using System.ComponentModel;
using Terminus.BLL.Interfaces;
using Microsoft.Maui.Graphics;
using Path = System.IO.Path;
using System.Runtime.CompilerServices;
using Terminus.DAL.Models.DataBaseModels.User;
using Plugin.Maui.Audio;
using Terminus.DAL.Models.DataBaseModels;

namespace Terminus.Pages.Call;

public partial class OutgoingCallPage : ContentPage, IQueryAttributable, INotifyPropertyChanged, IDisposable
{
    /// <summary>
    /// Set just before CallFriendAsync, so a later OnAppearing on the same page never sends a
    /// second request. ApplyQueryAttributes clears it.
    /// </summary>
    private bool _callRequestSent;
    private bool _disposed = false;
    private readonly ISlackLogger _slackLogger;
    private readonly ICentralHubClient _centralHub;
    /// <summary>
    /// Holds the current timer run. It is null whenever no timer is pending, because
    /// CancelCallTimer cancels it, disposes it and clears it.
    /// </summary>
    private CancellationTokenSource? _callTimerCts;
    private readonly INotificationEventService _notificationEventService;
    private readonly IUserManager _userManager;
    private UserAvatar _userAvatar;

    private readonly IAudioManager _audioManager;
    /// <summary>
    /// Non-null only between StartOutgoingRingAsync and StopOutgoingRing.
    /// </summary>
    private IAudioPlayer? _ringPlayer;

    public UserAvatar UserAvatar
    {
        get => _userAvatar;
        set
        {
            if (_userAvatar != value)
            {
                _userAvatar = value;
                OnPropertyChanged(nameof(UserAvatar));
            }
        }
    }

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

    private string _userName;
    public string UserName
    {
        get => _userName;
        set
        {
            if (_userName != value)
            {
                _userName = value;
                OnPropertyChanged(nameof(UserName));
            }
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Prefixes the value. The constructor's call gives "System status: Silent. Safe. Terminus.".
    /// </summary>
    private async Task ChangeSystemStatus(object obj)
    {
        StatusBarTextValue = $"System status: {obj}";
    }

    protected virtual async void OnPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Cleared on every exit path. While it is false, OnAppearing skips the call request and the
    /// timer.
    /// </summary>
    private bool _isCallActive = true;
    /// <summary>
    /// Handles messages on the hub's "outgoingCall" channel. Only these two string values do
    /// anything; any other value is ignored. "CancelTimerOutgoing" stops only the timeout and
    /// leaves the ring to OnDisappearing.
    /// </summary>
    async public Task ProceedLogic(object obj)
    {
        if (obj is "CancelTimerOutgoing")
        {
            CancelCallTimer();
        }
        else if (obj is "RejectCall")
        {
            RejectCall();
        }
    }

    /// <summary>
    /// Fires for every Shell navigation. If the destination is not this page, the timeout is
    /// cancelled, so it cannot hang up or navigate later from another screen.
    /// </summary>
    private void OnNavigated(object? sender, ShellNavigatedEventArgs e)
    {
        var currentPage = Shell.Current.CurrentPage;
        if (currentPage is not OutgoingCallPage)
            CancelCallTimer();
    }

    /// <summary>
    /// Leaves without calling CancelCallAsync. It is reached only from a hub message.
    /// </summary>
    private async void RejectCall()
    {
        CancelCallTimer();
        _isCallActive = false;
        await Shell.Current.GoToAsync("//CallsPage");
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        try
        {
            // The same keys are unsubscribed in OnDisappearing and Dispose, so each appearance
            // registers the handlers afresh.
            _centralHub.Calls.Subscribe("outgoingCall", async (obj) =>
            {
                await ProceedLogic(obj);
            });
            _notificationEventService.Subscribe("events_outgoingcall_page", async (obj) =>
            {
                await ChangeSystemStatus(obj);
            });
            // Runs before the guard below, so the avatar is reloaded on every appearance. An
            // unknown user gives a null avatar.
            var user = await _userManager.GetUserByUsernameAsync(UserName);
            UserAvatar = user?.Avatar;

            if (!_isCallActive || _callRequestSent)
                return;

            // The flag is set before the await. If the request throws, the catch below logs the
            // error and a reappearing page does not retry.
            _callRequestSent = true;
            await _centralHub.Calls.CallFriendAsync(UserName, Type);
            if (_isCallActive)
                StartCallTimer();
        }
        catch (Exception ex)
        {
            await _slackLogger.LogAsync("Failed On appearing calls: " + ex.Message);
        }
    }

    /// <summary>
    /// Returning true cancels the default back navigation. The page hangs up and queues its own
    /// navigation to the calls list on the main thread.
    /// </summary>
    protected override bool OnBackButtonPressed()
    {
        CancelCallTimer();
        _centralHub.Calls.CancelCallAsync(UserName);
        _isCallActive = false;
        MainThread.BeginInvokeOnMainThread(async () => await Shell.Current.GoToAsync("//CallsPage"));
        return true;
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        StopOutgoingRing();
        _centralHub.Calls.Unsubscribe("outgoingCall");
        _notificationEventService.Unsubscribe("events_outgoingcall_page");
        CancelCallTimer();
    }

    /// <summary>
    /// Started without being awaited. The first CancelCallTimer ends any earlier run, so only one
    /// countdown exists at a time. The ring starts before the 120-second delay. Cancelling during
    /// the delay throws TaskCanceledException, which the outer catch swallows.
    /// </summary>
    private async void StartCallTimer()
    {
        CancelCallTimer();

        _callTimerCts = new CancellationTokenSource();
        var token = _callTimerCts.Token;

        try
        {
            await StartOutgoingRingAsync();
            if (token.IsCancellationRequested)
            {
                StopOutgoingRing();
                return;
            }

            await Task.Delay(TimeSpan.FromSeconds(120), token);

            if (token.IsCancellationRequested)
                return;

            // Shows "Call ended" and then waits 2 more seconds on the same token. A cancel in that
            // window (for example the cancel button) still stops the automatic hang-up and
            // navigation.
            MainThread.BeginInvokeOnMainThread(async () =>
            {
                CallStatusLabel.Text = "Call ended";
                try
                {
                    await Task.Delay(2000, token);
                }
                catch (TaskCanceledException)
                {
                    return;
                }

                if (token.IsCancellationRequested)
                    return;

                await _centralHub.Calls.CancelCallAsync(UserName);
                _isCallActive = false;
                await Shell.Current.GoToAsync("//CallsPage");
            });
        }
        catch (TaskCanceledException)
        {
            return;
        }
    }

    /// <summary>
    /// Can be called repeatedly; with no timer pending it does nothing.
    /// </summary>
    private void CancelCallTimer()
    {
        _callTimerCts?.Cancel();
        _callTimerCts?.Dispose();
        _callTimerCts = null;
    }

    /// <summary>
    /// Clicked handler of the cancel ImageButton in the XAML. It hangs up, then returns to the
    /// calls list.
    /// </summary>
    private async void CancelCall(object sender, EventArgs e)
    {
        CancelCallTimer();
        await _centralHub.Calls.CancelCallAsync(UserName);
        _isCallActive = false;
        await Shell.Current.GoToAsync("//CallsPage");
    }

    /// <summary>
    /// Resetting both flags lets a reused page instance place a new call. Values are URL-unescaped,
    /// so "Alpha%20Beta" becomes "Alpha Beta". A missing key is logged and leaves the earlier value
    /// in place.
    /// </summary>
    public void ApplyQueryAttributes(IDictionary<string, object> query)
    {
        _isCallActive = true;
        _callRequestSent = false;

        if (query.TryGetValue("username", out var usernameValue))
            UserName = Uri.UnescapeDataString(usernameValue?.ToString());
        else
            _slackLogger.LogAsync("username parameter is missing.");

        if (query.TryGetValue("name", out var nameValue))
            Name = Uri.UnescapeDataString(nameValue?.ToString());
        else
            _slackLogger.LogAsync($"Name parameter is missing.");

        if (query.TryGetValue("type", out var typeValue))
            Type = Uri.UnescapeDataString(typeValue?.ToString());
        else
            _slackLogger.LogAsync("Type parameter is missing.");
    }

    /// <summary>
    /// The _disposed flag makes repeat calls no-ops. This is the only place the Navigated handler
    /// added in the constructor is removed.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;

        StopOutgoingRing();
        _disposed = true;
        Shell.Current.Navigated -= OnNavigated!;
        _centralHub.Calls.Unsubscribe("outgoingCall");
        _notificationEventService.Unsubscribe("events_outgoingcall_page");
        CancelCallTimer();
    }

    /// <summary>
    /// BindingContext is the page itself, so the XAML bindings read the properties below. The
    /// Navigated subscription made here lives until Dispose.
    /// </summary>
    public OutgoingCallPage(
        ISlackLogger slackLogger,
        IUserManager userManager,
        ICentralHubClient centralHub,
        INotificationEventService notificationEventService,
        IAudioManager audioManager)
    {
        InitializeComponent();
        BindingContext = this;
        _slackLogger = slackLogger;
        _userManager = userManager;
        _centralHub = centralHub;
        _notificationEventService = notificationEventService;
        Shell.Current.Navigated += OnNavigated!;
        _audioManager = audioManager;
        ChangeSystemStatus("Silent. Safe. Terminus.");
    }

    /// <summary>
    /// Stops any existing player first, so at most one ring plays. The packaged file is reopened on
    /// each start. Any failure is only logged, and the call goes on without sound.
    /// </summary>
    private async Task StartOutgoingRingAsync()
    {
        try
        {
            StopOutgoingRing();

            var stream = await FileSystem.OpenAppPackageFileAsync("outgoing_ring.mp3");

            _ringPlayer = _audioManager.CreatePlayer(stream);
            _ringPlayer.Loop = true;
            _ringPlayer.Volume = 0.80;
            _ringPlayer.Play();
        }
        catch (Exception ex)
        {
            _slackLogger.LogAsync("Failed to start outgoing ring: " + ex.Message);
        }
    }

    /// <summary>
    /// Errors are logged rather than thrown, because this runs from OnDisappearing and Dispose.
    /// </summary>
    private void StopOutgoingRing()
    {
        try
        {
            if (_ringPlayer != null)
            {
                _ringPlayer.Stop();
                _ringPlayer.Dispose();
                _ringPlayer = null;
            }
        }
        catch (Exception ex)
        {
            _slackLogger.LogAsync("Failed to stop outgoing ring: " + ex.Message);
        }
    }

    /// <summary>
    /// Every change re-splits the name into the two bound label lines before the change notice is
    /// raised.
    /// </summary>
    public string Name
    {
        get => _name;
        set
        {
            if (_name != value)
            {
                _name = value;
                SplitNameToLines(_name);
    
                OnPropertyChanged(nameof(Name));
            }
        }
    }

    private string _firstNameLine;
    public string FirstNameLine
    {
        get => _firstNameLine;
        set
        {
            if (_firstNameLine != value)
            {
                _firstNameLine = value;
                OnPropertyChanged(nameof(FirstNameLine));
            }
        }
    }

    private string _secondNameLine;
    public string SecondNameLine
    {
        get => _secondNameLine;
        set
        {
            if (_secondNameLine != value)
            {
                _secondNameLine = value;
                OnPropertyChanged(nameof(SecondNameLine));
            }
        }
    }

    /// <summary>
    /// Splits at the first space only. For example, "Alpha Beta Gamma" gives "Alpha" and "Beta
    /// Gamma". Trimming first means index 0 cannot occur, so a null, empty or one-word name puts
    /// the whole text on the first line and leaves the second line empty.
    /// </summary>
    private void SplitNameToLines(string fullName)
    {
        fullName = fullName?.Trim() ?? "";

        var spaceIdx = fullName.IndexOf(' ');
        if (spaceIdx <= 0)
        {
            FirstNameLine = fullName;
            SecondNameLine = "";
            return;
        }

        FirstNameLine = fullName.Substring(0, spaceIdx).Trim();
        SecondNameLine = fullName.Substring(spaceIdx + 1).Trim();
    }

    /// <summary>
    /// Starts as "", so a first Name of null still differs, runs the split and yields two empty
    /// lines.
    /// </summary>
    private string _name = "";
    private string _type;
    public string Type
    {
        get => _type;
        set
        {
            if (_type != value)
            {
                _type = value;
                OnPropertyChanged(nameof(Type));
            }
        }
    }
}
