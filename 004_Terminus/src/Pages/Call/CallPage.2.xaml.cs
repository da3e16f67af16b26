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
        var mics=await Microphone.Default.GetInputDevicesAsync();
        var cams=await MediaDevices.Default.GetCamerasAsync();
        var speakers=await SpeakerService.ListOutputsAsync();
        var setMicAndCam= await VideoDeviceSetter.SetMicrophoneAndCamera(mics.FirstOrDefault().Id,cams.FirstOrDefault().Id);
        Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread().TryEnqueue(() =>
        {
            var setMicAndCam= VideoDeviceSetter.SetMicAndCamProgrammatically(mics.FirstOrDefault().Id,cams.FirstOrDefault().Id);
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
                var setMicAndCam= await VideoDeviceSetter.SetMicrophoneAndCamera(mic.Id,cam.Id);
                var setSpeaker= await VideoDeviceSetter.SetSpeaker(speaker.Id);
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
                            MicID=mic.Id,
                            CamID=cam.Id,
                            SpeakerID=speaker.Id,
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
                        VideoDeviceSetter.SetMicAndCamProgrammatically(mic.Id, cam.Id, speaker.Id));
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
                                .ContinueWith(t =>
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
                                });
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

    private WebView WebRTCView;
    private Grid WaitingOverlay;
    private Label WaitingCallStatusLabel;
    private HorizontalStackLayout IncomingActions;
    private VerticalStackLayout OutgoingActions;
    private Border TopInfoCard;
    private Border UserAvatarImage;
    private VerticalStackLayout NameLabel;
    private Label CallTimerLabel;
    private Grid ControlsVideo;
    private ImageButton CamBtn;
    private ImageButton MicBtn;
    private Grid ControlsAudio;
    private ImageButton MicAudioBtn;
    private Grid DeviceSheetOverlay;
    private Border DeviceSheetCard;
    private Picker MicPickerSheet;
    private Picker SpeakerPickerSheet;
    private Picker CameraPickerSheet;
    private Grid DeviceBusyOverlay;
    private Border CallStatusBar;

    private void InitializeComponent()
    {
        BackgroundColor = Colors.Black;

        var avatarConverter = (IValueConverter)Application.Current!.Resources["AvatarImageConverter"];

        var rootGrid = new Grid
        {
            RowDefinitions = new RowDefinitionCollection(
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Star),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(new GridLength(50)))
        };

        // Remote / local video surface
        WebRTCView = new WebView
        {
            VerticalOptions = LayoutOptions.FillAndExpand,
            HorizontalOptions = LayoutOptions.FillAndExpand
        };
        Grid.SetRowSpan(WebRTCView, 4);
        rootGrid.Children.Add(WebRTCView);

        var placeholderLayout = new Microsoft.Maui.Controls.Compatibility.RelativeLayout
        {
            VerticalOptions = LayoutOptions.FillAndExpand,
            HorizontalOptions = LayoutOptions.FillAndExpand,
            BackgroundColor = Color.FromArgb("#111214"),
            IsVisible = false
        };
        Grid.SetRowSpan(placeholderLayout, 4);
        rootGrid.Children.Add(placeholderLayout);

        var shadeGrid = new Grid
        {
            InputTransparent = true,
            Background = CreateShadeGradient()
        };
        Grid.SetRowSpan(shadeGrid, 4);
        rootGrid.Children.Add(shadeGrid);

        // Waiting overlay (ringing / calling)
        WaitingOverlay = new Grid
        {
            IsVisible = false,
            ZIndex = 30,
            RowDefinitions = new RowDefinitionCollection(
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Star),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto)),
            Background = CreateShadeGradient()
        };
        Grid.SetRowSpan(WaitingOverlay, 4);

        var statusLabel = new Label
        {
            FontSize = 12,
            TextColor = Color.FromArgb("#7B7D82"),
            FontAttributes = FontAttributes.Bold
        };
        statusLabel.SetBinding(Label.TextProperty, new Binding("StatusBarTextValue"));
        var statusStack = new StackLayout
        {
            Background = Brush.Transparent,
            Padding = new Thickness(0),
            HeightRequest = 20
        };
        statusStack.Children.Add(statusLabel);
        var statusGrid = new Grid { Padding = new Thickness(14, 14, 14, 8) };
        Grid.SetRow(statusGrid, 0);
        statusGrid.Children.Add(statusStack);
        WaitingOverlay.Children.Add(statusGrid);

        WaitingCallStatusLabel = new Label
        {
            Text = "Calling...",
            TextColor = Color.FromArgb("#A0A3AA"),
            HorizontalOptions = LayoutOptions.Center,
            HorizontalTextAlignment = TextAlignment.Center,
            FontSize = 14
        };
        var waitingInfo = new VerticalStackLayout
        {
            Spacing = 10,
            VerticalOptions = LayoutOptions.Center,
            HorizontalOptions = LayoutOptions.Center
        };
        waitingInfo.Children.Add(CreateAvatarBorder(avatarConverter));
        waitingInfo.Children.Add(CreateNameStack());
        waitingInfo.Children.Add(WaitingCallStatusLabel);
        var waitingCard = CreateInfoCard(LayoutOptions.Center);
        waitingCard.Content = waitingInfo;
        var waitingCardGrid = new Grid
        {
            Padding = new Thickness(24),
            VerticalOptions = LayoutOptions.Center,
            HorizontalOptions = LayoutOptions.Center
        };
        Grid.SetRow(waitingCardGrid, 1);
        waitingCardGrid.Children.Add(waitingCard);
        WaitingOverlay.Children.Add(waitingCardGrid);

        var noticeBorder = new Border
        {
            Margin = new Thickness(24, 0, 24, 70),
            Padding = new Thickness(12, 10),
            Stroke = new SolidColorBrush(Color.FromArgb("#2A2D32")),
            StrokeThickness = 1,
            StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(14) },
            HorizontalOptions = LayoutOptions.Center,
            MaximumWidthRequest = 350,
            Background = CreateGradient(new Point(0, 0), new Point(1, 1), ("#101214", 0f), ("#0C0E10", 1f)),
            Content = new Label
            {
                Text = "For the best experience, please stay on this screen during the call. Leaving it may cause the call to end.",
                FontSize = 13,
                TextColor = Color.FromArgb("#7B7D82"),
                HorizontalTextAlignment = TextAlignment.Center,
                LineBreakMode = LineBreakMode.WordWrap
            }
        };
        Grid.SetRow(noticeBorder, 2);
        WaitingOverlay.Children.Add(noticeBorder);

        IncomingActions = new HorizontalStackLayout
        {
            Spacing = 42,
            Margin = new Thickness(0, 16, 0, 36),
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
            IsVisible = false
        };
        Grid.SetRow(IncomingActions, 3);
        IncomingActions.Children.Add(CreateActionCircle(CreateCallButton("callpageiconcancel2.png", 60, RejectIncomingCall)));
        IncomingActions.Children.Add(CreateActionCircle(CreateCallButton("callusertap.png", 56, AcceptIncomingCall)));
        WaitingOverlay.Children.Add(IncomingActions);

        OutgoingActions = new VerticalStackLayout
        {
            Margin = new Thickness(0, 16, 0, 36),
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
            IsVisible = false
        };
        Grid.SetRow(OutgoingActions, 3);
        OutgoingActions.Children.Add(CreateActionCircle(CreateCallButton("callpageiconcancel2.png", 60, CancelOutgoingCall)));
        WaitingOverlay.Children.Add(OutgoingActions);
        rootGrid.Children.Add(WaitingOverlay);

        // Top info card shown during the call
        var topInfoGrid = new Grid
        {
            Padding = new Thickness(24, 48, 24, 0),
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Start,
            ZIndex = 5
        };
        Grid.SetRow(topInfoGrid, 0);
        Grid.SetRowSpan(topInfoGrid, 2);
        UserAvatarImage = CreateAvatarBorder(avatarConverter);
        NameLabel = CreateNameStack();
        CallTimerLabel = new Label
        {
            IsVisible = false,
            FontSize = 14,
            TextColor = Color.FromArgb("#A0A3AA"),
            HorizontalOptions = LayoutOptions.Center,
            HorizontalTextAlignment = TextAlignment.Center,
            Text = "00:00"
        };
        var topInfo = new VerticalStackLayout
        {
            Spacing = 10,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center
        };
        topInfo.Children.Add(UserAvatarImage);
        topInfo.Children.Add(NameLabel);
        topInfo.Children.Add(CallTimerLabel);
        TopInfoCard = CreateInfoCard(LayoutOptions.Start);
        TopInfoCard.Content = topInfo;
        topInfoGrid.Children.Add(TopInfoCard);
        rootGrid.Children.Add(topInfoGrid);

        // Video call controls
        ControlsVideo = CreateControlsGrid(4, isVisible: false);
        CamBtn = CreateCallButton("callcamlite.png", 42, ToggelCameraClick);
        MicBtn = CreateCallButton("callmic.png", 42, ToggleMicClick);
        ControlsVideo.Children.Add(CreateEndCallCell(0, CreateCallButton("callpageiconcancel2.png", 60, EndCallClick)));
        ControlsVideo.Children.Add(CreateControlCell(1, CreateCallButton("gear.png", 42, OpenDeviceSheetClicked)));
        ControlsVideo.Children.Add(CreateControlCell(2, CamBtn));
        ControlsVideo.Children.Add(CreateControlCell(3, MicBtn));
        rootGrid.Children.Add(ControlsVideo);

        // Audio call controls
        ControlsAudio = CreateControlsGrid(3, isVisible: true);
        MicAudioBtn = CreateCallButton("callmic.png", 42, ToggleMicClick);
        ControlsAudio.Children.Add(CreateEndCallCell(0, CreateCallButton("callpageiconcancel2.png", 60, EndCallClick)));
        ControlsAudio.Children.Add(CreateControlCell(1, CreateCallButton("gear.png", 42, OpenDeviceSheetClicked)));
        ControlsAudio.Children.Add(CreateControlCell(2, MicAudioBtn));
        rootGrid.Children.Add(ControlsAudio);

        // Device selection sheet
        DeviceSheetOverlay = new Grid
        {
            IsVisible = false,
            Opacity = 0,
            ZIndex = 20,
            InputTransparent = false
        };
        Grid.SetRowSpan(DeviceSheetOverlay, 4);

        var sheetBackdrop = new BoxView
        {
            BackgroundColor = new Color(0f, 0f, 0.8f, 0f),
            InputTransparent = false
        };
        var closeSheetTap = new TapGestureRecognizer();
        closeSheetTap.SetBinding(TapGestureRecognizer.CommandProperty, new Binding("CloseDeviceSheetCommand"));
        sheetBackdrop.GestureRecognizers.Add(closeSheetTap);
        DeviceSheetOverlay.Children.Add(sheetBackdrop);

        var sheetGrid = new Grid
        {
            Padding = new Thickness(16),
            HorizontalOptions = LayoutOptions.FillAndExpand,
            VerticalOptions = LayoutOptions.FillAndExpand
        };
        DeviceSheetCard = new Border
        {
            Stroke = new SolidColorBrush(Color.FromArgb("#34373C")),
            StrokeThickness = 1,
            StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(20) },
            Padding = new Thickness(22, 20),
            MaximumWidthRequest = 350,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
            Background = CreateCardGradient()
        };

        var sheetContent = new Grid
        {
            RowSpacing = 10,
            RowDefinitions = new RowDefinitionCollection(
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Star),
                new RowDefinition(GridLength.Auto))
        };

        var sheetTitle = new Label
        {
            Text = "Audio / Video Devices",
            FontAttributes = FontAttributes.Bold,
            FontSize = 18,
            TextColor = Color.FromArgb("#F2F2F3"),
            HorizontalOptions = LayoutOptions.Center,
            Margin = new Thickness(0, 0, 0, 8)
        };
        Grid.SetRow(sheetTitle, 0);
        sheetContent.Children.Add(sheetTitle);

        sheetContent.Children.Add(CreateSheetLabel(1, "Microphone", new Thickness(0)));
        MicPickerSheet = CreateSheetPicker("Select microphone");
        sheetContent.Children.Add(CreatePickerBorder(2, MicPickerSheet));

        sheetContent.Children.Add(CreateSheetLabel(3, "Speakers / Output", new Thickness(0, 6, 0, 0)));
        SpeakerPickerSheet = CreateSheetPicker("Select output");
        sheetContent.Children.Add(CreatePickerBorder(4, SpeakerPickerSheet));

        sheetContent.Children.Add(CreateSheetLabel(5, "Camera", new Thickness(0, 6, 0, 0)));
        CameraPickerSheet = CreateSheetPicker("Select camera");
        sheetContent.Children.Add(CreatePickerBorder(6, CameraPickerSheet));

        var sheetButtons = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection(
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star)),
            ColumnSpacing = 12,
            Margin = new Thickness(0, 8, 0, 0)
        };
        Grid.SetRow(sheetButtons, 8);
        var applyButton = CreateSheetButton("Apply", ApplyDevicesClicked);
        Grid.SetColumn(applyButton, 1);
        sheetButtons.Children.Add(CreateSheetButton("Cancel", CancelDeviceSheetClicked));
        sheetButtons.Children.Add(applyButton);
        sheetContent.Children.Add(sheetButtons);

        DeviceBusyOverlay = new Grid
        {
            IsVisible = false,
            BackgroundColor = new Color(0f, 0f, 0.4f, 0f)
        };
        DeviceBusyOverlay.Children.Add(new ActivityIndicator
        {
            IsRunning = true,
            WidthRequest = 26,
            HeightRequest = 26,
            Color = Color.FromArgb("#EDEDED"),
            VerticalOptions = LayoutOptions.Center,
            HorizontalOptions = LayoutOptions.Center
        });
        sheetContent.Children.Add(DeviceBusyOverlay);

        DeviceSheetCard.Content = sheetContent;
        sheetGrid.Children.Add(DeviceSheetCard);
        DeviceSheetOverlay.Children.Add(sheetGrid);
        rootGrid.Children.Add(DeviceSheetOverlay);

        var bottomFade = new Grid
        {
            InputTransparent = true,
            Background = CreateGradient(new Point(0, 0), new Point(0, 1), ("#00000000", 0f), ("#55000000", 1f))
        };
        Grid.SetRow(bottomFade, 3);
        rootGrid.Children.Add(bottomFade);

        CallStatusBar = new Border
        {
            HeightRequest = 10,
            IsVisible = false,
            HorizontalOptions = LayoutOptions.FillAndExpand,
            VerticalOptions = LayoutOptions.Start,
            StrokeThickness = 0,
            ZIndex = 10,
            StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(0, 0, 10, 10) },
            Background = CreateGradient(new Point(0, 0), new Point(1, 0), ("#00FF99", 0f), ("#66FFCC", 1f))
        };
        Grid.SetRow(CallStatusBar, 0);
        rootGrid.Children.Add(CallStatusBar);

        Content = rootGrid;
    }

    private static LinearGradientBrush CreateGradient(Point start, Point end, params (string Hex, float Offset)[] stops)
    {
        var brush = new LinearGradientBrush { StartPoint = start, EndPoint = end };
        foreach (var stop in stops)
        {
            brush.GradientStops.Add(new GradientStop(Color.FromArgb(stop.Hex), stop.Offset));
        }
        return brush;
    }

    private static LinearGradientBrush CreateShadeGradient() =>
        CreateGradient(new Point(0, 0), new Point(0, 1),
            ("#22000000", 0f), ("#08000000", 0.25f), ("#08000000", 0.7f), ("#99000000", 1f));

    private static LinearGradientBrush CreateCardGradient() =>
        CreateGradient(new Point(0, 0), new Point(1, 1),
            ("#141518", 0f), ("#17191C", 0.55f), ("#111214", 1f));

    private static LinearGradientBrush CreateControlGradient() =>
        CreateGradient(new Point(0, 0), new Point(1, 0),
            ("#0B0C0E", 0f), ("#121316", 0.4f), ("#1A1C20", 0.75f), ("#23252A", 1f));

    private static Border CreateInfoCard(LayoutOptions verticalOptions) => new Border
    {
        Stroke = new SolidColorBrush(Color.FromArgb("#3C4046")),
        StrokeThickness = 1,
        StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(24) },
        Padding = new Thickness(20, 22),
        MaximumWidthRequest = 300,
        HorizontalOptions = LayoutOptions.Center,
        VerticalOptions = verticalOptions,
        Background = CreateCardGradient()
    };

    private static Border CreateAvatarBorder(IValueConverter avatarConverter)
    {
        var avatarImage = new Image
        {
            Aspect = Aspect.AspectFill,
            WidthRequest = 120,
            HeightRequest = 120
        };
        avatarImage.SetBinding(Image.SourceProperty, new Binding("UserAvatar", converter: avatarConverter));

        return new Border
        {
            Stroke = new SolidColorBrush(Color.FromArgb("#2C2F35")),
            StrokeThickness = 1,
            StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(60) },
            WidthRequest = 120,
            HeightRequest = 120,
            Padding = new Thickness(0),
            Background = new SolidColorBrush(Color.FromArgb("#16181B")),
            HorizontalOptions = LayoutOptions.Center,
            Content = avatarImage
        };
    }

    private static VerticalStackLayout CreateNameStack()
    {
        var nameStack = new VerticalStackLayout
        {
            WidthRequest = 200,
            MaximumWidthRequest = 200,
            Spacing = 2,
            HorizontalOptions = LayoutOptions.Center,
            Margin = new Thickness(0, 6, 0, 0)
        };
        nameStack.Children.Add(CreateNameLine("FirstNameLine"));
        nameStack.Children.Add(CreateNameLine("SecondNameLine"));
        return nameStack;
    }

    private static Label CreateNameLine(string path)
    {
        var label = new Label
        {
            TextColor = Colors.White,
            FontSize = 24,
            FontAttributes = FontAttributes.Bold,
            HorizontalTextAlignment = TextAlignment.Center,
            LineBreakMode = LineBreakMode.TailTruncation,
            MaxLines = 1
        };
        label.SetBinding(Label.TextProperty, new Binding(path));
        return label;
    }

    private static ImageButton CreateCallButton(string source, double size, EventHandler clicked)
    {
        var button = new ImageButton
        {
            Source = ImageSource.FromFile(source),
            WidthRequest = size,
            HeightRequest = size,
            CornerRadius = 32,
            BackgroundColor = Colors.Transparent,
            Aspect = Aspect.AspectFit,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center
        };
        button.Clicked += clicked;
        return button;
    }

    private static Border CreateActionCircle(ImageButton button) => new Border
    {
        StrokeThickness = 0,
        StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(32) },
        HeightRequest = 58,
        WidthRequest = 58,
        Padding = new Thickness(0),
        HorizontalOptions = LayoutOptions.Center,
        Content = new Grid { Children = { button } }
    };

    private static Grid CreateControlsGrid(int columns, bool isVisible)
    {
        var grid = new Grid
        {
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
            Padding = new Thickness(0, 8, 0, 16),
            ColumnSpacing = 16,
            ZIndex = 5,
            IsVisible = isVisible
        };
        for (var column = 0; column < columns; column++)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        }
        Grid.SetRow(grid, 2);
        return grid;
    }

    private static Border CreateCellBorder(int column)
    {
        var cell = new Border
        {
            StrokeThickness = 0,
            StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(32) },
            HeightRequest = 58,
            WidthRequest = 58,
            Background = new SolidColorBrush(Colors.Black)
        };
        Grid.SetColumn(cell, column);
        return cell;
    }

    private static Border CreateEndCallCell(int column, ImageButton button)
    {
        var cell = CreateCellBorder(column);
        cell.Content = CreateActionCircle(button);
        return cell;
    }

    private static Border CreateControlCell(int column, ImageButton button)
    {
        var cell = CreateCellBorder(column);
        cell.Content = new Border
        {
            StrokeThickness = 0,
            StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(32) },
            HeightRequest = 58,
            WidthRequest = 58,
            Background = CreateControlGradient(),
            Content = new Grid { Children = { button } }
        };
        return cell;
    }

    private static Label CreateSheetLabel(int row, string text, Thickness margin)
    {
        var label = new Label
        {
            Text = text,
            FontSize = 14,
            TextColor = Color.FromArgb("#F2F2F3"),
            FontAttributes = FontAttributes.Bold,
            Margin = margin
        };
        Grid.SetRow(label, row);
        return label;
    }

    private static Picker CreateSheetPicker(string title) => new Picker
    {
        Title = title,
        TextColor = Colors.White,
        BackgroundColor = Colors.Transparent,
        ItemDisplayBinding = new Binding("Name")
    };

    private static Border CreatePickerBorder(int row, Picker picker)
    {
        var border = new Border
        {
            Stroke = new SolidColorBrush(Color.FromArgb("#34373C")),
            StrokeThickness = 1,
            StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(10) },
            Padding = new Thickness(10, 5),
            Background = CreateGradient(new Point(0, 0), new Point(0, 1), ("#1C1D20", 0f), ("#18191C", 1f)),
            Content = picker
        };
        Grid.SetRow(border, row);
        return border;
    }

    private static Button CreateSheetButton(string text, EventHandler clicked)
    {
        var button = new Button
        {
            Text = text,
            BackgroundColor = Color.FromArgb("#1C1D20"),
            TextColor = Color.FromArgb("#F2F2F3"),
            FontAttributes = FontAttributes.Bold,
            CornerRadius = 12,
            BorderColor = Color.FromArgb("#34373C"),
            BorderWidth = 1,
            WidthRequest = 140,
            HeightRequest = 44,
            HorizontalOptions = LayoutOptions.Center
        };
        button.Clicked += clicked;
        return button;
    }
    
}
