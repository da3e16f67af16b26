/*
 * Shows every device variation of one private chat, with one row per variation, and takes the chat
 * id from a navigation query parameter. On first appearance it syncs the device list from the
 * central hub, fetches the chat's variations, and maps each one to a row pairing initiator, device
 * and recipient, with the row for the opened chat sorted first. While the page is visible it
 * listens on a notification channel whose messages overwrite the status bar. Status text goes both
 * to a bindable property and straight to the StatusBarText label.
 */
using Terminus.BLL.Interfaces;
using Terminus.DAL.Models.DataBaseModels.Chats.PrivateChat;
using Terminus.DAL.Models.DataBaseModels.Enums;
using Terminus.DAL.Models.LocalModels.Devices;
using Teldevik.Infrastructure;
using Terminus.Settings;

namespace Terminus.Pages.Support;

public partial class PrivateChatDevicesPage : ContentPage, IQueryAttributable
{
    private readonly INotificationEventService _notificationEventService;
    private readonly ISlackLogger _slackLogger;
    private readonly IMultiDeviceChatVariationsService _multiDeviceChatVariationsService;
    private readonly ICentralHubClient _centralHub;

    /// <summary>
    /// Makes the device list load only once per page instance; later appearances only resubscribe
    /// to notifications. If ChatId is still empty at the first appearance, the page shows the
    /// missing-id status and does not retry later.
    /// </summary>
    private bool _isLoaded;
    private string _statusBarTextValue = string.Empty;
    private Guid _chatId;

    public string StatusBarTextValue
    {
        get => _statusBarTextValue;
        set
        {
            if (_statusBarTextValue == value) return;
            _statusBarTextValue = value;
            OnPropertyChanged(nameof(StatusBarTextValue));
        }
    }

    public Guid ChatId
    {
        get => _chatId;
        set
        {
            if (_chatId == value) return;
            _chatId = value;
            OnPropertyChanged(nameof(ChatId));
        }
    }

    public PrivateChatDevicesPage(
        INotificationEventService notificationEventService,
        ISlackLogger slackLogger,
        IMultiDeviceChatVariationsService multiDeviceChatVariationsService,
        ICentralHubClient centralHub)
    {
        InitializeComponent();

        _notificationEventService = notificationEventService;
        _slackLogger = slackLogger;
        _multiDeviceChatVariationsService = multiDeviceChatVariationsService;
        _centralHub = centralHub;

        BindingContext = this;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();

        // Runs on every appearance, before the load guard, so the subscription matches the
        // Unsubscribe in OnDisappearing. The handler discards the returned task, so a failure
        // inside ChangeSystemStatus is not observed here.
        _notificationEventService.Subscribe(
            "events_private_chat_devices_page",
            obj =>
            {
                _ = ChangeSystemStatus(obj);
            });

        if (_isLoaded) return;
        _isLoaded = true;

        await LoadPrivateChatDevicesAsync();
    }

    /// <summary>
    /// Notification events can arrive off the UI thread, so the status update is marshalled to the
    /// main thread before the property and label are touched.
    /// </summary>
    private async Task ChangeSystemStatus(object obj)
    {
        await MainThread.InvokeOnMainThreadAsync(() =>
        {
            var value = $"System status: {obj}";

            StatusBarTextValue = value;

            if (StatusBarText is not null)
                StatusBarText.Text = value;
        });
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        _notificationEventService.Unsubscribe("events_private_chat_devices_page");
    }

    /// <summary>
    /// ChatId is assigned on the success path before any await, so it is already set when this
    /// returns. Only the logging branches actually suspend.
    /// </summary>
    public async void ApplyQueryAttributes(IDictionary<string, object> query)
    {
        try
        {
            if (!query.TryGetValue("chatId", out var chatIdObj))
            {
                await _slackLogger.LogAsync("PrivateChatDevicesPage: chatId parameter is missing.");
                return;
            }

            // A null value becomes an empty string, which then fails Guid.TryParse and is logged.
            // Unescaping lets a percent-encoded GUID still parse.
            var chatIdText = Uri.UnescapeDataString(chatIdObj?.ToString() ?? string.Empty);

            if (!Guid.TryParse(chatIdText, out var chatId))
            {
                await _slackLogger.LogAsync(
                    $"PrivateChatDevicesPage: invalid chatId parameter: {chatIdText}");
                return;
            }

            ChatId = chatId;
        }
        catch (Exception ex)
        {
            await _slackLogger.LogAsync(
                $"PrivateChatDevicesPage ApplyQueryAttributes error: {ex.Message}");
        }
    }

