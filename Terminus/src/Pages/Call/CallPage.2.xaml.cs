using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Terminus.DAL.Models;
using Terminus.ResourcesLogic;
using Terminus.Settings;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Graphics;
using System;
using System.Text.Json;
using System.Threading.Tasks;
using Terminus.BLL;
namespace Terminus.Pages.Call;

public partial class CallPage : ContentPage, INotifyPropertyChanged, IQueryAttributable, IDisposable
{    

    public string? Username   { get; set; }   
    public string? CallID { get; set; }   
    public string? Duration {get; set;}
    public string? FirstName { get; set; }
    public string? LastName { get; set; }
    public string UserAvatar { get; set; }
    public string? OpponentUsername  { get; set; }
    public string? ChatLogID { get; set; }
    public string? CallType { get; set; }
    public string? OpponentPublicToken { get; set; }
    public string? InitiatorUsername { get; set; }
    
    private bool firstColapsed = false;
    private Models? DeviceHolding;
    private async void AcceptIncomingCall(object sender ,EventArgs args)
    {
        Debug.WriteLine("Hit AcceptCall !!!!!!!!!");
        await WaitingOverlay.FadeTo( 0, 250);
        WaitingOverlay.IsVisible = false;
        IsControlPaneleVisible = false;
        await Task.Delay(10);
        isCallAccepted = true;
        mics=await Microphone.Default.GetInputDevicesAsync();
        cams=await MediaDevices.Default.GetCamerasAsync();
        speakers=await SpeakerService.ListOutputsAsync();
        var setMicAndCam= await VideoDeviceSetter.SetMicrophoneAndCamera(mics.FirstOrDefault()?.Id ?? "",cams.FirstOrDefault()?.Id ?? "");
        Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread().TryEnqueue(() =>
        {
            var setMicAndCam= VideoDeviceSetter.SetMicAndCamProgrammatically(mics.FirstOrDefault()?.Id ?? "",cams.FirstOrDefault()?.Id ?? "");
        });
        if (setMicAndCam && CallType == "Video")
        {
            
            object jsonObjMessageMediaInfo = new {
                MessageMediaInfo= new {
                    MicIsMuted=false,
                    CamIsVideoOn=false,
                    SpeakerIsMuted=false,
                    CamIsMirroring=true,
                }
            };
            string jsonString = JsonSerializer.Serialize(jsonObjMessageMediaInfo);
            await SignalingWebViewHolder.WebView.EvaluateJavaScriptAsync("sendSignal('guimediainfo',"+jsonString+")");
            await Task.Delay(1000);
            string outputId = "";
            if(speakers.FirstOrDefault() != null){
                outputId = speakers.FirstOrDefault().Id;
            }
            object jsonObj = new {
                MessageMediaInfo= new {
                    MicIsMuted=false,
                    CamIsVideoOn=true,
                    SpeakerIsMuted=false,
                    CamIsMirroring=true,
                    MicID=mics.FirstOrDefault().Id,
                    CamID=cams.FirstOrDefault().Id,
                    SpeakerID=outputId,
                }
            };
            string jsonString2 = JsonSerializer.Serialize(jsonObj);
            await WebRTCView.EvaluateJavaScriptAsync("sendSignal('guimediainfo',"+jsonString2+")");
            StopRingandVibrate();
        }else if(CallType == "Audio")
        {
            object jsonObjMessageMediaInfo = new {
                MessageMediaInfo= new {
                    MicIsMuted=false,
                    CamIsVideoOn=false,
                    SpeakerIsMuted=false,
                    CamIsMirroring=true,
                }
            };
            string jsonString = JsonSerializer.Serialize(jsonObjMessageMediaInfo);
            await SignalingWebViewHolder.WebView.EvaluateJavaScriptAsync("sendSignal('guimediainfo',"+jsonString+")");

            
            await Task.Delay(1000);
            object jsonObj = new {
                MessageMediaInfo= new {
                    MicIsMuted=false,
                    CamIsVideoOn=false,
                    SpeakerIsMuted=false,
                    CamIsMirroring=false,
                    SpeakerID="",
                    MicID="",
                    CamID=""
                }
            };
            string jsonString2 = JsonSerializer.Serialize(jsonObj);
            await WebRTCView.EvaluateJavaScriptAsync("sendSignal('guimediainfo',"+jsonString2+")");
            StopRingandVibrate();
        }
        else
        {
            StopRingandVibrate();
            DeviceSheetOverlay.IsVisible = true;
            await DeviceSheetOverlay.FadeTo(1, 180);
            await DeviceSheetLoading(loading: true);

            mics ??= (await Microphone.Default.GetInputDevicesAsync()).ToList();
            cams ??= (await MediaDevices.Default.GetCamerasAsync()).ToList();
            speakers ??= (await SpeakerService.ListOutputsAsync()).ToList();

            await DispatcherHelpers.CallOnUiThread(async () => {
                MicPickerSheet.ItemsSource = new ObservableCollection<Microphone>(
                    mics.Where(m => m.Name.ToLower() != "default"));
                MicPickerSheet.SelectedIndex = 0;

                SpeakerPickerSheet.ItemsSource = new ObservableCollection<SpeakerOutput>(speakers);
                SpeakerPickerSheet.SelectedIndex = 0;

                CameraPickerSheet.ItemsSource = new ObservableCollection<CameraInfo>(cams);
                CameraPickerSheet.SelectedIndex = 0;
            });

            await DeviceSheetLoading(loading: false);
        }
    }
    private async void RejectIncomingCall(object sender ,EventArgs args)
    {
        var appShell =(AppShell)Shell.Current;
        appShell.DeselectTabelistCall();
        Debug.WriteLine("Hit RejectCall !!!!!!!!!");
        await SignalingWebViewHolder.WebView.EvaluateJavaScriptAsync("RejectCall()");
        await WaitingOverlay.FadeTo( 0, 250);
        WaitingOverlay.IsVisible = false;
        StopRingandVibrate();
        IsControlPaneleVisible = false;
        //Update chatlog to say it was a missed call
        ChatLog chatLog=App.serviceProvider.GetService<ChatLogDAO>().GetWhere(c=>c.ChatLogID == int.Parse(ChatLogID)).FirstOrDefault();
        chatLog.Message="";
        chatLog.MakeCall=true;
        chatLog.MissedCall=true;
        chatLog.RejectedCall=false;
        chatLog.CallFinish=true;
        chatLog.EndTime=DateTime.UtcNow;
        chatLog.StartTime=DateTime.UtcNow;
        App.serviceProvider.GetService<ChatLogDAO>().Update(chatLog);        
        await ShellNavigation.GoBackAsync();
    }
    
