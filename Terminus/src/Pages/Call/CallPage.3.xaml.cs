/*
 * Keeps the call page in step with the server and fills the device picker.
 * MonitorServerStatusUntilActive polls the current call's server status every 2.5 seconds while
 * the route still contains "/CallPage" and CallSettings still holds a call id, and closes the page
 * once the call is Ended or Rejected. displayDevices reads the default microphone and speaker from
 * WebRTCService, falling back to its last known devices. It then configures devicesPicker, warns
 * about missing audio devices, or closes the page when no defaults exist.
 */
using Microsoft.Maui.ApplicationModel.Communication;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Authentication;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Media;
using Microsoft.Maui.Storage;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Terminus.BLL.Exceptions;
using Terminus.BLL.Interfaces;
using Terminus.BLL.Services;
using Terminus.BLL.Services.LogicHubs;
using Terminus.Constants;
using Terminus.DAL;
using Terminus.DAL.Models.App.Calls;
using Terminus.DAL.Models.App.Chats;
using Terminus.DAL.Models.DataBaseModels.Enums;
using Terminus.Security;
using Terminus.Settings;
using Terminus.Settings.Settings;
using Terminus.UserControls;
using Teldevik.Infrastructure;
using Windows.Devices.Input;

namespace Terminus.Pages.Call
{
    public partial class CallPage : ContentPage, INotifyPropertyChanged, IQueryAttributable, IDisposable
    {
        private async Task MonitorServerStatusUntilActive(CancellationToken token)
        {
            // This first delay sits outside the try, so cancelling the token here ends the method
            // with OperationCanceledException to the caller.
            await Task.Delay(1500, token);
            while (!token.IsCancellationRequested)
            {
                try
                {
                    // The route is read on the main thread; a null state or location yields an
                    // empty string, which fails the Contains check and stops polling once the user
                    // has left the page.
                    string currentRoute = await MainThread.InvokeOnMainThreadAsync(() =>
                        Shell.Current.CurrentState?.Location?.OriginalString ?? "");
                    if (!currentRoute.Contains("/CallPage"))
                        break;
                    // A cleared call id also ends the loop, but without closing the page.
                    Guid? currentCallId = Terminus.Settings.Settings.CallSettings.Instance.CURRENT_CALL_ID;
                    if (currentCallId == null)
                        break;
                    // A null result or null Data counts as still active, so polling continues.
                    TeldevikResult<PrivateCall> _privateCallLogic = await _centralHub.Calls.ServerCallCheck(currentCallId.Value);
                    if (_privateCallLogic?.Data != null &&
                        (_privateCallLogic.Data.Status == InviteStatus.Ended || _privateCallLogic.Data.Status == InviteStatus.Rejected))
                    {
                        // Closing runs on the main thread with "polling" as its argument, and the
                        // loop stops straight after, so this method requests the close only once.
                        await MainThread.InvokeOnMainThreadAsync(async () =>{await CloseCallPageOnceAsync("polling");});
                        break;
                    }
                    await Task.Delay(2500, token);
                }
                catch (OperationCanceledException) { break; }
                catch (Exception ex)
                {
                    // Other errors are logged and retried after the same interval; a cancellation
                    // during this delay leaves the method, because it is thrown inside a catch
                    // block.
                    await _slackLogger.LogAsync("Call status polling error: " + ex.Message);
                    await Task.Delay(2500, token);
                }
            }
        }

        private async Task displayDevices()
        {
            try
            {
                Windows.Devices.Enumeration.DeviceInformation? defaultMicInfo = await WebRTCService.Instance.GetDefaultMicAsync();
                Windows.Devices.Enumeration.DeviceInformation? defaultSpkInfo = await WebRTCService.Instance.GetDefaultSpeakerAsync();
                string? IncomingDevice = await WebRTCView.CallJs<string>("TestDevice");
                string? OutcomingDevice = await WebRTCView.CallJs<string>("TestDevice", new[] { "output" });
                // If either default lookup returns null, both are replaced by the last devices
                // WebRTCService remembered.
                if (defaultMicInfo == null || defaultSpkInfo == null)
                {
                    defaultMicInfo = WebRTCService.Instance.LastMicInfo;
                    defaultSpkInfo = WebRTCService.Instance.LastSpeakerInfo;
                    if (defaultMicInfo == null || defaultSpkInfo == null)
                    {
                        // With neither a default nor a remembered device, the picker is hidden and
                        // closing the page is queued on the main thread; the method returns
                        // without waiting for it.
                        devicesPicker.IsVisible = false;
                        MainThread.BeginInvokeOnMainThread(async () => { await CloseCallPageOnceAsync(); });
                        return;
                    }
                }
                IList<AudioDeviceInfo> audioInputDevices = WebRTCService.Instance.AudioInputDevices.ToList();
                IList<AudioDeviceInfo> audioOutDevices = WebRTCService.Instance.AudioOutputDevices.ToList();
                IList<VideoDeviceInfo> videoInputDevices = WebRTCService.Instance.VideoInputDevices.ToList();
                // An empty input or output list is reported as missing microphone permission and
                // logged with the user's name and id, and the picker is left unchanged.
                if (audioInputDevices.Count == 0 || audioOutDevices.Count == 0)
                {
                    await displayAlert("Nenhuma permissão para o microfone foi concedida.", "Erro", "Concluir");
                    await _slackLogger.LogAsync($"User {UserSession.Instance.CurrentUser?.Username}-{UserSession.Instance.CurrentUser?.Id} denied microphone permission.");
                }
                else
                {
                    // Defaults are matched to the enumerated devices by Name; with no match the
                    // picker settings receive null.
                    AudioDeviceInfo? defaultMicAudio = audioInputDevices.FirstOrDefault(d => d.Name == defaultMicInfo?.Name);
                    AudioDeviceInfo? defaultSpkAudio = audioOutDevices.FirstOrDefault(d => d.Name == defaultSpkInfo?.Name);
                    devicesPicker.IncomingPickerSettings(videoInputDevices, audioInputDevices, defaultMicAudio);
                    devicesPicker.OutcomingPickerSettings(audioOutDevices, defaultSpkAudio);
                    devicesPicker.UpdateIcons(SvgImageHelper);
                    devicesPicker.IsVisible = true;
                }
            }
            catch (Exception ex)
            {
                // Any failure is logged and shown in an alert that includes the exception message,
                // queued on the main thread.
                _slackLogger.LogAsync("SetupDevices() " + ex.Message);
                MainThread.BeginInvokeOnMainThread(async () => { await displayAlert("Não foi possível verificar os dispositivos. (" + ex.Message + ")", "Erro", "Ok"); });
            }
        }
    }
}
