/*
 * Runs the incoming-call page. Shell navigation passes the caller's username, display name,
 * session key and nonce, call id and ring time through ApplyQueryAttributes, which fills the bound
 * properties. When the page appears, it loads the avatar, sizes it to the screen, subscribes to
 * status events and starts a timer that runs a looping ring and a vibration loop side by side.
 * Accept and reject cancel that timer and send the choice through the hub. If nobody answers, the
 * page shows "Call ended" and goes to the calls page. Two cancellation sources are shared by the
 * timer, the vibration loop and every exit path.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Storage;
using Plugin.Maui.Audio;
using Terminus.BLL.Interfaces;
using Terminus.DAL.Models.DataBaseModels.User;
using Terminus.Settings.Settings;

namespace Terminus.Pages.Call;

public partial class IncomingCallPage : ContentPage, IQueryAttributable, System.ComponentModel.INotifyPropertyChanged, IDisposable
{
    private readonly ICentralHubClient _centralHub;
    private readonly IMergeService _mergeService;
    private readonly ISlackLogger _slackLogger;
    private readonly INotificationEventService _notificationEventService;
    private readonly IUserManager _userManager;
    private UserAvatar _userAvatar;

    private readonly IAudioManager _audioManager;
    private IAudioPlayer _ringPlayer;
    
    /// <summary>
    /// Ring length in seconds. It limits both the timeout wait and the vibration loop. The default
    /// of 120 is replaced by a parseable secondsRemaining query value.
    /// </summary>
    private int timerSeconds { get; set; } = 120;
    public string FromBackground { get; set; } = "false";
    /// <summary>
    /// Cancels the timeout wait and the 2000 ms "Call ended" pause. _vibrationCts stops the
    /// vibration loop and the last 500 ms pause. CancelCallTimer cancels both, disposes them and
    /// sets them to null.
    /// </summary>
    private CancellationTokenSource _callTimerCts;
    private CancellationTokenSource _vibrationCts;
    private bool _disposed;
    private string _statusBarTextValue;
    private string _sessionKey;
    private string _sessionNonce;
    private string _uniqueParticipantCallId;
    private string _firstNameLine;
    private string _secondNameLine;
    private string _userName;
    private string _name = "";

    /// <summary>
    /// Like the other bound properties, the setter raises PropertyChanged only when the value
    /// really changes, so bindings don't refresh for a repeated value.
    /// </summary>
    public string SessionKey
    {
        get => _sessionKey;
        set
        {
            if (_sessionKey != value)
            {
                _sessionKey = value;
                OnPropertyChanged(nameof(SessionKey));
            }
        }
    }

    public string SessionNonce
    {
        get => _sessionNonce;
        set
        {
            if (_sessionNonce != value)
            {
                _sessionNonce = value;
                OnPropertyChanged(nameof(SessionNonce));
            }
        }
    }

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

    public string UniqueParticipantCallId
    {
        get => _uniqueParticipantCallId;
        set
        {
            if (_uniqueParticipantCallId != value)
            {
                _uniqueParticipantCallId = value;
                OnPropertyChanged(nameof(UniqueParticipantCallId));
            }
        }
    }

    public string Name
    {
        get => _name;
        set
        {
            if (_name != value)
            {
                _name = value;
                // Splits the name into the two bound label lines before the change is announced,
                // so FirstNameLine and SecondNameLine already match the new name.
                SplitNameToLines(_name);
                OnPropertyChanged(nameof(Name));
            }
        }
    }

    public string FirstNameLine
    {
        get => _firstNameLine;
        set { if (_firstNameLine != value) { _firstNameLine = value; OnPropertyChanged(nameof(FirstNameLine)); } }
    }

    public string SecondNameLine
    {
        get => _secondNameLine;
        set { if (_secondNameLine != value) { _secondNameLine = value; OnPropertyChanged(nameof(SecondNameLine)); } }
    }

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

    public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

    protected virtual async void OnPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Handles objects published under the "events_incomingcall_page" key. Each object is formatted
    /// into the status-bar label, for example "System status: " followed by the object's ToString
    /// text.
    /// </summary>
    private async Task ChangeSystemStatus(object obj)
    {
        StatusBarTextValue = $"System status: {obj}";
    }

    public IncomingCallPage(
        IUserManager userManager, ICentralHubClient centralHub,
        ISlackLogger slackLogger, IMergeService mergeService, INotificationEventService notificationEventService,
        IAudioManager audioManager)
    {
        InitializeComponent();
        // The page is its own binding source, so the XAML bindings resolve against the properties
        // declared here.
        BindingContext = this;

        _centralHub = centralHub;
        _userManager = userManager;
        _notificationEventService = notificationEventService;
        _slackLogger = slackLogger;
        _mergeService = mergeService;
        _audioManager = audioManager;

        // This handler stays attached for the page's whole life and is only removed in Dispose.
        Shell.Current.Navigated += OnNavigated;

        ChangeSystemStatus("Silent. Safe. Terminus.");
    }

    private async Task StartIncomingRingAsync()
    {
        try
        {
            // Releases any earlier player first, so calling this again never leaves two looping
            // rings playing.
            StopIncomingRing();
            var stream = await FileSystem.OpenAppPackageFileAsync("incoming_ring.mp3");
            _ringPlayer = _audioManager.CreatePlayer(stream);
            // The player loops until StopIncomingRing runs. Accept, reject and the timeout do not
            // stop it themselves; it stops when the page disappears, is disposed or the ring
            // restarts.
            _ringPlayer.Loop = true;
            _ringPlayer.Volume = 0.8;
            _ringPlayer.Play();
        }
        catch (Exception ex)
        {
            _slackLogger.LogAsync("Failed to start outgoing ring: " + ex.Message);
        }
    }

    private void StopIncomingRing()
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

    private void OnNavigated(object? sender, ShellNavigatedEventArgs e)
    {
        // Navigating to any other page cancels the timers. This stops a pending timeout from going
        // to the calls page after the user has already left.
        if (Shell.Current.CurrentPage is not IncomingCallPage)
        {
            CancelCallTimer();
        }
    }

    /// <summary>
    /// Example: "  Alpha Beta Gamma " is trimmed, the first space is found at index 5, and the
    /// lines become "Alpha" and "Beta Gamma". A null or empty name gives two empty lines.
    /// </summary>
    private void SplitNameToLines(string fullName)
    {
        fullName = fullName?.Trim() ?? "";
        var sp = fullName.IndexOf(' ');
        // After Trim the string cannot start with a space, so this branch covers a name with no
        // space (index −1). The whole name goes on the first line.
        if (sp <= 0)
        {
            FirstNameLine = fullName;
            SecondNameLine = "";
            return;
        }

        FirstNameLine = fullName[..sp].Trim();
        SecondNameLine = fullName[(sp + 1)..].Trim();
    }

    private async void RejectCall(object sender, EventArgs args)
    {
        // Cancels the timeout first, so the delayed "Call ended" navigation cannot fire after the
        // rejection is sent.
        CancelCallTimer();
        _centralHub.Calls.RejectVideoCall(UserName);
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();

        try
        {
            // UserName comes from the query. An unknown user gives a null avatar, which the
            // converter receives as it is.
            var user = await _userManager.GetUserByUsernameAsync(UserName);
            UserAvatar = user?.Avatar;

            // Converts pixels to device-independent units. For example, 1600 px at density 2.5
            // gives 640, which is below 700, so the avatar shrinks from 150 to 100.
            var height = DeviceDisplay.MainDisplayInfo.Height / DeviceDisplay.MainDisplayInfo.Density;
            var size = height < 700 ? 100 : 150;
            AvatarBorder.WidthRequest = size;
            AvatarBorder.HeightRequest = size;
            AvatarImage.WidthRequest = size;
            AvatarImage.HeightRequest = size;

            // The subscription uses a string key, and OnDisappearing removes the same key. This
            // keeps each visit to one subscription.
            _notificationEventService.Subscribe("events_incomingcall_page", async (obj) => { await ChangeSystemStatus(obj); });
            StartCallTimer();
        }
        catch (Exception ex)
        {
            await _slackLogger.LogAsync("Failed On appearing calls: " + ex.Message);
        }
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        // Leaving the page by any route silences the ring, drops the status subscription and
        // cancels both timers.
        StopIncomingRing();
        _notificationEventService.Unsubscribe("events_incomingcall_page");
        CancelCallTimer();
    }

    private async void AcceptCall(object sender, EventArgs args)
    {
        try
        {
            // Cancelled before the hub call, so the timeout cannot take the user away while the
            // call is being accepted.
            CancelCallTimer();
            CallSettings.Instance.CURRENT_CALL_PARTICIPANT_UNIQUE_ID = UniqueParticipantCallId;
            CallSettings.Instance.CURRENT_CALL_USER_USERNAME = UserName;
            // The mode comes only from the call id. Any id that contains "video" in any letter
            // case selects video, and anything else selects audio. A null id throws here and the
            // error is logged.
            var hasVideo = UniqueParticipantCallId.Contains("video", StringComparison.OrdinalIgnoreCase);
            var mode = hasVideo ? "video" : "audio";
            _centralHub.Calls.AcceptVideoCall(UserName, Name, SessionKey, SessionNonce, mode);
        }
        catch (Exception ex)
        {
            await _slackLogger.LogAsync("Failed On accept call: " + ex.Message);
        }
    }

    /// <summary>
    /// Vibrates in a repeating pattern until timerSeconds have passed, the token is cancelled, or a
    /// vibration or delay fails.
    /// </summary>
    public async Task StartRhythmicVibrationAsync(CancellationToken token, int timerSeconds)
    {
        var totalTime = TimeSpan.FromSeconds(timerSeconds);
        var startTime = DateTime.UtcNow;

        int iteration = 0;

        // Elapsed time is checked only before each pulse, so the last pulse and pause can run up
        // to 400 ms past totalTime.
        while (DateTime.UtcNow - startTime < totalTime)
        {
            if (token.IsCancellationRequested)
                break;

            TimeSpan vibrateTime;
            TimeSpan pauseTime;

            // One cycle is two short pulses and one long pulse: 170 + 170 + 400 = 740 ms. With the
            // default 120 s, that is about 162 cycles.
            switch (iteration % 3)
            {
                case 0:
                    vibrateTime = TimeSpan.FromMilliseconds(120);
                    pauseTime = TimeSpan.FromMilliseconds(50);
                    break;
                case 1:
                    vibrateTime = TimeSpan.FromMilliseconds(120);
                    pauseTime = TimeSpan.FromMilliseconds(50);
                    break;
                case 2:
                    vibrateTime = TimeSpan.FromMilliseconds(300);
                    pauseTime = TimeSpan.FromMilliseconds(100);
                    break;
                default:
                    vibrateTime = TimeSpan.FromMilliseconds(120);
                    pauseTime = TimeSpan.FromMilliseconds(50);
                    break;
            }

            try
            {
                Vibration.Default.Vibrate(vibrateTime);
                // The wait covers both the pulse and the pause, so the next Vibrate call starts
                // only after the previous pulse has ended.
                await Task.Delay(vibrateTime + pauseTime, token);
            }
            catch (TaskCanceledException)
            {
                await _slackLogger.LogAsync("Вибрация прервана токеном.");
                break;
            }
            catch (Exception ex)
            {
                await _slackLogger.LogAsync("Ошибка вибрации: " + ex.Message);
                break;
            }

            iteration++;
        }

        // Stops any pulse still running after the loop ends, whatever the reason it ended.
        Vibration.Default.Cancel();
    }

    private async void StartCallTimer()
    {
        // Clears any earlier timer, so appearing again restarts the countdown from the full
        // timerSeconds.
        CancelCallTimer();
        _callTimerCts = new CancellationTokenSource();
        _vibrationCts = new CancellationTokenSource();
        // The tokens are copied into locals because CancelCallTimer sets the fields to null.
        // The closure still sees later cancellation through these copies.
        var callToken = _callTimerCts.Token;
        var vibrationToken = _vibrationCts.Token;

        try
        {
            await StartIncomingRingAsync();
            if (callToken.IsCancellationRequested)
            {
                StopIncomingRing();
                return;
            }
            // Not awaited, so the vibration runs while the timeout wait below is in progress. It
            // has its own token so it can be cancelled separately.
            _ = StartRhythmicVibrationAsync(vibrationToken, timerSeconds);
            // If CancelCallTimer runs during this wait, Task.Delay throws TaskCanceledException.
            // The empty catch at the end absorbs it.
            await Task.Delay(TimeSpan.FromSeconds(timerSeconds), callToken);

            if (callToken.IsCancellationRequested)
                return;

            MainThread.BeginInvokeOnMainThread(async () =>
            {
                if (CallStatusLabel != null)
                {
                    CallStatusLabel.Text = "Call ended";
                }

                try
                {
                    // "Call ended" stays visible for 2000 + 500 = 2.5 s before leaving. Cancelling
                    // either token in that time skips the navigation.
                    await Task.Delay(2000, callToken);
                    await Task.Delay(500, vibrationToken);
                }
                catch (TaskCanceledException)
                {
                    return;
                }

                if (callToken.IsCancellationRequested) return;

                try
                {
                    // The absolute "//" route replaces the navigation stack with the calls page,
                    // and false turns off the animation.
                    await Shell.Current.GoToAsync("//CallsPage", false);
                }
                catch (Exception ex)
                {
                    await _slackLogger.LogAsync("Navigation error: " + ex.Message);
                }
            });
        }
        catch (TaskCanceledException) { }
    }

    private void CancelCallTimer()
    {
        // The IsCancellationRequested checks mean an already-cancelled source is neither cancelled
        // nor disposed again. Calling this repeatedly is harmless.
        if (_vibrationCts != null && !_vibrationCts.IsCancellationRequested)
        {
            _vibrationCts.Cancel();
            _vibrationCts.Dispose();
            _vibrationCts = null;
        }

        if (_callTimerCts != null && !_callTimerCts.IsCancellationRequested)
        {
            _callTimerCts.Cancel();
            _callTimerCts.Dispose();
            _callTimerCts = null;
        }
    }

    protected override bool OnBackButtonPressed()
    {
        // Back is treated as a rejection. The timers are cancelled and the reject is sent before
        // leaving.
        CancelCallTimer();
        _centralHub.Calls.RejectVideoCall(UserName);
        
        MainThread.BeginInvokeOnMainThread(async () =>
        {
            await Shell.Current.GoToAsync("//CallsPage", false);
        });
        
        // Returning true consumes the back press, so the system does not pop the page. The
        // navigation above is the only exit.
        return true;
    }

    /// <summary>
    /// Every value is URL-unescaped before it is stored. A missing key is only logged, and the
    /// property keeps its earlier value.
    /// </summary>
    public async void ApplyQueryAttributes(IDictionary<string, object> query)
    {
        if (query.TryGetValue("username", out var n1))
            UserName = Uri.UnescapeDataString(n1?.ToString());
        else
            _slackLogger.LogAsync("Name parameter is missing.");

        if (query.TryGetValue("name", out var n))
            Name = Uri.UnescapeDataString(n?.ToString());
        else
            _slackLogger.LogAsync("Name parameter is missing.");

        if (query.TryGetValue("sessionKey", out var sessionKey))
            SessionKey = Uri.UnescapeDataString(sessionKey?.ToString());
        else
            _slackLogger.LogAsync("sessionKey parameter is missing.");

        if (query.TryGetValue("sessionNonce", out var sessionNonce))
            SessionNonce = Uri.UnescapeDataString(sessionNonce?.ToString());
        else
            _slackLogger.LogAsync("sessionNonce parameter is missing.");

        if (query.TryGetValue("uniqueCallId", out var uc))
            UniqueParticipantCallId = Uri.UnescapeDataString(uc?.ToString());
        else
            _slackLogger.LogAsync("uniqueCallId parameter is missing or invalid.");

        // A value that int.TryParse cannot read leaves timerSeconds unchanged. For example, "45"
        // gives a 45 s ring and 45 s of vibration.
        if (query.TryGetValue("secondsRemaining", out var sr) && int.TryParse(sr.ToString(), out var seconds))
        {
            timerSeconds = seconds;
        }

        if (query.TryGetValue("fromBackground", out var fb))
        {
            FromBackground = Uri.UnescapeDataString(fb?.ToString());
            // Only a value equal to "true" in any letter case restarts the background tasks
            // through _mergeService. A failure there is logged and does not stop the rest of the
            // parsing.
            if (FromBackground?.ToLowerInvariant() == "true")
            {
                try
                {
                    await _slackLogger.LogAsync("🔁 Reinitializing SignalR from background...");
                    await _mergeService.StartTasksAsync();
                }
                catch (Exception ex)
                {
                    await _slackLogger.LogAsync("⚠️ Failed to reconnect SignalR from background: " + ex.Message);
                }
            }
        }
        
        if (query.TryGetValue("privateCallId", out var privateCallId))
        {
            // Guid.Parse throws on a value that is not a valid GUID, so CURRENT_CALL_ID is only
            // set from a well-formed id.
            CallSettings.Instance.CURRENT_CALL_ID = Guid.Parse(privateCallId.ToString());
        }
    }

    public void Dispose()
    {
        // The _disposed flag makes a second Dispose call return at once. The first call stops the
        // ring, detaches the navigation handler added in the constructor and cancels the timers.
        if (_disposed)
            return;
        StopIncomingRing();
        _disposed = true;

        Shell.Current.Navigated -= OnNavigated;
        _notificationEventService.Unsubscribe("events_incomingcall_page");
        CancelCallTimer();
    }
}