    private async void CancelDeviceSheetClicked(object sender ,EventArgs args)
    {
        await DeviceSheetOverlay.FadeTo(0, 160);
        DeviceSheetOverlay.IsVisible = false;
    }
    private async void ApplyDevicesClicked(object sender ,EventArgs args)
    {
        Debug.WriteLine("Hit ApplyDevicesClicked !!!!!!!!!");
        DeviceSheetOverlay.IsVisible = false;
        await DeviceSheetOverlay.FadeTo(0, 120);
        await DispatcherHelpers.CallOnUiThread(async () => {
            await DeviceBusyOverlay.FadeTo(1, 120);
            DeviceBusyOverlay.IsVisible = true;
        });

        await Task.Delay(500); // allow UI to paint overlay

        var mic = (Microphone)MicPickerSheet.SelectedItem;
        var cam = (CameraInfo)CameraPickerSheet.SelectedItem;
        var speaker = (SpeakerOutput)SpeakerPickerSheet.SelectedItem;

        try
        {
            // if the current item is "Allow public access", use the old method to set devices
            if (mic != null && mic.Name.ToLower() == "allow public access" || cam is not null && cam.Name.ToLower() == "allow public access" || speaker is not null && speaker.Name.ToLower() == "allow public access")
            {
                var setMicAndCam= await VideoDeviceSetter.SetMicrophoneAndCamera(mic?.Id ?? "",cam?.Id ?? "");
                var setSpeaker= await VideoDeviceSetter.SetSpeaker(speaker?.Id ?? "");
                if (setMicAndCam)
                {
                    Debug.WriteLine("Hit If statment after VideoDeviceSetter.SetMicrophoneAndCamera( mic.Id, cam.Id)");
                    object jsonObjMessageMediaInfo = new {
                        MessageMediaInfo= new {
                            MicIsMuted=false,
                            CamIsVideoOn=false,
                            SpeakerIsMuted=false,
                            CamIsMirroring=true,
                        }
                    };
                    string jsonString = JsonSerializer.Serialize(jsonObjMessageMediaInfo);
                    await SignalingWebViewHolder.WebView.EvaluateJavaScriptAsync("sendSignal('guimediainfo',"+jsonString+")");
                    await Task.Delay(200);
                    object jsonObj = new {
                        MessageMediaInfo= new {
                            MicIsMuted=false,
                            CamIsVideoOn=true,
                            SpeakerIsMuted=false,
                            CamIsMirroring=true,
                            MicID=mic?.Id ?? "",
                            CamID=cam?.Id ?? "",
                            SpeakerID=speaker?.Id ?? "",
                        }
                    };
                    string jsonString2 = JsonSerializer.Serialize(jsonObj);
                    await WebRTCView.EvaluateJavaScriptAsync("sendSignal('guimediainfo',"+jsonString2+")");
                }
            }
            else
            {
                const int maxAttempts = 3;
                var success = false;
                for (var attempt = 1; attempt <= maxAttempts && !success; attempt++)
                {
                    success = await DispatcherHelpers.CallOnUiThread(() =>
                        VideoDeviceSetter.SetMicAndCamProgrammatically(mic?.Id ?? "", cam?.Id ?? "", speaker?.Id ?? ""));
                    if (!success)
                        await Task.Delay(500);
                }

                if (success)
                {
                    object obj = new {
                        MessageType="MessageMediaInfo",
                        MessageMediaInfo= new {
                            MicIsMuted=false,
                            CamIsVideoOn=false,
                            SpeakerIsMuted=false,
                            CamIsMirroring=true,
                            MicID=mic!=null? mic.Id : "",
                            CamID=cam!=null? cam.Id : "",
                            SpeakerID=speaker!=null? speaker.Id : "",
                        }
                    };
                    var json = JsonSerializer.Serialize(obj);
                    await WebRTCView.EvaluateJavaScriptAsync($"sendSignal('guimediainfo',{json})");
                    await DispatcherHelpers.CallOnUiThread(async () => {
                        await DeviceBusyOverlay.FadeTo(0, 120);
                        DeviceBusyOverlay.IsVisible = false;
                    });
                }
                else
                {
                    await DispatcherHelpers.CallOnUiThread(async () => {
                        await DeviceBusyOverlay.FadeTo(0, 120);
                        DeviceBusyOverlay.IsVisible = false;
                    });

                    Debug.WriteLine("Device change failed, and no rollback logic is implemented.");
                }
            }
        }
        finally
        {
            await DispatcherHelpers.CallOnUiThread(async () => {
                await DeviceBusyOverlay.FadeTo(0, 120);
                DeviceBusyOverlay.IsVisible = false;
            });
        }
        // Apply Mic to the Holding copy, so it will never give less than one input for microphone in the audio visualizer 
        if(mic != null)
        {
            if(DeviceHolding == null)
            {
                DeviceHolding=new Models(){Mics=null,Speakers=null,Cameras=null};
            }
            if(DeviceHolding.Mics == null)
            {
                DeviceHolding.Mics=(await Microphone.Default.GetInputDevicesAsync()).ToList();
            }
            var traget = DeviceHolding.Mics.Where(m => m.Name == mic.Name).FirstOrDefault();
            if(traget != null)
            {
                DeviceHolding.Mics.Remove(traget);
                DeviceHolding.Mics.Insert(0,mic);
                Debug.WriteLine("Hit DeviceHolding.Mics REPACE SUCCESS!!!!");
            }
        }
    }
    private const string AllowPublicAccessLabel = "Allow public access";

