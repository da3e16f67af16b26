/*
 * Lets the user choose a microphone, speaker and camera from lists supplied by the device service
 * and writes the choices back when Apply is pressed. The constructor starts loading without
 * awaiting it, so the pickers stay empty until all three lists arrive. The other handlers switch
 * to absolute Shell routes, and the back button is redirected to the chats page.
 */
using System.Linq;
using Microsoft.Maui.Controls;
using Terminus.BLL.Interfaces;
using Microsoft.Maui.ApplicationModel;

namespace Terminus.Pages.Support;

public partial class DeviceSettingsPage : ContentPage
{
    private readonly IDeviceService _deviceService;

    List<AudioDeviceInfo> _mics = new();
    List<AudioDeviceInfo> _speakers = new();
    List<VideoDeviceInfo> _cameras = new();

    public DeviceSettingsPage(IDeviceService deviceService)
    {
        InitializeComponent();
        _deviceService = deviceService;
        // The task is discarded, so the constructor returns before any device list has loaded.
        _ = LoadDevicesAsync();
    }

    /// <summary>
    /// The three lists are fetched one after another, and the pickers are bound only after all of
    /// them have been copied into the fields.
    /// </summary>
    private async Task LoadDevicesAsync()
    {
        var mics = await _deviceService.GetAudioInputDevicesAsync();
        _mics = mics.ToList();
        var speakers = await _deviceService.GetAudioOutputDevicesAsync();
        _speakers = speakers.ToList();
        var cams = await _deviceService.GetVideoDevicesAsync();
        _cameras = cams.ToList();

        MicPicker.ItemsSource = _mics;
        SpeakerPicker.ItemsSource = _speakers;
        CameraPicker.ItemsSource = _cameras;

        // select current or default
        var currMicId = _deviceService.GetCurrentAudioInput();
        var currSpeakerId = _deviceService.GetCurrentAudioOutput();
        var currCamId = _deviceService.GetCurrentVideoDevice();

        // The device whose Id matches the stored current id is preferred; if none matches, the
        // first one flagged IsDefault is used, and if neither exists the selection stays null.
        MicPicker.SelectedItem = _mics.FirstOrDefault(d => d.Id == currMicId) ?? _mics.FirstOrDefault(d => d.IsDefault);
        SpeakerPicker.SelectedItem = _speakers.FirstOrDefault(d => d.Id == currSpeakerId) ?? _speakers.FirstOrDefault(d => d.IsDefault);
        CameraPicker.SelectedItem = _cameras.FirstOrDefault(d => d.Id == currCamId) ?? _cameras.FirstOrDefault(d => d.IsDefault);
    }

    /// <summary>
    /// Only pickers with a selection are written back, so an empty picker leaves that setting
    /// unchanged; the alert appears even when nothing was applied.
    /// </summary>
    private async void OnApplyClicked(object sender, EventArgs e)
    {
        var selectedMic = MicPicker.SelectedItem as AudioDeviceInfo;
        var selectedSpeaker = SpeakerPicker.SelectedItem as AudioDeviceInfo;
        var selectedCamera = CameraPicker.SelectedItem as VideoDeviceInfo;

        if (selectedMic != null)
            await _deviceService.SetCurrentAudioInputAsync(selectedMic.Id);
        if (selectedSpeaker != null)
            await _deviceService.SetCurrentAudioOutputAsync(selectedSpeaker.Id);
        if (selectedCamera != null)
            await _deviceService.SetCurrentVideoDeviceAsync(selectedCamera.Id);

        await DisplayAlert("OK", "Devices applied", "Close");
    }

    private async void OnOpenMenuClicked(object sender, EventArgs e)
    {
        Shell.Current.FlyoutIsPresented = true;
    }

    private async void OnFlashTapped(object sender, EventArgs e)
    {
        // The "//" prefix makes this an absolute route, and false turns off the navigation
        // animation.
        await Shell.Current.GoToAsync($"//ChatsPage", false);
    }

    private async void OnGFlashTapped(object sender, EventArgs e)
    {
        await Shell.Current.GoToAsync($"//GroupChatsPage", false);
    }

    private async void OnMailTapped(object sender, EventArgs e)
    {
        await Shell.Current.GoToAsync($"//MailsPage", false);
    }

    private async void OnCallTapped(object sender, EventArgs e)
    {
        await Shell.Current.GoToAsync($"//CallsPage", false);
    }

    private async void OnGroupCallTapped(object sender, EventArgs e)
    {
        await Shell.Current.GoToAsync($"//GroupCallsPage", false);
    }
    /// <summary>
    /// Returning true cancels the default back navigation, and the switch to the chats page is
    /// queued on the main thread instead.
    /// </summary>
    protected override bool OnBackButtonPressed()
    {
        MainThread.BeginInvokeOnMainThread(async () =>
        {
            await Shell.Current.GoToAsync($"//ChatsPage", false);
        });

        return true;
    }
}
