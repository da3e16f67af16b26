/*
 * Shows the signed-in user's devices as held by the central hub, marks the one whose id matches
 * this device, and lets the user remove a device after confirming in a modal. On appearing the
 * page subscribes to "events_device_page" notifications, whose payload becomes the status line,
 * and then loads the list. On disappearing it unsubscribes the same key, so events reach the page
 * only while it is shown. Loading always syncs with the hub first, then turns each device into a
 * row view model, current device first and then newest login first. The bottom bar taps switch to
 * other top-level Shell sections.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Layouts;
using System.Threading.Tasks;
using Microsoft.Win32;
using Terminus.BLL;
using Terminus.BLL.Interfaces;
using Terminus.BLL.Managers;
using Terminus.DAL.Models.DataBaseModels;
using Terminus.DAL.Models.DataBaseModels.Enums;
using Terminus.DAL.Models.LocalModels.Devices;
using Terminus.Pages.Modals;

namespace Terminus.Pages.Main;

public partial class MyDevicesPage : ContentPage
{
    /// <summary>
    /// Its MultiDevice part supplies everything the page needs: the sync call, the device list,
    /// this device's id and removal by UniqueId.
    /// </summary>
    private readonly ICentralHubClient _centralHub;

    private readonly INotificationEventService _notificationEventService;

    private string _statusBarTextValue;
    
    public String StatusBarTextValue
    {
        get => _statusBarTextValue;
        set
        {
            // Raising the notification only on a real change keeps repeated identical statuses
            // from refreshing bindings.
            if (_statusBarTextValue != value)
            {
                _statusBarTextValue = value;
                OnPropertyChanged(nameof(StatusBarTextValue));
            }
        }
    }

    public MyDevicesPage(ICentralHubClient centralHub, INotificationEventService notificationEventService)
    {
        InitializeComponent();
        _centralHub = centralHub;
        _notificationEventService = notificationEventService;
    }

    /// <summary>
    /// Subscribing before loading lets status events raised during the load already reach the bar.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        _notificationEventService.Subscribe("events_device_page",
            (obj) => { ChangeSystemStatus(obj); });
        await LoadDevicesAsync();
    }

    async Task ChangeSystemStatus(object obj)
    {
        // Label text has to be set on the UI thread, whatever thread raised the event, so the
        // update is marshalled to the main thread.
        await MainThread.InvokeOnMainThreadAsync(() =>
        {
            var statusText = $"System status: {obj}";
            StatusBarTextValue = statusText;
            if (StatusBarText != null)
            {
                StatusBarText.Text = statusText;
            } 
        });
    }
    
    /// <summary>
    /// Reads MachineGuid under HKLM\SOFTWARE\Microsoft\Cryptography. When the key or the value is
    /// missing, the null-conditional chain yields null and ?? reads /etc/machine-id instead,
    /// trimmed of its trailing newline.
    /// </summary>
    public static string GetMachineGuid()
    {
        using (RegistryKey key = Microsoft.Win32.Registry.LocalMachine?.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
        {
            return key?.GetValue("MachineGuid")?.ToString() ?? File.ReadAllText("/etc/machine-id").Trim();
        }
    }

    /// <summary>
    /// A failed sync clears the list instead of leaving stale rows; a successful one rebuilds every
    /// row from MyDevices.
    /// </summary>
    private async Task LoadDevicesAsync()
    {
        SetStatus("System status: Loading devices...");
        var syncResponse = await _centralHub.MultiDevice.SyncDevicesList();

        if (!syncResponse.Success)
        {
            SetStatus("System status: Failed to load devices");
            DevicesCollection.ItemsSource = null;
            return;
        }

        // A null device list is treated as empty, which ends in the "No devices found" status.
        var devices = _centralHub.MultiDevice.MyDevices ?? new List<UserDevice>();
        var currentDeviceId = _centralHub.MultiDevice.DeviceId;
        // DisplayName falls back to DeviceId when UniqueId is blank. Sorting on the bool puts true
        // first: with a current device that logged in long ago and another that logged in
        // recently, the current one is still the first row and the others follow newest first.
        var items = devices
            .Select(d => new DeviceItemVm
            {
                Device = d,
                UniqueId = d.UniqueId,
                DeviceId = d.DeviceId,
                DevicePlatform = d.DevicePlatform,
                DisplayName = string.IsNullOrWhiteSpace(d.UniqueId) ? d.DeviceId : d.UniqueId,
                Subtitle = GetPlatformTitle(d.DevicePlatform) ,
                LastAuthorizedText = $"Last authorized · { FormatLastLogin(d.LastLogin)}",
                PlatformIcon = GetPlatformIcon(d.DevicePlatform),
                IsCurrent = IsCurrentDevice(d, currentDeviceId)
            })
            .OrderByDescending(x => x.IsCurrent)
            .ThenByDescending(x => x.Device.LastLogin)
            .ToList();

        DevicesCollection.ItemsSource = items;
        SetStatus(items.Count > 0 ? "System status: Successfully updated devices on sync" : "System status: No devices found");
    }

    /// <summary>
    /// A blank current id marks no row as current. Case is ignored, so "ABC" matches "abc".
    /// </summary>
    private bool IsCurrentDevice(UserDevice device, string currentDeviceId)
    {
        if (string.IsNullOrWhiteSpace(currentDeviceId))
        {
            return false;
        }

        return string.Equals(device.DeviceId, currentDeviceId, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// An Unspecified kind is treated as UTC by ToLocalTime. The format gives the abbreviated
    /// month, the day and a 12-hour time with an AM/PM marker, with no year.
    /// </summary>
    private static string FormatLastLogin(DateTime lastLogin)
    {
        return lastLogin.ToLocalTime().ToString("MMM d, h:mmtt");
    }

    /// <summary>
    /// Null and any value not listed fall to "Unknown device".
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
    /// Only Android and iOS get the mobile icon; every other value, null included, gets the PC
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
    /// The row's view model arrives as the button's CommandParameter, and any other sender is
    /// ignored. The modal's ResultTask completes with the user's choice. Removal goes by UniqueId,
    /// and the list is then reloaded from the hub rather than edited in place.
    /// </summary>
    private async void OnDeviceLogoutClicked(object sender, EventArgs e)
    {
        if (sender is not ImageButton { CommandParameter: DeviceItemVm vm })
            return;
        
        var modal = new RemoveDeviceModal(vm.DisplayName);
        await Navigation.PushModalAsync(modal, false);
        bool removeDevice = await modal.ResultTask;

        if (!removeDevice)
            return;
         await _centralHub.MultiDevice.RemoveUserDeviceId(vm.UniqueId);
        await LoadDevicesAsync();
    }

    /// <summary>
    /// Writes the label directly, not StatusBarTextValue, so the bound property can hold an older
    /// text than the one shown.
    /// </summary>
    private void SetStatus(string text)
    {
        StatusBarText.Text = text;
    }
    
    private async void OnBackClicked(object sender, EventArgs e)
    {
        try
        {
            // Any exception from popping is caught and discarded.
            await Navigation.PopAsync();
        }
        catch (Exception)
        {
        }
    }
    
    private void OnMoreClicked(object sender, EventArgs e)
    {
    }
    
    /// <summary>
    /// The "//" routes are absolute Shell routes, so they switch sections rather than push onto
    /// this page's stack, and they do so without animation.
    /// </summary>
    private async void OnFlashTapped(object? sender, EventArgs e)
    {
        await Shell.Current.GoToAsync("//ChatsPage", false);
    }

    private async void OnGFlashTapped(object? sender, EventArgs e)
    {
        await Shell.Current.GoToAsync("//GroupChatsPage", false);
    }

    private async void OnMailTapped(object? sender, EventArgs e)
    {
        await Shell.Current.GoToAsync("//MailsPage", false);
    }

    private async void OnCallTapped(object? sender, EventArgs e)
    {
        await Shell.Current.GoToAsync("//CallsPage", false);
    }

    private async void OnGroupCallTapped(object? sender, EventArgs e)
    {
        await Shell.Current.GoToAsync("//GroupCallsPage", false);
    }
    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        // Matches the Subscribe in OnAppearing by key, so each appearance leaves at most the one
        // handler registered.
        _notificationEventService.Unsubscribe("events_device_page");
    }
}
