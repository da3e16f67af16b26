/*
 * Drives the call screen: navigation query values fill in the other person's details and choose an
 * incoming, outgoing or active state. On each appearance the page subscribes to hub and
 * notification events, attaches the web view bridge and loads the call web page. Messages from the
 * page script come back through HandleJsMessage, which ends the call, starts the timer or hides
 * the name for video, and completes pending device-list requests. The device sheet asks the script
 * for its devices, pre-selects the saved ones, and sends the user's choices both to the device
 * service and back into the script. OnDisappearing undoes what OnAppearing set up, so the two must
 * stay paired.
 */
using CommunityToolkit.Mvvm.Input;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Win32;
using Plugin.Maui.Audio;
using System.ComponentModel;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows.Input;
using Terminus.BLL.Interfaces;
using Terminus.DAL.Models.DataBaseModels;
using Terminus.DAL.Models.DataBaseModels.User;
using Terminus.Helpers;
using Terminus.Settings;


namespace Terminus.Pages.Call;

public partial class CallPage : ContentPage, INotifyPropertyChanged, IQueryAttributable, IDisposable
{
    /// <summary>
    /// Hub client whose Calls channel delivers the "calls" and "outgoingCall" events. It is
    /// subscribed in OnAppearing and unsubscribed in OnDisappearing.
    /// </summary>
    private ICentralHubClient _centralHub;
    private readonly IMergeService _mergeService;
    private TimeSpan _elapsedTime = TimeSpan.Zero;
    private bool _isCallActive = true;
    /// <summary>
    /// Countdown length for an incoming call, in seconds; the "secondsRemaining" query value
    /// replaces the default of 120.
    /// </summary>
    private int _incomingTimerSeconds = 120;
    /// <summary>
    /// Device lists parsed from the script's reply in EnsureDevicesLoadedAsync and used as the
    /// picker sources; they are replaced on every reload.
    /// </summary>
    List<AudioDeviceInfo> _mics = new();
    List<AudioDeviceInfo> _speakers = new();
    List<VideoDeviceInfo> _cameras = new();
    public string FromBackground { get; set; } = "false";
    private readonly INotificationEventService _notificationEventService;
    private readonly IAudioManager _audioManager;
    private System.Threading.Timer? _callTimer;
    bool isAudioActive = true;
    bool _isAudio = true;
    bool isVideoActive = true;
    private bool _disposed;
    /// <summary>
    /// Recreated on every appearance and cancelled on disappearance, so any async work started by
    /// OnAppearing or by an outgoing-call switch stops once the page leaves.
    /// </summary>
    private System.Threading.CancellationTokenSource? _connectCts;
    private ISlackLogger _slackLogger;
    private readonly IUserManager _userManager;
    private System.Threading.CancellationTokenSource _waitingCallTimerCts;
    private System.Threading.CancellationTokenSource _vibrationCts;
    private UserAvatar _userAvatar;
    private readonly IDeviceService _deviceService;
    private string _callMediaType = "audio";
    private IAudioPlayer _ringPlayer;
    private CallPageState _pageState;
    private bool _callRequestSent;
    /// <summary>
    /// Non-null only while EnsureDevicesLoadedAsync waits for a reply; HandleJsMessage completes it
    /// when an "onDeviceList:" message arrives.
    /// </summary>
    private TaskCompletionSource<string>? _deviceListTcs;
    /// <summary>
    /// Device IDs remembered from the script or from the last apply; cleared in OnDisappearing so a
    /// new call starts without them.
    /// </summary>
    private string? _lastSelectedMicId;
    private string? _lastSelectedSpeakerId;
    private string? _lastSelectedCameraId;
    private CancellationTokenSource? _callStatusPollingCts;
    /// <summary>
    /// Reset to 0 on each appearance; it is kept as an int rather than a bool.
    /// </summary>
    private int _isClosingCallPage = 0;
    /// <summary>
    /// True after a successful device load; OpenDeviceSheetClicked clears it so the list is fetched
    /// again each time the sheet opens.
    /// </summary>
    private bool _deviceSheetLoadedOnce;
    public ICommand CloseDeviceSheetCommand { get; }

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