    /// <summary>
    /// Returns an empty list when the only entry in <paramref name="devices"/> is the "Allow public access"
    /// placeholder; otherwise returns the list unchanged.
    /// </summary>
    private static List<T> StripPublicAccessSentinelIfDenied<T>(List<T> devices) where T : class
    {
        if (devices == null || devices.Count != 1)
            return devices;

        var single = devices[0];
        var nameProp = single?.GetType().GetProperty("Name");
        var name = nameProp?.GetValue(single) as string;
        if (!string.Equals(name, AllowPublicAccessLabel, StringComparison.OrdinalIgnoreCase))
            return devices;

        return new List<T>();
    }
    
    public CallPage()
    {
        InitializeComponent();
        BindingContext = this;

        SubscribeToJsMessage();
        
    }
    
    public async Task<List<T>> RetryAsync<T>(Func<Task<List<T>>> action, int maxRetries, int delayMilliseconds)
    {
        for (int attempt = 0; attempt < maxRetries; attempt++)
        {
            try
            {
                Debug.WriteLine($"Attempt {attempt + 1}: Trying to get input devices...");
                var result = await action();
            
                // Check if the result is valid (not empty or null)
                if (result != null && result.Count > 0)
                {
                    return result; // Success
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Attempt {attempt + 1} failed: {ex.Message}");
            }
        
            // Wait before retrying
            await Task.Delay(delayMilliseconds);
        }

        // If we reach here, it means all retries failed or returned empty results
        throw new InvalidOperationException("Failed to retrieve input devices after multiple attempts.");
    }
    
    protected override async void OnAppearing()
    {
        if (CallType == "Video")
        {
            Vibration.Default.Vibrate();
        }

        base.OnAppearing();
        DeviceDisplay.KeepScreenOn = true;

        WebRTCView.Source = new UrlWebViewSource { Url = $"https://{Username}.{Account.Default.ServerAddress}:28029/WebRTCView.html" };

        DisplayCallInfo();

        var appShell =(AppShell)Shell.Current;
        appShell.SelectCallTab();

        _ = AnimateIncomingCallButtonsFade(outgoingCall : !isCallAccepted && !isIncomingCall);
        await WaitingOverlay.FadeTo(1 , 250);
        WaitingOverlay.IsVisible = true;


        mics = null;
        cams = null;
        speakers = null;
        if (isIncomingCall && !isCallAccepted)
        {
            Vibration.Default.Vibrate();
            Debug.WriteLine("\nHit Accept Button\n");
            StartRingTone();
        }
        else if(isIncomingCall&&isCallAccepted)
        {
            Debug.WriteLine("Hit Here");
            // Call is ready to start
            // Get the Available devices, modify dropdown lists
            try {
                mics = await RetryAsync(() => Microphone.Default.GetInputDevicesAsync(), maxRetries: 3, delayMilliseconds: 500);
                mics = StripPublicAccessSentinelIfDenied(mics);
            }
            catch (Exception ex) {
                Debug.WriteLine($"Failed to get input devices: {ex.Message}");
            }

            try {
                cams = await RetryAsync(() => MediaDevices.Default.GetCamerasAsync(), maxRetries: 3, delayMilliseconds: 500);
                cams = StripPublicAccessSentinelIfDenied(cams);
            }
            catch (Exception ex) {
                Debug.WriteLine($"Failed to get input devices: {ex.Message}");
            }

            try {
                speakers = await RetryAsync(() => SpeakerService.ListOutputsAsync(), maxRetries: 3, delayMilliseconds: 500);
                speakers = StripPublicAccessSentinelIfDenied(speakers);
            }
            catch (Exception ex) {
                Debug.WriteLine($"Failed to get input devices: {ex.Message}");
            }

            #if WINDOWS
            try {
                Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread().TryEnqueue(() =>
                {
                    try {
                        if (speakers is null || speakers.Count == 0) throw new InvalidOperationException("Speaker list is empty or null.");
                        if (mics is null || mics.Count == 0) throw new InvalidOperationException("Microphone list is empty or null.");
                        if (cams is null || cams.Count == 0) throw new InvalidOperationException("Camera list is empty or null.");

                        bool success = VideoDeviceSetter.SetMicAndCamProgrammatically(mics.FirstOrDefault().Id, cams.FirstOrDefault().Id, speakers.FirstOrDefault().Id);
                        Debug.WriteLine($"VideoDeviceSetter.SetMicAndCamProgrammatically success: {success}");
                        if (!success) {
                            Debug.WriteLine("WARNING: VideoDeviceSetter.SetMicAndCamProgrammatically returned false.");
                        }
                    } catch (Exception ex) {
                        Debug.WriteLine($"Failed inside SetMicAndCamProgrammatically on UI thread: {ex.Message}");
                        Debug.WriteLine($"StackTrace: {ex.StackTrace}");
                    }
                });
            } catch (Exception ex) {
                Debug.WriteLine($"Failed to queue microphone setup to UI thread: {ex.Message}");
            }
            #endif

            if (speakers != null && speakers.Count > 0)
            {
                micsSpeakerHolder.Mics = mics;
                micsSpeakerHolder.Cameras = cams;
                micsSpeakerHolder.Speakers = speakers;
            } else {
                micsSpeakerHolder.Mics = new List<Microphone>();
                micsSpeakerHolder.Cameras = new List<CameraInfo>();
                micsSpeakerHolder.Speakers = new List<SpeakerOutput>();
            }

#if WINDOWS
            UpdateColors();
#endif
            DeviceSheetOverlay.IsVisible = true;
            await DeviceSheetOverlay.FadeTo(1, 180);
            await DeviceSheetLoading(loading: true);

            await DispatcherHelpers.CallOnUiThread(async () => {

                if (mics != null)
                {
                    MicPickerSheet.ItemsSource = new ObservableCollection<Microphone>(mics.Where(m => m.Name.ToLower() != "default"));
                    MicPickerSheet.SelectedIndex = 0;
                }
                
                if (speakers != null)
                {
                    SpeakerPickerSheet.ItemsSource = new ObservableCollection<SpeakerOutput>(speakers);
                    SpeakerPickerSheet.SelectedIndex = 0;
                }

                if (cams != null)
                {
                    CameraPickerSheet.ItemsSource = new ObservableCollection<CameraInfo>(cams);
                    CameraPickerSheet.SelectedIndex = 0;
                }
            });
        }
    }

    private void DisplayCallInfo()
    {
        if (!string.IsNullOrEmpty(Username))
        {
            if(isCallAccepted)
            {
                TopInfoCard.IsVisible = false;
                CallTimerLabel.IsVisible = true;
            }
        }
    }

    private void OpenDeviceSheetClicked(object sender, EventArgs e)
    {
        DeviceSheetOverlay.IsVisible = true;
        DeviceSheetOverlay.Opacity = 1.0;

        if (mics != null && mics.Count > 0)
        {
            MicPickerSheet.ItemsSource = new ObservableCollection<Microphone>(mics.Where(m => m.Name.ToLower() != "default"));
            MicPickerSheet.SelectedIndex = 0;
        }
        
        if(speakers != null && speakers.Count > 0)
        {
            SpeakerPickerSheet.ItemsSource = new ObservableCollection<SpeakerOutput>(speakers);
            SpeakerPickerSheet.SelectedIndex = 0;
        }

        if(cams != null && cams.Count > 0)
        {
            CameraPickerSheet.ItemsSource = new ObservableCollection<CameraInfo>(cams);
            CameraPickerSheet.SelectedIndex = 0;
        }
        
    }   
    
    public void Dispose()
    {
        webView = null;
        
        mics?.Clear();
        cams?.Clear();
        speakers?.Clear();

        StopRingandVibrate();
        
        DeviceSheetOverlay.IsVisible = false;
        DeviceSheetOverlay.Opacity = 0.0;

        Debug.WriteLine("Call done, disposing resources................");
    }

    protected override async void OnDisappearing()
    {
        base.OnDisappearing();
        
        DisplayCallInfo();
        if (_isRinging)
        {
            StopRingandVibrate();
        }
    }

    private void SubscribeToJsMessage()
    {
        var wrm = (ISignalingWebViewModel)SignalingWebViewHolder.WebView.Source;
        
        
        wrm.OnJavaScriptCommand += async (sender, args) =>
        {
            var rawJson = args.CommandText;
            Debug.WriteLine($"JavaScript Command: {rawJson}");

            JsonElement root;
            try
            {
                using var doc = JsonDocument.Parse(rawJson);
                root = doc.RootElement.Clone();  // always clone before disposing doc
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"JSON parse error: {ex} | rawJson='{rawJson}'");
                return;
            }

            void ApplyUi()
            {
                if (root.TryGetProperty("GUIUserAction", out var guiUserAction))
                {
                    if (!guiUserAction.TryGetProperty("CallStatus", out var callStatus)) return;

                    string status = callStatus.GetString();
                    UpdateCallStatusUI(status);

                    var setGUIUserActionImmediate=$@"
                        if(connectionMode == 'turn' && (guiAction == null || guiAction == ''))
                        {{
                            window.guiAction = {guiUserAction}
                        }}
                    ";
                    _ = WebRTCView.EvaluateJavaScriptAsync(setGUIUserActionImmediate);
                }
                else if (root.TryGetProperty("InvitationType", out _)) // Check for incoming invitation (when you receive a call)
                {
                    WaitingCallStatusLabel.Text = $"Incoming {CallType} Call Request";
                }
                else if (root.TryGetProperty("CameraAvailable", out var camAvailable))
                {
                    toggelCameraAvailable(camAvailable.GetBoolean());
                }
                else if (root.TryGetProperty("CallTimeset", out var duration))
                {
                    UpdateCallTimer(duration.GetInt32());
                }
                else if (root.TryGetProperty("EndCommand", out var endCommand))
                {
                    if (!endCommand.TryGetProperty("EndType", out var endType)) return;

                    string type = endType.GetString();

                    if (type == "ConnectionDropped")
                    {
                        var ping = (IPingBLL)App.serviceProvider.GetService(typeof(IPingBLL))!;
                        _ = ping.CheckUserStatus(new List<string>() { OpponentUsername! })
                                .ContinueWith(t => MainThread.BeginInvokeOnMainThread(() =>
                                {
                                    if (t.Result)
                                    {
                                        callDropCounter += 1;
                                        _ = WebRTCView.EvaluateJavaScriptAsync("reconnect()");
                                    }
                                    else
                                    {
                                        if (callDropCounter == 0)
                                        {
                                            callDropCounter += 1;
                                            _ = WebRTCView.EvaluateJavaScriptAsync("reconnect()");
                                        }
                                        else
                                        {
                                            ConnectionLostMessageAlert(true);
                                        }
                                    }
                                }));
                    }
                    else
                    {
                        if (EndCallMethod == 0)
                        {
                            EndCallMethod += 1;
                            _ = WebRTCView.EvaluateJavaScriptAsync("endCall()");
                        }
                    }
                }
            }

            if ( Application.Current != null)
            {
                await DispatcherHelpers.CallOnUiThread(async () =>{ ApplyUi();});
            }
            else
            {
                ApplyUi();
            }
        };
    }
}
