/*
 * Loads the microphone, speaker and camera lists for the call page's device picker sheets. It asks
 * the page's web view to run a device-enumeration script, then waits up to five seconds for a JSON
 * reply on a task completion source that code outside this method must complete. If the reply
 * arrives, browser entries are filtered and mapped; otherwise the device service supplies the
 * lists. The busy overlay covers the whole load, and errors go to the logger instead of
 * propagating.
 */
using System.Text.Json;
using Microsoft.Maui.Graphics.Platform;
using System.ComponentModel;
using Terminus.BLL.Interfaces;
using Terminus.BLL.Managers.CallManager;
using Terminus.BLL.Managers.SignalRManager;
using Terminus.BLL.Signaling;
using Terminus.DAL.Models.LocalModels.Call;
using Terminus.DAL.Models.LocalModels.Call.Signaling;
using Terminus.DAL.Models.LocalModels.Support;
using Terminus.Pages.ChatRoom;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;

namespace Terminus.Pages.Call;

public partial class CallPage : ContentPage, INotifyPropertyChanged, IQueryAttributable, IDisposable
{
    private enum CallPageState
    {
        Active,
        Incoming,
        Outgoing
    }

    private async Task EnsureDevicesLoaded()
    {
        try
        {
            DeviceBusyOverlay.IsVisible = true;
            // Created before the script runs so a quick reply has a task to complete, and replaced
            // on every call so each request waits on its own task.
            _deviceListTcs = new TaskCompletionSource<string>();
            await WebRTCView.EvaluateJavaScriptAsync("triggerDeviceList()");

            // If no reply arrives within 5000 ms, the delay wins and the fallback branch below is
            // used; the still-pending reply task is simply abandoned.
            var completed = await Task.WhenAny(_deviceListTcs.Task, Task.Delay(5000));
            if (completed == _deviceListTcs.Task)
            {
                var json = await _deviceListTcs.Task;
                var devices = System.Text.Json.JsonSerializer.Deserialize<List<BrowserDeviceInfo>>(json);
                // Entries with the ids default and communications are dropped, so only concrete
                // device ids remain; an empty label becomes a generic name.
                _mics = devices.Where(d => d.kind == "audioinput" && d.id != "default" && d.id != "communications").Select(d => new AudioDeviceInfo { Id = d.id, Name = string.IsNullOrEmpty(d.name) ? "Microphone" : d.name }).ToList();
                _speakers = devices.Where(d => d.kind == "audiooutput" && d.id != "default" && d.id != "communications").Select(d => new AudioDeviceInfo { Id = d.id, Name = string.IsNullOrEmpty(d.name) ? "Speaker" : d.name }).ToList();
                _cameras = devices.Where(d => d.kind == "videoinput" && d.id != "default" && d.id != "communications").Select(d => new VideoDeviceInfo { Id = d.id, Name = string.IsNullOrEmpty(d.name) ? "Camera" : d.name }).ToList();

                MicPickerSheet.ItemsSource = _mics;
                SpeakerPickerSheet.ItemsSource = _speakers;
                CameraPickerSheet.ItemsSource = _cameras;

                try
                {
                    // The Windows default devices are matched to browser entries by name, not by
                    // id.
                    var defaultMicId = Windows.Media.Devices.MediaDevice.GetDefaultAudioCaptureId(Windows.Media.Devices.AudioDeviceRole.Default);
                    var defaultSpkId = Windows.Media.Devices.MediaDevice.GetDefaultAudioRenderId(Windows.Media.Devices.AudioDeviceRole.Default);
                    var micInfo = await Windows.Devices.Enumeration.DeviceInformation.CreateFromIdAsync(defaultMicId);
                    var spkInfo = await Windows.Devices.Enumeration.DeviceInformation.CreateFromIdAsync(defaultSpkId);

                    // Order of preference: last chosen id, then the system default's name, then
                    // the first entry; for example, a stale last id falls through to the default.
                    // An empty list leaves the selection null.
                    MicPickerSheet.SelectedItem = _mics.FirstOrDefault(d => d.Id == _lastSelectedMicId) ?? _mics.FirstOrDefault(d => d.Name == micInfo.Name) ?? _mics.FirstOrDefault();
                    SpeakerPickerSheet.SelectedItem = _speakers.FirstOrDefault(d => d.Id == _lastSelectedSpeakerId) ?? _speakers.FirstOrDefault(d => d.Name == spkInfo.Name) ?? _speakers.FirstOrDefault();
                }
                catch
                {
                    // If the Windows lookup throws, the default-name step is skipped.
                    MicPickerSheet.SelectedItem = _mics.FirstOrDefault(d => d.Id == _lastSelectedMicId) ?? _mics.FirstOrDefault();
                    SpeakerPickerSheet.SelectedItem = _speakers.FirstOrDefault(d => d.Id == _lastSelectedSpeakerId) ?? _speakers.FirstOrDefault();
                }

                // Cameras have no system-default step.
                CameraPickerSheet.SelectedItem = _cameras.FirstOrDefault(d => d.Id == _lastSelectedCameraId) ?? _cameras.FirstOrDefault();
            }
            else
            {
                _mics = (await _deviceService.GetAudioInputDevicesAsync()).ToList();
                _speakers = (await _deviceService.GetAudioOutputDevicesAsync()).ToList();
                _cameras = (await _deviceService.GetVideoDevicesAsync()).ToList();

                MicPickerSheet.ItemsSource = _mics;
                SpeakerPickerSheet.ItemsSource = _speakers;
                CameraPickerSheet.ItemsSource = _cameras;

                // Here the service's IsDefault flag replaces the name matching.
                MicPickerSheet.SelectedItem = _mics.FirstOrDefault(d => d.IsDefault) ?? _mics.FirstOrDefault();
                SpeakerPickerSheet.SelectedItem = _speakers.FirstOrDefault(d => d.IsDefault) ?? _speakers.FirstOrDefault();
                CameraPickerSheet.SelectedItem = _cameras.FirstOrDefault(d => d.IsDefault) ?? _cameras.FirstOrDefault();
            }
            // Reached only if neither branch threw.
            _deviceSheetLoadedOnce = true;
        }
        catch (Exception ex)
        {
            // Only the message is logged; the pickers keep whatever was assigned before the
            // failure.
            await _slackLogger.LogAsync($"EnsureDevicesLoaded: {ex.Message}");
        }
        finally
        {
            DeviceBusyOverlay.IsVisible = false;
        }
    }
}