    private string _uniqueParticipantCallId;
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
    /// <summary>
    /// The setter compares the raw value but stores a blank value as "audio". For example, setting
    /// "" while the current value is "video" stores "audio" and raises the change.
    /// </summary>
    public string CallMediaType
    {
        get => _callMediaType;
        set
        {
            if (_callMediaType != value)
            {
                _callMediaType = string.IsNullOrWhiteSpace(value) ? "audio" : value;
                OnPropertyChanged(nameof(CallMediaType));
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
    private string _sessionKey;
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

    private string _sessionNonce;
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
    public bool IsAudio
    {
        get => _isAudio;
        set
        {
            if (_isAudio != value)
            {
                _isAudio = value;
                OnPropertyChanged(nameof(IsAudio));
            }
        }
    }
    public bool IsAudioActive
    {
        get => isAudioActive;
        set
        {
            if (isAudioActive != value)
            {
                isAudioActive = value;
                OnPropertyChanged(nameof(IsAudioActive));
            }
        }
    }

    public bool IsVideoActive
    {
        get => isVideoActive;
        set
        {
            if (isVideoActive != value)
            {
                isVideoActive = value;
                OnPropertyChanged(nameof(IsVideoActive));
            }
        }
    }


    private string _name;
    public string Name
    {
        get => _name;
        set
        {
            if (_name != value)
            {
                _name = value;
                // The two display lines are derived before Name's own change is raised, so
                // bindings to the split lines update first.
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

    private string _incomingCall;
    public string IncomingCall
    {
        get => _incomingCall;
        set
        {
            if (_incomingCall != value)
            {
                _incomingCall = value;
                OnPropertyChanged(nameof(IncomingCall));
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
    protected virtual void OnPropertyChanged(string propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    /// <summary>
    /// Services come from dependency injection. BindingContext is the page itself, so the XAML
    /// binds directly to the properties declared here.
    /// </summary>
    public CallPage(ICentralHubClient centralHub, ISlackLogger slackLogger, IUserManager userManager, IDeviceService deviceService, IMergeService mergeService, INotificationEventService notificationEventService, IAudioManager audioManager)
    {
        // The sheet's close command runs the same slide-out animation as the Cancel button.
        CloseDeviceSheetCommand = new CommunityToolkit.Mvvm.Input.RelayCommand(async () => await HideDeviceSheetAsync());

        InitializeComponent();
        _centralHub = centralHub;
        _userManager = userManager;
        _slackLogger = slackLogger;
        _deviceService = deviceService;
        _mergeService = mergeService;
        _notificationEventService = notificationEventService;
        _audioManager = audioManager;
        BindingContext = this;
        Shell.Current.Navigated += OnNavigated;
        // Seeds the status bar; ChangeSystemStatus adds the "System status: " prefix.
        ChangeSystemStatus("Silent. Safe. Terminus.");
    }

    /// <summary>
    /// Splits at the first space only, so " Alpha Beta Gamma " becomes "Alpha" and "Beta Gamma". A
    /// single word fills the first line and leaves the second line empty; null leaves both lines
    /// empty.
    /// </summary>
    private void SplitNameToLines(string fullName)
    {
        fullName = fullName?.Trim() ?? "";
        int firstSpaceIndex = fullName.IndexOf(' ');
        // After Trim, index 0 cannot occur, so this test only separates "has a space" from "has no
        // space".
        if (firstSpaceIndex > 0)
        {
            FirstNameLine = fullName.Substring(0, firstSpaceIndex).Trim();
            SecondNameLine = fullName.Substring(firstSpaceIndex + 1).Trim();
        }
        else
        {
            FirstNameLine = fullName;
            SecondNameLine = "";
        }
    }

    /// <summary>
    /// Polls the page script every 100 ms, for at most 3 seconds, until the bridge has given it
    /// window.ipcPost.
    /// </summary>
    private async Task<bool> WaitForIpcReadyAsync()
    {
        for (var attempt = 0; attempt < 30; attempt++)
        {
            if (await WebRTCView.EvaluateJavaScriptAsync("typeof window.ipcPost === 'function'") == "true") return true;
            await Task.Delay(100);
        }
        return false;
    }

    /// <summary>
    /// Requests the device list from the page script and waits up to 5 seconds for the reply. It
    /// fills the three pickers, then selects the saved devices, falling back to the first entry.
    /// Every failure is logged and returns early, leaving _deviceSheetLoadedOnce false so the next
    /// open tries again.
    /// </summary>
    private async Task EnsureDevicesLoadedAsync()
    {
        try
        {

            var ipcReady = await WaitForIpcReadyAsync();
            if (!ipcReady)
                return;

            // The completion source must exist before the request is posted; otherwise a fast
            // reply reaches HandleJsMessage while the field is still null and is dropped.
            _deviceListTcs = new TaskCompletionSource<string>();
            await WebRTCView.EvaluateJavaScriptAsync("window.ipcPost && window.ipcPost('requestDeviceList:')");

            var resultJson = _deviceListTcs.Task;

            // Whichever task finishes first wins. After 5000 ms without an "onDeviceList:"
            // message, the pickers keep their previous sources.
            if (await Task.WhenAny(resultJson, Task.Delay(5000)) != resultJson)
            {
                await _slackLogger.LogAsync("Timeout waiting for device list", "WARNING");
                return;
            }

            var json = await resultJson;

            // Expects an object with "audioInputs", "audioOutputs" and "cameras" arrays whose
            // items carry "id" and "label". A missing property throws and is caught and logged
            // below.
            using var doc = JsonDocument.Parse(json);

            _mics = doc.RootElement.GetProperty("audioInputs").EnumerateArray().Select(d => new AudioDeviceInfo
            {
                Id = d.GetProperty("id").GetString(),
                Name = d.GetProperty("label").GetString()
            }).ToList();

            _speakers = doc.RootElement.GetProperty("audioOutputs").EnumerateArray().Select(d => new AudioDeviceInfo
            {
                Id = d.GetProperty("id").GetString(),
                Name = d.GetProperty("label").GetString()
            }).ToList();

            _cameras = doc.RootElement.GetProperty("cameras").EnumerateArray().Select(d => new VideoDeviceInfo
            {
                Id = d.GetProperty("id").GetString(),
                Name = d.GetProperty("label").GetString()
            }).ToList();



            MicPickerSheet.ItemsSource = _mics;
            SpeakerPickerSheet.ItemsSource = _speakers;
            CameraPickerSheet.ItemsSource = _cameras;

            // Pre-select currently persisted or system/default devices for a clean default view
            AudioDeviceInfo? currentMic = await _deviceService.GetLastSelectedAudioInputAsync();
            AudioDeviceInfo? currentSpeaker = await _deviceService.GetLastSelectedAudioOutputAsync();
            VideoDeviceInfo? currentCamera = await _deviceService.GetLastSelectedDeviceAsync();

            // A saved device matches by ID or, failing that, by label, so a device is still found
            // if its ID changed while its label stayed the same.
            if (currentMic != null)
            {
                var match = _mics.FirstOrDefault(m => m.Id == currentMic.Id || m.Name == currentMic.Name);
                if (match != null) MicPickerSheet.SelectedItem = match;
            }

            if (currentSpeaker != null)
            {
                var match = _speakers.FirstOrDefault(s => s.Id == currentSpeaker.Id || s.Name == currentSpeaker.Name);
                if (match != null) SpeakerPickerSheet.SelectedItem = match;
            }

            if (currentCamera != null)
            {
                var match = _cameras.FirstOrDefault(c => c.Id == currentCamera.Id || c.Name == currentCamera.Name);
                if (match != null) CameraPickerSheet.SelectedItem = match;
            }

            // fallback to system defaults if preferences are not set
            if (MicPickerSheet.SelectedItem == null && _mics.Count > 0) MicPickerSheet.SelectedIndex = 0;
            if (SpeakerPickerSheet.SelectedItem == null && _speakers.Count > 0) SpeakerPickerSheet.SelectedIndex = 0;
            if (CameraPickerSheet.SelectedItem == null && _cameras.Count > 0) CameraPickerSheet.SelectedIndex = 0;

            // Set only after a full parse and selection, so a timeout or parse error does not mark
            // the sheet as loaded.
            _deviceSheetLoadedOnce = true;
        }
        catch (Exception ex)
        {
            await _slackLogger.LogAsync(ex.Message);
        }
        finally
        {
            // Clearing the field in finally makes late replies after a timeout or error fall
            // through the null-conditional in HandleJsMessage.
            _deviceListTcs = null;
        }
    }

    /// <summary>
    /// The card starts 320 units below its resting place with the overlay transparent, then slides
    /// up while the overlay fades in. The 180 ms slide and 120 ms fade run together.
    /// </summary>
    private async Task ShowDeviceSheetAsync()
    {
        if (!_deviceSheetLoadedOnce)
        {
            await EnsureDevicesLoadedAsync();
        }

        DeviceSheetOverlay.IsVisible = true;
        DeviceSheetOverlay.Opacity = 0;
        DeviceSheetCard.TranslationY = 320;

        await Task.WhenAll(
            DeviceSheetOverlay.FadeTo(1, 120, Easing.CubicOut),
            DeviceSheetCard.TranslateTo(0, 0, 180, Easing.CubicOut)
        );
    }

    /// <summary>
    /// Reverses the show animation and hides the overlay only after both animations finish, so the
    /// overlay does not vanish mid-slide.
    /// </summary>
    private async Task HideDeviceSheetAsync()
    {
        await Task.WhenAll(
            DeviceSheetCard.TranslateTo(0, 320, 160, Easing.CubicIn),
            DeviceSheetOverlay.FadeTo(0, 100, Easing.CubicIn)
        );

        DeviceSheetOverlay.IsVisible = false;
    }

    private async void OpenDeviceSheetClicked(object sender, EventArgs e)
    {
        try
        {
            // The script returns its current selection as a JSON string. EvaluateJavaScriptAsync
            // hands it back wrapped in quotes with escaped inner quotes, so the outer quotes are
            // trimmed and the text unescaped before deserializing.
            var resJson = await WebRTCView.EvaluateJavaScriptAsync("JSON.stringify(getSelectedDevices())");
            if (!string.IsNullOrEmpty(resJson))
            {
                resJson = System.Text.RegularExpressions.Regex.Unescape(resJson.Trim('"'));
                var dict = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(resJson);
                if (dict != null)
                {
                    // Only non-empty IDs replace the remembered ones. Any failure in this block is
                    // swallowed and the sheet still opens.
                    if (dict.TryGetValue("micId", out var m) && !string.IsNullOrEmpty(m)) _lastSelectedMicId = m;
                    if (dict.TryGetValue("speakerId", out var s) && !string.IsNullOrEmpty(s)) _lastSelectedSpeakerId = s;
                    if (dict.TryGetValue("cameraId", out var c) && !string.IsNullOrEmpty(c)) _lastSelectedCameraId = c;
                }
            }
        }
        catch { }

        // Forces ShowDeviceSheetAsync to fetch the device list again, so newly plugged devices
        // appear.
        _deviceSheetLoadedOnce = false;
        await ShowDeviceSheetAsync();
    }

    private async void CancelDeviceSheetClicked(object sender, EventArgs e)
    {
        await HideDeviceSheetAsync();
    }

    /// <summary>
    /// Persists each chosen device through the device service, then pushes the same IDs into the
    /// running page script. The busy overlay is hidden in finally whether or not this succeeds; on
    /// an exception the sheet stays open.
    /// </summary>
    private async void ApplyDevicesClicked(object sender, EventArgs e)
    {
        try
        {
            DeviceBusyOverlay.IsVisible = true;

            var mic = MicPickerSheet.SelectedItem as AudioDeviceInfo;
            var spk = SpeakerPickerSheet.SelectedItem as AudioDeviceInfo;
            var cam = CameraPickerSheet.SelectedItem as VideoDeviceInfo;

            if (mic != null) await _deviceService.SetCurrentAudioInputAsync(mic.Id);
            if (spk != null) await _deviceService.SetCurrentAudioOutputAsync(spk.Id);
            if (cam != null) await _deviceService.SetCurrentVideoDeviceAsync(cam.Id);

            // Unselected pickers become empty strings, so the script call always receives three
            // quoted arguments.
            var micId = mic?.Id ?? "";
            var spkId = spk?.Id ?? "";
            var camId = cam?.Id ?? "";

            _lastSelectedMicId = mic?.Id;
            _lastSelectedSpeakerId = spk?.Id;
            _lastSelectedCameraId = cam?.Id;

            // Prefers the script's setDevices. Otherwise it falls back to reinit, which receives
            // only the microphone and camera, so the speaker choice is not passed in that case.
            var hasSetDevices = await WebRTCView.EvaluateJavaScriptAsync("typeof setDevices === 'function'");
            if (hasSetDevices?.Contains("true") == true)
            {
                await WebRTCView.EvaluateJavaScriptAsync(
                    $"setDevices('{EscapeJs(micId)}','{EscapeJs(spkId)}','{EscapeJs(camId)}');");
            }
            else
            {
                await WebRTCView.EvaluateJavaScriptAsync(
                    $"typeof reinit === 'function' && reinit('{EscapeJs(micId)}','{EscapeJs(camId)}');");
            }

            await HideDeviceSheetAsync();
        }
        catch (Exception ex)
        {
            await _slackLogger.LogAsync("ApplyDevices: " + ex.Message);
        }
        finally
        {
            DeviceBusyOverlay.IsVisible = false;
        }
    }
    /// <summary>
    /// Backslashes are doubled before quotes are escaped, so the escapes added for quotes are not
    /// doubled again. For example, a'b becomes a\'b inside the single-quoted argument.
    /// </summary>
    private static string EscapeJs(string? s) => (s ?? string.Empty).Replace("\\", "\\\\").Replace("'", "\\'");
    private Task ChangeSystemStatus(object obj)
    {
        StatusBarTextValue = $"System status: {obj}";
        return Task.CompletedTask;
    }

    /// <summary>
    /// Receives raw strings from the web view bridge. UI work is posted to the main thread because
    /// the bridge may raise this event from another thread.
    /// </summary>
    private void HandleJsMessage(string message)
    {
        switch (message)
        {
            case "endCall":
                MainThread.BeginInvokeOnMainThread(EndCallByJS);
                break;

            case "startTimer":
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    CallStatusBar.IsVisible = true;
                    // For an audio call the timer starts. For video the name and avatar are hidden
                    // instead and no timer runs.
                    if (IsAudio)
                        StartCallTimer();
                    else
                        HideNameForVideo();
                });
                break;

            default:
                // Everything after the prefix is passed on unchanged as the device-list JSON. The
                // reply is ignored when no request is waiting.
                if (message.StartsWith("onDeviceList:"))
                {
                    var json = message.Substring("onDeviceList:".Length);
                    _deviceListTcs?.TrySetResult(json);
                }
                break;
        }
    }

    private void OnNavigated(object? sender, ShellNavigatedEventArgs e) { }
    /// <summary>
    /// Dispatches events from both hub channels and the notification service. Plain strings are
    /// compared against the string literals by value. A dictionary whose "event" is
    /// "StartActiveOutgoing" carries the session values for the switch to an active call.
    /// </summary>
    public async Task ProceedLogic(object obj)
    {
        if (obj is "EndCall")
        {
            await CloseCallPageOnceAsync("hub");
        }
        else if (obj is "CancelTimerOutgoing")
        {
            CancelWaitingTimer();
        }
        else if (obj is "RejectCall")
        {
            await RejectOutgoingCallAsync();
        }
        else if (obj is IDictionary<string, string> data && data.TryGetValue("event", out var evt) && evt == "StartActiveOutgoing")
        {
            // Only the keys present overwrite the current session values; absent keys leave the
            // values taken from navigation.
            if (data.TryGetValue("sessionKey", out var sessionKey)) SessionKey = sessionKey;
            if (data.TryGetValue("sessionNonce", out var sessionNonce)) SessionNonce = sessionNonce;
            if (data.TryGetValue("uniqueCallId", out var uniqueCallId)) UniqueParticipantCallId = uniqueCallId;
            // Uses the current appearance's token, so the switch stops if the page disappears;
            // with no token source it runs uncancelled.
            await SwitchToActiveCallAsync(false, _connectCts?.Token ?? CancellationToken.None);
        }
    }
    private void HideNameForVideo()
    {
        TopInfoCard.IsVisible = false;
        NameLabel.IsVisible = false;
        UserAvatarImage.IsVisible = false;
        // Swaps the control rows according to IsAudio, so the video controls show only for a video
        // call.
        ControlsVideo.IsVisible = !IsAudio;
        ControlsAudio.IsVisible = IsAudio;
    }
    /// <summary>
    /// Resets the count and replaces any running timer, so calling this twice never runs two
    /// timers. The callback runs on a pool thread and fires at once with a due time of 0, so the
    /// label reads 00:01 immediately and gains one second every 1000 ms.
    /// </summary>
    private void StartCallTimer()
    {
        CallTimerLabel.IsVisible = true;
        _elapsedTime = TimeSpan.Zero;
        _callTimer?.Dispose();
        _callTimer = new System.Threading.Timer(_ =>
        {
            _elapsedTime = _elapsedTime.Add(TimeSpan.FromSeconds(1));
            string timeStr = _elapsedTime.ToString(@"mm\:ss");
            MainThread.BeginInvokeOnMainThread(() => CallTimerLabel.Text = timeStr);
        }, null, 0, 1000);
    }


    /// <summary>
    /// Called by Shell navigation before OnAppearing, so the state and media type chosen here
    /// decide which branch OnAppearing takes. Every value is URL-unescaped, and a missing core
    /// value is only logged.
    /// </summary>
    public void ApplyQueryAttributes(IDictionary<string, object> query)
    {
        if (query.TryGetValue("username", out var u))
            UserName = Uri.UnescapeDataString(u?.ToString());
        else _slackLogger.LogAsync("username parameter is missing.");

        if (query.TryGetValue("name", out var n))
            Name = Uri.UnescapeDataString(n?.ToString());
        else _slackLogger.LogAsync("Name parameter is missing.");

        if (query.TryGetValue("incoming", out var i))
            IncomingCall = Uri.UnescapeDataString(i?.ToString());
        else _slackLogger.LogAsync("incoming parameter is missing.");

        if (query.TryGetValue("sessionKey", out var sk))
            SessionKey = Uri.UnescapeDataString(sk?.ToString());
        else _slackLogger.LogAsync("sessionKey parameter is missing.");

        if (query.TryGetValue("sessionNonce", out var sn))
            SessionNonce = Uri.UnescapeDataString(sn?.ToString());
        else _slackLogger.LogAsync("sessionNonce parameter is missing.");

        if (query.TryGetValue("type", out var t))
        {
            var type = Uri.UnescapeDataString(t?.ToString());

            // "incoming" maps to Incoming; "outgoing", "audio" and "video" map to Outgoing; any
            // other value, including null, maps to Active. "Video" in capitals also maps to
            // Outgoing, but the case-sensitive check below then leaves the media type unset.
            _pageState = type?.ToLowerInvariant() switch
            {
                "incoming" => CallPageState.Incoming,
                "outgoing" => CallPageState.Outgoing,
                "audio" => CallPageState.Outgoing,
                "video" => CallPageState.Outgoing,
                _ => CallPageState.Active
            };

            if (type == "audio" || type == "video") CallMediaType = type;
        }

        // Read after "type", so an explicit "callType" overrides a media type implied by "type".
        if (query.TryGetValue("callType", out var ct))
            CallMediaType = Uri.UnescapeDataString(ct?.ToString());

        if (query.TryGetValue("uniqueCallId", out var uc))
            UniqueParticipantCallId = Uri.UnescapeDataString(uc?.ToString());

        if (query.TryGetValue("fromBackground", out var fb))
            FromBackground = Uri.UnescapeDataString(fb?.ToString());

        if (query.TryGetValue("secondsRemaining", out var sr) && int.TryParse(sr.ToString(), out var secs))
            _incomingTimerSeconds = secs;

        // A valid GUID is stored in the shared call settings singleton, which other code reads; an
        // unparsable value leaves the previous ID in place.
        if (query.TryGetValue("privateCallId", out var privateCallId)
            && Guid.TryParse(privateCallId.ToString(), out var callId))
        {
            Terminus.Settings.Settings.CallSettings.Instance.CURRENT_CALL_ID = callId;
        }
    }
    private void LoadWebRTCPage()
    {
        // Appending the current tick count gives each load a distinct URL, so the page is fetched
        // again rather than served from cache.
        WebRTCView.Source = $"{Terminus.Settings.Settings.GlobalSettings.Instance.SERVER_URL}/components/callWindows.html?v={DateTime.Now.Ticks}";
    }



    /// <summary>
    /// Polls the shared unique call ID every 200 ms. With the default 500 it waits at most three
    /// times (0, 200, 400, then stops at 600); with 5000 it waits at most 25 times. The result
    /// reflects whether the ID is set, not whether time ran out.
    /// </summary>
    private async Task<bool> WaitForCallDataAsync(int timeoutMs = 500, CancellationToken cancellationToken = default)
    {
        var waited = 0;
        while (string.IsNullOrWhiteSpace(Terminus.Settings.Settings.CallSettings.Instance.CURRENT_CALL_UNIQUE_ID) && waited < timeoutMs)
        {
            await Task.Delay(200, cancellationToken);
            waited += 200;
        }

        return !string.IsNullOrWhiteSpace(Terminus.Settings.Settings.CallSettings.Instance.CURRENT_CALL_UNIQUE_ID);
    }
    /// <summary>
    /// Undoes OnAppearing: cancels pending connection work, drops event subscriptions, stops status
    /// polling and the call timer, restores the name and avatar that video mode hid, detaches the
    /// bridge, and forgets device choices. Ringing and the waiting timer are stopped last.
    /// </summary>
    protected override void OnDisappearing()
    {
        base.OnDisappearing();

        _connectCts?.Cancel();
        _centralHub.Calls.Unsubscribe("calls");
        _centralHub.Calls.Unsubscribe("outgoingCall");
        _notificationEventService.Unsubscribe("events_call_page");

        _callStatusPollingCts?.Cancel();
        _callStatusPollingCts?.Dispose();
        _callStatusPollingCts = null;

        _callTimer?.Dispose();
        _callTimer = null;
        TopInfoCard.IsVisible = true;
        NameLabel.IsVisible = true;
        UserAvatarImage.IsVisible = true;
        // The handler is removed before detaching so that no script message is handled after
        // teardown begins.
        WebView2Bridge.OnJsMessage -= HandleJsMessage;
        WebView2Bridge.Detach(WebRTCView);
        CallTimerLabel.IsVisible = false;
        CallStatusBar.IsVisible = false;
        NameLabel.IsVisible = true;
        UserAvatarImage.IsVisible = true;

        _lastSelectedMicId = null;
        _lastSelectedSpeakerId = null;
        _lastSelectedCameraId = null;
        _deviceSheetLoadedOnce = false;
        StopRing();
        CancelWaitingTimer();

    }
    /// <summary>
    /// Runs on every appearance. It replaces the connection token source, subscribes to events,
    /// attaches the bridge, loads the other person's avatar, resets to the audio layout and loads
    /// the call page, then branches on the state set by ApplyQueryAttributes. Incoming and outgoing
    /// states have their own start routines; the active state connects directly once the page
    /// script is ready.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        _isClosingCallPage = 0;
        _connectCts?.Cancel();
        _connectCts?.Dispose();
        _connectCts = new CancellationTokenSource();
        var token = _connectCts.Token;

        // Both hub channels and the notification channel all route to ProceedLogic, so the same
        // event string behaves the same whatever its source.
        _centralHub.Calls.Subscribe("calls", async obj => await ProceedLogic(obj));
        _centralHub.Calls.Subscribe("outgoingCall", async obj => await ProceedLogic(obj));
        _notificationEventService.Subscribe("events_call_page", async obj => await ProceedLogic(obj));


        WebView2Bridge.Attach(WebRTCView);
        WebView2Bridge.OnJsMessage += HandleJsMessage;

        var user = await _userManager.GetUserByUsernameAsync(UserName);
        // If the page disappeared during the user lookup, setup stops before touching the UI or
        // loading the call page.
        if (token.IsCancellationRequested)
            return;

        UserAvatar = user?.Avatar;

        CallTimerLabel.IsVisible = false;
        CallStatusBar.IsVisible = false;
        NameLabel.IsVisible = true;
        UserAvatarImage.IsVisible = true;
        ControlsAudio.IsVisible = true;
        ControlsVideo.IsVisible = false;
        LoadWebRTCPage();
        if (_pageState == CallPageState.Incoming)
        {
            await StartIncomingStateAsync();
        }
        else if (_pageState == CallPageState.Outgoing)
        {
            await StartOutgoingStateAsync();
        }
        else
        {
            await WaitForCallDataAsync(5000, default);
            if (token.IsCancellationRequested)
                return;
            // The media kind is derived from the unique call ID: if the ID contains "audio" the
            // call is treated as audio, otherwise as video, and a missing ID also counts as video.
            IsAudio = Terminus.Settings.Settings.CallSettings.Instance.CURRENT_CALL_UNIQUE_ID?.Contains("audio") ?? false;

            var tcsNav = new TaskCompletionSource();
            void navHandler(object? sender, WebNavigatedEventArgs e) => tcsNav.TrySetResult();
            WebRTCView.Navigated += navHandler;

            // Waits for the first navigation of the freshly loaded page, or at most 5 seconds,
            // before probing the script.
            await Task.WhenAny(tcsNav.Task, Task.Delay(5000));
            WebRTCView.Navigated -= navHandler;

            // Checks every 200 ms until the document is complete and init is defined; only
            // cancellation of this appearance ends the loop otherwise.
            while (!token.IsCancellationRequested)
            {
                var ready = await WebRTCView.EvaluateJavaScriptAsync("document.readyState === 'complete' && typeof init === 'function'");
                if (ready?.Contains("true") == true)
                    break;

                await Task.Delay(200);
            }

            if (token.IsCancellationRequested)
                return;
            // Status polling starts before Connect, so call-state changes are tracked while the
            // connection is being established.
            StartCallStatusPolling();
            await Connect(token);
        }
    }
}