    private async Task LoadPrivateChatDevicesAsync()
    {
        try
        {
            // This runs before the first await, so it executes on the thread that called
            // OnAppearing.
            SetStatus("System status: Loading private chat devices...");

            if (ChatId == Guid.Empty)
            {
                SetStatus("System status: Chat ID is missing");
                PrivateChatDevicesCollection.ItemsSource = null;
                return;
            }

            var syncResult = await _centralHub.MultiDevice.SyncDevicesList();

            // A failed sync does not stop the load. The page continues with whatever MyDevices
            // currently holds, and rows whose device is not found fall back to shortened ids and
            // the default icon.
            if (!syncResult.Success)
            {
                SetStatus("System status: Failed to sync devices, loading chat variations...");
            }

            var devices = _centralHub.MultiDevice.MyDevices
                          ?? new List<UserDevice>();

            var result = await _multiDeviceChatVariationsService
                .GetVariations(ChatId);

            // A failed call and a successful call with no data are both treated as a load failure,
            // and the list is cleared.
            if (!result.Success || result.Data == null)
            {
                await MainThread.InvokeOnMainThreadAsync(() =>
                {
                    PrivateChatDevicesCollection.ItemsSource = null;
                    SetStatus("System status: Failed to load private chat devices");
                });

                return;
            }

            // OrderByDescending on a bool puts true first, and LINQ ordering is stable. For
            // variations A (not current), B (current) and C (not current), the rows come out as B,
            // A, C.
            var vm = result.Data
                .Select(chat => MapPrivateChatToVm(chat, devices, ChatId))
                .OrderByDescending(x => x.IsCurrent)
                .ToList();

            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                PrivateChatDevicesCollection.ItemsSource = vm;
                SetStatus(vm.Count > 0
                    ? "System status: Private chat devices loaded"
                    : "System status: No private chat devices found");
            });
        }
        catch (Exception ex)
        {
            // Any exception from the sync, the variation fetch or the mapping ends here. The error
            // is logged first, then the list is cleared on the main thread.
            await _slackLogger.LogAsync(
                $"PrivateChatDevicesPage LoadPrivateChatDevicesAsync error: {ex.Message}");

            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                PrivateChatDevicesCollection.ItemsSource = null;
                SetStatus("System status: Failed to load private chat devices");
            });
        }
    }

    /// <summary>
    /// Each chat variation becomes one row. The middle column comes from the device id on the
    /// current user's side of the chat, and the device is looked up three times, once each for
    /// title, subtitle and icon.
    /// </summary>
    private static PrivateChatDeviceVm MapPrivateChatToVm(
        PrivateChatVariation chat,
        List<UserDevice> devices,
        Guid currentChatId)
    {
        var userDeviceId = GetUserDeviceId(chat);

        return new PrivateChatDeviceVm
        {
            User1Name = GetUserDisplayName(chat.RealInitiator),
            User1Subtitle = "Initiator",
            User1UniqueId = $"Device Id: {chat.InitiatorInteractionUniqueId ?? "Unknown"}",

            DeviceName = GetDeviceTitle(userDeviceId, devices),
            DeviceSubtitle = GetDeviceSubtitle(userDeviceId, devices),
            DeviceIcon = GetDeviceIcon(userDeviceId, devices),

            User2Name = GetUserDisplayName(chat.RealRecipient),
            User2Subtitle = "Recipient",
            User2UniqueId = $"Device Id: {chat.RecipientInteractionUniqueId ?? "Unknown"}",

            IsCurrent = chat.Id == currentChatId
        };
    }

    /// <summary>
    /// When the current user is the initiator, the initiator's device id is used; in every other
    /// case the recipient's id is used. A blank id becomes the literal "Unknown", which is then
    /// passed into the device lookup like any other id.
    /// </summary>
    private static string GetUserDeviceId(PrivateChatVariation chat)
    {
        if (chat.RealInitiatorId == Settings.Settings.UserSettings.Instance.CURRENT_USER_ID)
        {
            return !string.IsNullOrWhiteSpace(chat.InitiatorInteractionDeviceId)
                ? chat.InitiatorInteractionDeviceId
                : "Unknown";
        }

        return !string.IsNullOrWhiteSpace(chat.RecipientInteractionDeviceId)
            ? chat.RecipientInteractionDeviceId
            : "Unknown";
    }

    /// <summary>
    /// A null user and a user with both names blank both produce the same fallback text.
    /// </summary>
    private static string GetUserDisplayName(Terminus.DAL.Models.DataBaseModels.UserModel? user)
    {
        if (user is null)
            return "Unknown user";

        if (!string.IsNullOrWhiteSpace(user.FullName))
            return user.FullName;

        if (!string.IsNullOrWhiteSpace(user.UserName))
            return user.UserName;

        return "Unknown user";
    }

    /// <summary>
    /// The id can match either a device's DeviceId or its UniqueId, ignoring case, and the first
    /// device in list order that matches wins.
    /// </summary>
    private static UserDevice? FindDevice(string deviceId, List<UserDevice> devices)
    {
        if (string.IsNullOrWhiteSpace(deviceId))
            return null;

        return devices.FirstOrDefault(d =>
            string.Equals(d.DeviceId, deviceId, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(d.UniqueId, deviceId, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The title prefers the device's UniqueId, then its DeviceName, and only then the shortened
    /// DeviceId. When no device matches, the title is the shortened id that was searched for.
    /// </summary>
    private static string GetDeviceTitle(string deviceId, List<UserDevice> devices)
    {
        var device = FindDevice(deviceId, devices);

        if (device is null)
            return ShortDeviceId(deviceId);

        if (!string.IsNullOrWhiteSpace(device.UniqueId))
            return device.UniqueId;

        if (!string.IsNullOrWhiteSpace(device.DeviceName))
            return device.DeviceName;

        return ShortDeviceId(device.DeviceId);
    }

    /// <summary>
    /// Without a matching device, the subtitle repeats the shortened id, so title and subtitle are
    /// then the same.
    /// </summary>
    private static string GetDeviceSubtitle(string deviceId, List<UserDevice> devices)
    {
        var device = FindDevice(deviceId, devices);

        if (device is null)
            return ShortDeviceId(deviceId);

        return GetPlatformTitle(device.DevicePlatform);
    }

    /// <summary>
    /// An unmatched device uses the desktop icon, the same default as an unknown platform.
    /// </summary>
    private static string GetDeviceIcon(string deviceId, List<UserDevice> devices)
    {
        var device = FindDevice(deviceId, devices);

        if (device is null)
            return "device_pc.png";

        return GetPlatformIcon(device.DevicePlatform);
    }

    /// <summary>
    /// Keeps at most the first six characters. For example, "a1b2c3d4e5" becomes "a1b2c3" and "abc"
    /// stays "abc"; null or whitespace gives a placeholder.
    /// </summary>
    private static string ShortDeviceId(string deviceId)
    {
        if (string.IsNullOrWhiteSpace(deviceId))
            return "Unknown device";

        return deviceId.Length > 6
            ? deviceId.Substring(0, 6)
            : deviceId;
    }

    /// <summary>
    /// A null platform and any unlisted enum value both fall to the default arm.
    /// </summary>
    private static string GetPlatformTitle(DevicePlatforms? platform)
    {
        return platform switch
        {
            DevicePlatforms.Windows => "Windows desktop",
            DevicePlatforms.Android => "Android device",
            DevicePlatforms.iOS => "iPhone / iPad",
            DevicePlatforms.MacCatalyst => "macOS device",
            DevicePlatforms.Universal => "Universal device",
            _ => "Unknown device"
        };
    }

    /// <summary>
    /// Only Android and iOS get the mobile icon; every other case, including null, gets the desktop
    /// icon.
    /// </summary>
    private static string GetPlatformIcon(DevicePlatforms? platform)
    {
        return platform switch
        {
            DevicePlatforms.Windows => "device_pc.png",
            DevicePlatforms.Android => "device_mobile.png",
            DevicePlatforms.iOS => "device_mobile.png",
            DevicePlatforms.MacCatalyst => "device_pc.png",
            DevicePlatforms.Universal => "device_pc.png",
            _ => "device_pc.png"
        };
    }

    /// <summary>
    /// The defaults apply only to properties left unset. MapPrivateChatToVm sets every property.
    /// </summary>
    public sealed class PrivateChatDeviceVm
    {
        public string User1Name { get; set; } = "Unknown user";
        public string User1Subtitle { get; set; } = "Initiator";
        public string User1UniqueId { get; set; } = "Unknown";

        public string DeviceName { get; set; } = "Unknown device";
        public string DeviceSubtitle { get; set; } = "Unknown device";
        public string DeviceIcon { get; set; } = "device_pc.png";

        public string User2Name { get; set; } = "Unknown user";
        public string User2Subtitle { get; set; } = "Recipient";
        public string User2UniqueId { get; set; } = "Unknown";

        public bool IsCurrent { get; set; }
    }

    /// <summary>
    /// This touches the label directly, so callers on a background thread must wrap it in
    /// MainThread.InvokeOnMainThreadAsync, as the later calls in LoadPrivateChatDevicesAsync do.
    /// </summary>
    private void SetStatus(string text)
    {
        StatusBarTextValue = text;

        if (StatusBarText is not null)
            StatusBarText.Text = text;
    }

    /// <summary>
    /// Any exception from PopAsync is swallowed, so an error while going back leaves the page in
    /// place.
    /// </summary>
    private async void OnBackClicked(object sender, EventArgs e)
    {
        try
        {
            await Navigation.PopAsync();
        }
        catch
        {
            // ignore
        }
    }

    /// <summary>
    /// The double-slash prefix makes these absolute Shell routes, and false turns off the
    /// transition animation.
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
}
