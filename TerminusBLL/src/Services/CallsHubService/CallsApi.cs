/*
 * Coordinates private video calls. Hub listeners react to server events such as a friend
 * accepting, rejecting, canceling or ending a call, or another of the user's devices taking the
 * call, and invocation methods send call requests to the /PrivateCalls endpoints through
 * IMultiServiceSend. The state of the current call lives in the shared CallSettings.Instance
 * singleton rather than in this class: listeners and invocations read and clear the same call id,
 * partner username and unique ids there. UI reactions go either through Shell navigation on the
 * main thread or through a string-keyed callback table that pages register with. SetMultiDevice
 * has to be called before accepting, rejecting or canceling, and CURRENT_CALL_ID has to be set
 * before any status change is sent.
 */
using System.Diagnostics;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;
using Terminus.BLL.Interfaces;
using Terminus.BLL.Services.ConnectionServices.API;
using Terminus.DAL.Models.App.Calls;
using Terminus.DAL.Models.DataBaseModels;
using Terminus.DAL.Models.DataBaseModels.Enums;
using Terminus.DAL.Models.LocalModels.Authentication;
using Terminus.DAL.Models.LocalModels.Calls;
using Terminus.DAL.Models.LocalModels.Encryption;
using Terminus.Settings.Settings;
using Teldevik.Infrastructure;

namespace Terminus.BLL.Services.CallsHubService
{
    /// <summary>
    /// Besides its dependencies, the class holds only the hub connection, the callback table and
    /// two re-entrancy flags; everything about the call itself is read from and written to
    /// CallSettings.Instance.
    /// </summary>
    public class CallsApi
    {
        #region Fields
        /// <summary>
        /// Only polled for its state in EnsureConnected and disposed in DisposeAsync; the class
        /// never starts or stops the connection itself.
        /// </summary>
        private HubConnection? _hubConnection;
        private readonly ISlackLogger _slackLogger;
        private readonly IMultiServiceSend _multiService;
        private readonly ITeldevikValidationService _validationService;
        private readonly INotificationEventService _notificationEventService;
        private readonly ISessionManager _sessionManager;
        /// <summary>
        /// Creates a fresh end-to-end session key for each outgoing call in CallFriendAsync;
        /// incoming calls instead rebuild the key from the strings passed to AcceptVideoCall.
        /// </summary>
        private readonly IE2eeSessionKeyFactory _iE2EeSessionKey;
        private WebView? _webView;
        /// <summary>
        /// While true, a second AcceptVideoCall returns at once without doing anything; the finally
        /// block resets it even when the attempt fails.
        /// </summary>
        private bool _isAcceptingCall = false;
        /// <summary>
        /// Same guard as _isAcceptingCall, but for RejectVideoCall, so repeated taps send a single
        /// rejection.
        /// </summary>
        private bool _isRejectingCall = false;
        /// <summary>
        /// One callback per key; the keys used here are "calls" and "outgoingCall". A later
        /// Subscribe with the same key replaces the earlier callback instead of adding a second
        /// one.
        /// </summary>
        private readonly Dictionary<string, Action<object>> _callbacks = new();
        /// <summary>
        /// Set through SetMultiDevice, not the constructor; its UniqueId is sent as the device id
        /// by AcceptVideoCall, RejectVideoCall and CancelCallAsync, so it must be assigned before
        /// any of them runs.
        /// </summary>
        private MultiDeviceApi _multiDevice;
        #endregion

        #region Constructor
        /// <summary>
        /// Only stores the injected services; the multi-device API and the web view are supplied
        /// later through their setters.
        /// </summary>
        public CallsApi(HubConnection hubConnection,
                        ISlackLogger slackLogger,
                        ITeldevikValidationService validationService,
                        ISessionManager sessionManager,
                        IMultiServiceSend multiService,
                        INotificationEventService notificationEventService,
                        IE2eeSessionKeyFactory iE2EeSessionKey)
        {
            _slackLogger = slackLogger;
            _notificationEventService = notificationEventService;
            this._hubConnection = hubConnection;
            _sessionManager = sessionManager;
            _multiService = multiService;
            _validationService = validationService;
            _iE2EeSessionKey = iE2EeSessionKey;
        }

        /// <summary>
        /// Must be called before accept, reject or cancel, otherwise reading _multiDevice.UniqueId
        /// fails inside their try blocks and the action is only logged.
        /// </summary>
        public void SetMultiDevice(MultiDeviceApi multiDevice)
        {
            _multiDevice = multiDevice;
        }

        public void SetWebView(WebView webView)
        {
            _webView = webView;
        }
        #endregion

        #region Subscription
        /// <summary>
        /// Registers or overwrites the callback for a key; any failure is logged rather than
        /// thrown, and because the method is async void the caller cannot await it.
        /// </summary>
        public async void Subscribe(string key, Action<object> callback)
        {
            try
            {
                _callbacks[key] = callback;
            }
            catch (Exception ex)
            {
                await _slackLogger.LogAsync($"Error on subscribe async: {ex.Message}");
            }
        }

        /// <summary>
        /// Raises the "End call on error" event and hands "EndCallOnError" to whatever is
        /// subscribed under "calls"; if nothing is subscribed, NotifySubscribers only logs.
        /// </summary>
        public async void InvokeCallEnd()
        {
            _notificationEventService.Notify("events", "End call on error");
            NotifySubscribers("calls", "EndCallOnError");
        }

        /// <summary>
        /// Removing a key that was never subscribed is a no-op; errors are logged, not thrown.
        /// </summary>
        public async void Unsubscribe(string key)
        {
            try
            {
                if (_callbacks.ContainsKey(key))
                {
                    _callbacks.Remove(key);
                }
            }
            catch (Exception ex)
            {
                await _slackLogger.LogAsync($"Error on unsubscribe async: {ex.Message}");
            }
        }

        /// <summary>
        /// Invokes the single callback for the key synchronously, before any await, so by the time
        /// this returns the handler has already run. A missing key is logged, and an exception
        /// thrown by the callback is caught and logged, so callers never see it.
        /// </summary>
        public async void NotifySubscribers(string key, object data)
        {
            try
            {
                if (_callbacks.ContainsKey(key))
                {
                    _callbacks[key].Invoke(data);
                }
                else
                {
                    await _slackLogger.LogAsync($"No subscribers found for key: {key}");
                }
            }
            catch (Exception ex)
            {
                await _slackLogger.LogAsync($"Error on notify subscribers async: {ex.Message}");
            }
        }
        #endregion

        /// <summary>
        /// Waits for an already running connection rather than starting one: it polls the state
        /// every checkIntervalMs until Connected or until the timeout. For example, with 7000 ms
        /// and 200 ms it checks about 35 times before giving up.
        /// </summary>
        private async Task<bool> EnsureConnected(int timeoutMs = 5000, int checkIntervalMs = 200)
        {
            var sw = Stopwatch.StartNew();
            while (_hubConnection.State != HubConnectionState.Connected && sw.ElapsedMilliseconds < timeoutMs)
            {
                await Task.Delay(checkIntervalMs);
            }
            // Re-reads the state because the loop may also have ended on timeout; callers only log
            // a false result and carry on.
            return _hubConnection.State == HubConnectionState.Connected;
        }

        #region LISTENERS
        /// <summary>
        /// Caller-side listener for the callee accepting. A failed result goes to the validation
        /// service and returns an error result instead of throwing. On success it records the
        /// partner and their unique call id, and, if the caller is on CallPage, sends that page the
        /// event, unique id, session key and nonce it needs to start the active call.
        /// </summary>
        public async Task<TeldevikResult> AcceptVideoCallByFriend(TeldevikResult<ExtendedCallResponse> parameters)
        {
            try
            {
                if (!parameters.Success)
                {
                    await _validationService.ProcessResult(parameters);
                    return new TeldevikResult($"{nameof(AcceptVideoCallByFriend)}. Error creating message on listener");
                }

                var username = parameters.Data.User.UserName;
                var name = parameters.Data.User.FullName;
                var uniqueCallId = parameters.Data.ExtraParameter;
                var SessionKey = parameters.Data.SessionKey;

                // Runs on the main thread because it reads Shell navigation state and calls page
                // subscribers that may touch the UI.
                await MainThread.InvokeOnMainThreadAsync(async () =>
                {
                    _notificationEventService.Notify("events", "Call accepted by friend");
                    // Sent before the location check, so the outgoing-call timer is cancelled even
                    // when the user is not on CallPage.
                    NotifySubscribers("outgoingCall", "CancelTimerOutgoing");

                    CallSettings.Instance.CURRENT_CALL_USER_USERNAME = username;
                    CallSettings.Instance.CURRENT_CALL_PARTICIPANT_UNIQUE_ID = uniqueCallId;

                    // A substring test on the route, so any location containing "/CallPage"
                    // counts; on other pages only the timer cancel and the settings update happen.
                    if (Shell.Current.CurrentState.Location.OriginalString.Contains("/CallPage"))
                    {
                        NotifySubscribers("outgoingCall", new Dictionary<string, string>
                        {
                            ["event"] = "StartActiveOutgoing",
                            ["uniqueCallId"] = uniqueCallId.ToString(),
                            ["sessionKey"] = SessionKey.KeyB64,
                            ["sessionNonce"] = SessionKey.BaseNonceB64
                        });
                    }
                });
            }
            catch (Exception ex)
            {
                _notificationEventService.Notify("events", "Error accepting video call by friend");
                await _slackLogger.LogAsync($"{nameof(AcceptVideoCallByFriend)}: {ex.Message}");
                // The hub caller receives a new generic exception; the original message survives
                // only in the log.
                throw new Exception($"{nameof(AcceptVideoCallByFriend)}. Error processing the message.");
            }
            return new TeldevikResult();
        }

        /// <summary>
        /// Caller-side listener for the callee rejecting. It acts only when the rejecting user is
        /// the current call partner and the app is showing the outgoing or call page; otherwise it
        /// returns success and changes nothing.
        /// </summary>
        public async Task<TeldevikResult> RejectVideoCallByFriend(TeldevikResult<UserModel> parameters)
        {
            try
            {
                if (!parameters.Success)
                {
                    await _validationService.ProcessResult(parameters);
                    return new TeldevikResult($"{nameof(RejectVideoCallByFriend)}. Error creating message on listener");
                }

                var target = parameters.Data.UserName;

                // The empty check means that with no call in progress every rejection is ignored,
                // even one whose username would otherwise match.
                if (!string.IsNullOrEmpty(CallSettings.Instance.CURRENT_CALL_USER_USERNAME) && (CallSettings.Instance.CURRENT_CALL_USER_USERNAME == target))
                {
                    if (Shell.Current.CurrentState.Location.OriginalString.Contains("/OutgoingCallPage") || Shell.Current.CurrentState.Location.OriginalString.Contains("/CallPage"))
                    {
                        _notificationEventService.Notify("events", "Call rejected by friend");

                        await MainThread.InvokeOnMainThreadAsync(async () =>
                        {
                            // Copies the call id to PREVIOUS_CALL_ID before clearing, so the call
                            // just closed can still be identified; the same five-step reset
                            // appears in every path that ends a call.
                            CallSettings.Instance.PREVIOUS_CALL_ID = CallSettings.Instance.CURRENT_CALL_ID;
                            CallSettings.Instance.CURRENT_CALL_ID = null;
                            CallSettings.Instance.CURRENT_CALL_USER_USERNAME = null;
                            CallSettings.Instance.CURRENT_CALL_UNIQUE_ID = null;
                            CallSettings.Instance.CURRENT_CALL_PARTICIPANT_UNIQUE_ID = null;

                            // Sent after the reset, so a handler that reads CallSettings already
                            // sees no current call.
                            NotifySubscribers("outgoingCall", "RejectCall");
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                _notificationEventService.Notify("events", "Error rejecting video call by friend");
                await _slackLogger.LogAsync($"{nameof(RejectVideoCallByFriend)}: {ex.Message}");
                throw new Exception($"{nameof(RejectVideoCallByFriend)}. Error processing the message.");
            }
            return new TeldevikResult();
        }

        /// <summary>
        /// Callee-side listener for a new incoming call, also reused by FindActiveCalls. It stores
        /// the server call id, partner username and the partner's unique id, and clears this side's
        /// own unique id, which AcceptVideoCall generates later. It then opens CallPage in incoming
        /// mode with everything the page needs in the query string.
        /// </summary>
        public async Task<TeldevikResult> RecievePrivateVideoCall(TeldevikResult<ExtendedCallResponse> parameters)
        {
            try
            {
                if (!parameters.Success)
                {
                    await _validationService.ProcessResult(parameters);
                    return new TeldevikResult($"{nameof(RecievePrivateVideoCall)}. Error creating message on listener");
                }

                var username = parameters.Data.User.UserName;
                var name = parameters.Data.User.FullName;
                var uniqueCallId = parameters.Data.ExtraParameter;
                var callId = parameters.Data.CallId;
                var SessionKey = parameters.Data.SessionKey;

                _notificationEventService.Notify("events", "Received private video call by friend");


                await MainThread.InvokeOnMainThreadAsync(async () =>
                {
                    CallSettings.Instance.CURRENT_CALL_ID = callId;
                    CallSettings.Instance.CURRENT_CALL_USER_USERNAME = username;
                    // Cleared here because this side has not joined yet; AcceptVideoCall assigns a
                    // new value when the user answers.
                    CallSettings.Instance.CURRENT_CALL_UNIQUE_ID = null;
                    CallSettings.Instance.CURRENT_CALL_PARTICIPANT_UNIQUE_ID = uniqueCallId;

                    // The name, key and nonce are escaped because Base64 can contain '+', '/' and
                    // '='. For example, "ab+c/=" becomes "ab%2Bc%2F%3D", which keeps the query
                    // string intact. Username and unique id are inserted as they are.
                    await Shell.Current.GoToAsync($"/CallPage?type=incoming&username={username}&name={Uri.EscapeDataString(name)}&uniqueCallId={uniqueCallId.ToString()}&sessionKey={Uri.EscapeDataString(SessionKey.KeyB64)}&sessionNonce={Uri.EscapeDataString(SessionKey.BaseNonceB64)}", true);
                });
            }
            catch (Exception ex)
            {
                _notificationEventService.Notify("events", "Error receiving video call from friend");
                await _slackLogger.LogAsync($"PrivateMessageReceived: {ex.Message}");
                // Logged and rethrown under the label PrivateMessageReceived, not the method name.
                throw new Exception($"PrivateMessageReceived. Error processing the message.");
            }
            return new TeldevikResult();
        }

        /// <summary>
        /// Listener for the partner hanging up an active call. It acts only when the partner
        /// matches and the app is on CallPage. Error results and logs carry the
        /// CanceledPrivateVideoCall label.
        /// </summary>
        public async Task<TeldevikResult> CallEndedAsync(TeldevikResult<UserModel> parameters)
        {
            try
            {
                if (!parameters.Success)
                {
                    await _validationService.ProcessResult(parameters);
                    return new TeldevikResult($"{nameof(CanceledPrivateVideoCall)}. Error creating message on listener");
                }

                var target = parameters.Data.UserName;

                if (!string.IsNullOrEmpty(CallSettings.Instance.CURRENT_CALL_USER_USERNAME) && (CallSettings.Instance.CURRENT_CALL_USER_USERNAME == target)
                    && (Shell.Current.CurrentState.Location.OriginalString.Contains("/CallPage")))
                {
                    _notificationEventService.Notify("events", "Call ended");
                    await MainThread.InvokeOnMainThreadAsync(async () =>
                    {
                        // Runs before the reset because NotifySubscribers calls the handler
                        // synchronously, so the "calls" subscriber can still read the current call
                        // id and partner while tearing down.
                        NotifySubscribers("calls", "EndCall"); //make sure call ended gets executed on the main thread

                        CallSettings.Instance.PREVIOUS_CALL_ID = CallSettings.Instance.CURRENT_CALL_ID;
                        CallSettings.Instance.CURRENT_CALL_ID = null;
                        CallSettings.Instance.CURRENT_CALL_USER_USERNAME = null;
                        CallSettings.Instance.CURRENT_CALL_UNIQUE_ID = null;
                        CallSettings.Instance.CURRENT_CALL_PARTICIPANT_UNIQUE_ID = null;
                    });
                }
            }
            catch (Exception ex)
            {
                _notificationEventService.Notify("events", "Error on call ended");
                await _slackLogger.LogAsync($"CanceledPrivateVideoCall: {ex.Message}");
                throw new Exception($"CanceledPrivateVideoCall. Error processing the message.");
            }
            return new TeldevikResult();
        }

        /// <summary>
        /// Callee-side listener for the caller withdrawing before the call is answered. It acts
        /// when the partner matches and the app is on an incoming-call or call page, then clears
        /// the call state and returns to the calls list.
        /// </summary>
        public async Task<TeldevikResult> CanceledPrivateVideoCall(TeldevikResult<UserModel> parameters)
        {
            try
            {
                if (!parameters.Success)
                {
                    await _validationService.ProcessResult(parameters);
                    return new TeldevikResult($"{nameof(CanceledPrivateVideoCall)}. Error creating message on listener");
                }

                var target = parameters.Data.UserName;

                if (!string.IsNullOrEmpty(CallSettings.Instance.CURRENT_CALL_USER_USERNAME) && (CallSettings.Instance.CURRENT_CALL_USER_USERNAME == target))
                {
                    if ((Shell.Current.CurrentState.Location.OriginalString.Contains("/IncomingCall")) || Shell.Current.CurrentState.Location.OriginalString.Contains("/CallPage"))
                    {
                        _notificationEventService.Notify("events", "Call canceled");
                        await MainThread.InvokeOnMainThreadAsync(async () =>
                        {
                            CallSettings.Instance.PREVIOUS_CALL_ID = CallSettings.Instance.CURRENT_CALL_ID;
                            CallSettings.Instance.CURRENT_CALL_ID = null;
                            CallSettings.Instance.CURRENT_CALL_USER_USERNAME = null;
                            CallSettings.Instance.CURRENT_CALL_UNIQUE_ID = null;
                            CallSettings.Instance.CURRENT_CALL_PARTICIPANT_UNIQUE_ID = null;

                            // The "//" prefix makes this an absolute Shell route, so the call
                            // pages are replaced rather than left on the navigation stack.
                            await Shell.Current.GoToAsync("//CallsPage", true);
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                _notificationEventService.Notify("events", "Error on call cancel");
                await _slackLogger.LogAsync($"CanceledPrivateVideoCall: {ex.Message}");
                throw new Exception($"CanceledPrivateVideoCall. Error processing the message.");
            }
            return new TeldevikResult();
        }
#endregion

        #region DisposeAsync

        /// <summary>
        /// Disposes the hub connection if one was supplied; the log call is started but not
        /// awaited, so disposal does not wait for it.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            if (_hubConnection is not null)
            {
                _slackLogger.LogAsync("closed page");
                await _hubConnection.DisposeAsync();
            }
        }
        #endregion

        #region INVOCATIONS
        /// <summary>
        /// Starts an outgoing call. It builds this side's unique id as a new GUID plus "_" plus
        /// type (type "x" gives "&lt;guid&gt;_x"), creates a session key, and stores the id, key
        /// and nonce in CallSettings. It then sends CreateCall to /PrivateCalls/Create. The Guid
        /// the server returns becomes CURRENT_CALL_ID.
        /// </summary>
        public async Task CallFriendAsync(string username, string type)
        {
            try
            {
                var session = await SecureStorage.GetAsync("auth");
                var callId = $"{Guid.NewGuid()}_{type}";
                var sessionKey = _iE2EeSessionKey.Create();

                // Set before the request, so on a failed request the unique id and session key
                // stay in CallSettings while CURRENT_CALL_ID is not updated.
                CallSettings.Instance.CURRENT_CALL_UNIQUE_ID = callId;

                CallSettings.Instance.SESSION_NONCE = sessionKey.BaseNonceB64;
                CallSettings.Instance.SESSION_KEY = sessionKey.KeyB64;

                var createCall = new CreateCall
                {
                    CallerCallId = callId,
                    TargetUsername = username,
                    SessionKey = sessionKey
                };

                // Passes the target, unique id and session key along with the payload, so the
                // multi-device sender receives what it needs to address the call besides the
                // request body.
                TeldevikResult<Guid> response = await _multiService.SendRequestMulty<CreateCall, Guid>(createCall, username, callId, sessionKey, nameof(CallFriendAsync), "/PrivateCalls/Create");

                if (!response.Success)
                {
                    await _validationService.ProcessResult(response);
                    // Returns without the "Call friend" event; exceptions are logged and
                    // swallowed, so callers cannot tell success from failure.
                    return;
                }

                CallSettings.Instance.CURRENT_CALL_ID = response.Data;

                _notificationEventService.Notify("events", "Call friend");

            }
            catch (Exception ex)
            {
                _notificationEventService.Notify("events", "Error on call friend");
                await _slackLogger.LogAsync("Error on SendMessageAsync: " + username + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Answers the incoming call held in CurrentSettings: it waits up to 7 seconds for the hub,
        /// but carries on even if it is still down and only logs. It then makes sure CallPage is
        /// open in active mode and sends AcceptCall with a new unique id for this side.
        /// </summary>
        public async Task AcceptVideoCall(string username, string name, string SessionKey, string SessionNonce, string type)
        {
            if (_isAcceptingCall) return;
            _isAcceptingCall = true;
            try
            {
                var ok = await EnsureConnected(7000);
                if (!ok)
                {
                    await _slackLogger.LogAsync($"{nameof(AcceptVideoCall)}: Hub is not connected after timeout.");
                }

                // Skipped when CallPage is already showing, which is the case when
                // RecievePrivateVideoCall opened it in incoming mode.
                await MainThread.InvokeOnMainThreadAsync(async () =>
                {
                    if (!Shell.Current.CurrentState.Location.OriginalString.Contains("/CallPage"))
                    {
                        await Shell.Current.GoToAsync($"/CallPage?type=active&username={username}&name={Uri.EscapeDataString(name)}&sessionKey={Uri.EscapeDataString(SessionKey)}&sessionNonce={Uri.EscapeDataString(SessionNonce)}&incoming=true", true);
                    }
                });

                var session = await SecureStorage.GetAsync("auth");
                // Same "<guid>_type" scheme as CallFriendAsync; this becomes the id the caller
                // stores as its participant unique id.
                var callId = $"{Guid.NewGuid()}_{type}";
                CallSettings.Instance.CURRENT_CALL_UNIQUE_ID = callId;
                var deviceId = _multiDevice.UniqueId;
                // Rebuilds the session key from the Base64 key and nonce that the incoming page
                // received, instead of creating a new one.
                var sessionKey = new E2eeSessionKey(SessionKey, SessionNonce);

                AcceptCall acceptCall = new AcceptCall()
                {                    
                    TargetUsername = username,
                    TargetCallId = callId,
                    CallId = CallSettings.Instance.CURRENT_CALL_ID.Value,
                };

                TeldevikResult<Guid> response = await _multiService.SendRequestMulty<AcceptCall, Guid>(acceptCall, username, callId, CallSettings.Instance.CURRENT_CALL_ID.Value, sessionKey, deviceId, nameof(AcceptVideoCall), "/PrivateCalls/AcceptCall");

                if (!response.Success)
                {
                    await _validationService.ProcessResult(response);
                }

                // Raised whether or not the server reported success, since a failed response only
                // goes to the validation service.
                _notificationEventService.Notify("events", "Accept call");

            }
            catch (Exception ex)
            {
                _notificationEventService.Notify("events", "Error on call accept");
                await _slackLogger.LogAsync("Error on AcceptVideoCall: " + username);
                await _slackLogger.LogAsync("Error on AcceptVideoCall: " + ex.Message);
            }
            finally
            {
                _isAcceptingCall = false;
            }
        }

        /// <summary>
        /// Declines an incoming call: it leaves for the calls list first without animation, then
        /// sends status Rejected with IsVisited true. The local call state is cleared whether or
        /// not the server accepted the update.
        /// </summary>
        public async Task RejectVideoCall(string username)
        {
            if (_isRejectingCall) return;
            _isRejectingCall = true;

            try
            {
                // A hub that is still not connected after 7 seconds is only logged; the rejection
                // is still sent through the multi-device service.
                if (!await EnsureConnected(7000))
                {
                    await _slackLogger.LogAsync($"AcceptVideoCall: Hub is not connected after timeout.");
                }

                // Navigation happens before the request, so the UI leaves the call even if the
                // status update fails.
                await MainThread.InvokeOnMainThreadAsync(async () =>
                {
                    await Shell.Current.GoToAsync("//CallsPage", false);
                });

                var session = await SecureStorage.GetAsync("auth");
                var deviceId = _multiDevice.UniqueId;

                ChangeCallStatus changeCallStatus = new ChangeCallStatus()
                {
                    CallId = CallSettings.Instance.CURRENT_CALL_ID.Value,
                    IsVisited = true,
                    Status = InviteStatus.Rejected,
                };

                TeldevikResult<PrivateCall> response = await _multiService.SendRequestMulty<ChangeCallStatus, PrivateCall>(changeCallStatus, username,
                        CallSettings.Instance.CURRENT_CALL_ID.Value, deviceId, nameof(RejectVideoCall), "/PrivateCalls/UpdateStatus");

                if (!response.Success)
                {
                    await _validationService.ProcessResult(response);
                }

                // Runs after a failed response too, since ProcessResult does not stop execution
                // here.
                CallSettings.Instance.PREVIOUS_CALL_ID = CallSettings.Instance.CURRENT_CALL_ID;
                CallSettings.Instance.CURRENT_CALL_ID = null;
                CallSettings.Instance.CURRENT_CALL_USER_USERNAME = null;
                CallSettings.Instance.CURRENT_CALL_UNIQUE_ID = null;
                CallSettings.Instance.CURRENT_CALL_PARTICIPANT_UNIQUE_ID = null;
                _notificationEventService.Notify("events", "Reject call");

            }
            catch
            {
                _notificationEventService.Notify("events", "Error on call reject");
                await _slackLogger.LogAsync("Error on RejectVideoCall: " + username);
            }
            finally
            {
                _isRejectingCall = false;
            }
        }

        /// <summary>
        /// Withdraws an outgoing call that has not been answered: status Canceled with IsVisited
        /// false. There is no hub wait, re-entrancy guard or navigation here, so the caller is
        /// responsible for leaving the page.
        /// </summary>
        public async Task CancelCallAsync(string username)
        {
            try
            {
                var session = await SecureStorage.GetAsync("auth");
                var deviceId = _multiDevice.UniqueId;

                // IsVisited false is what sets this update apart from EndCallAsync, which sends
                // the same Canceled status with IsVisited true.
                ChangeCallStatus changeCallStatus = new ChangeCallStatus()
                {
                    CallId = CallSettings.Instance.CURRENT_CALL_ID.Value,
                    IsVisited = false,
                    Status = InviteStatus.Canceled,
                };

                TeldevikResult<PrivateCall> response = await _multiService.SendRequestMulty<ChangeCallStatus, PrivateCall>(changeCallStatus, username,
                        CallSettings.Instance.CURRENT_CALL_ID.Value, deviceId, nameof(CancelCallAsync), "/PrivateCalls/UpdateStatus");

                if (!response.Success)
                {
                    await _validationService.ProcessResult(response);
                }

                // As in the other invocations, the reset follows both successful and failed
                // responses.
                CallSettings.Instance.PREVIOUS_CALL_ID = CallSettings.Instance.CURRENT_CALL_ID;
                CallSettings.Instance.CURRENT_CALL_ID = null;
                CallSettings.Instance.CURRENT_CALL_USER_USERNAME = null;
                CallSettings.Instance.CURRENT_CALL_UNIQUE_ID = null;
                CallSettings.Instance.CURRENT_CALL_PARTICIPANT_UNIQUE_ID = null;
                _notificationEventService.Notify("events", "Cancel call");

            }
            catch
            {
                _notificationEventService.Notify("events", "Error on call cancel");
                await _slackLogger.LogAsync("Error on SendMessageAsync: " + username);
            }
        }

        /// <summary>
        /// Hangs up an active call: status Canceled with IsVisited true. It uses the sender
        /// overload that takes no device id, and the reading of _multiDevice is the only step it
        /// skips compared with CancelCallAsync.
        /// </summary>
        public async Task EndCallAsync(string username)
        {
            try
            {
                var session = await SecureStorage.GetAsync("auth");

                ChangeCallStatus changeCallStatus = new ChangeCallStatus()
                {
                    CallId = CallSettings.Instance.CURRENT_CALL_ID.Value,
                    IsVisited = true,
                    Status = InviteStatus.Canceled,
                };


                // CURRENT_CALL_ID.Value is read twice; if there is no current call, the first read
                // throws, the bare catch logs the username, and nothing is sent.
                TeldevikResult<PrivateCall> response = await _multiService.SendRequestMulty<ChangeCallStatus, PrivateCall>(changeCallStatus, username,
                       CallSettings.Instance.CURRENT_CALL_ID.Value, nameof(EndCallAsync), "/PrivateCalls/UpdateStatus");

                if (!response.Success)
                {
                    await _validationService.ProcessResult(response);
                }

                CallSettings.Instance.PREVIOUS_CALL_ID = CallSettings.Instance.CURRENT_CALL_ID;
                CallSettings.Instance.CURRENT_CALL_ID = null;
                CallSettings.Instance.CURRENT_CALL_USER_USERNAME = null;
                CallSettings.Instance.CURRENT_CALL_UNIQUE_ID = null;
                CallSettings.Instance.CURRENT_CALL_PARTICIPANT_UNIQUE_ID = null;
                _notificationEventService.Notify("events", "End call");

            }
            catch
            {
                _notificationEventService.Notify("events", "Error on call end");
                await _slackLogger.LogAsync("Error on SendMessageAsync: " + username);
            }
        }

        /// <summary>
        /// Listener on a user's other devices when one of them rejects the incoming call. A device
        /// that is still on the incoming or call page for that partner clears the call state and
        /// returns to the calls list.
        /// </summary>
        public async Task<TeldevikResult> PrivateCallRejectedOnOtherDevice(TeldevikResult<UserModel> parameters)
        {
            try
            {
                if (!parameters.Success)
                {
                    await _validationService.ProcessResult(parameters);
                    return new TeldevikResult($"{nameof(PrivateCallRejectedOnOtherDevice)}. Error creating message on listener");
                }

                var target = parameters.Data.UserName;

                if (!string.IsNullOrEmpty(CallSettings.Instance.CURRENT_CALL_USER_USERNAME) && (CallSettings.Instance.CURRENT_CALL_USER_USERNAME == target))
                {
                    if ((Shell.Current.CurrentState.Location.OriginalString.Contains("/IncomingCall")) || Shell.Current.CurrentState.Location.OriginalString.Contains("/CallPage"))
                    {
                        _notificationEventService.Notify("events", "Call rejected on other device");
                        await MainThread.InvokeOnMainThreadAsync(async () =>
                        {
                            CallSettings.Instance.PREVIOUS_CALL_ID = CallSettings.Instance.CURRENT_CALL_ID;
                            CallSettings.Instance.CURRENT_CALL_ID = null;
                            CallSettings.Instance.CURRENT_CALL_USER_USERNAME = null;
                            CallSettings.Instance.CURRENT_CALL_UNIQUE_ID = null;
                            CallSettings.Instance.CURRENT_CALL_PARTICIPANT_UNIQUE_ID = null;

                            await Shell.Current.GoToAsync("//CallsPage", true);
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                // Reuses the "Error on call cancel" event text; the log and exception use the
                // OnOtherDevice label.
                _notificationEventService.Notify("events", "Error on call cancel");
                await _slackLogger.LogAsync($"CanceledPrivateVideoCallOnOtherDevice: {ex.Message}");
                throw new Exception($"CanceledPrivateVideoCallOnOtherDevice. Error processing the message.");
            }
            return new TeldevikResult();
        }

        /// <summary>
        /// Listener for another of the user's devices answering the call. This device drops its
        /// copy of the incoming call and returns to the calls list, matching the partner via
        /// Data.User rather than Data.
        /// </summary>
        public async Task<TeldevikResult> PrivateCallAcceptedOnOtherDevice(TeldevikResult<ExtendedCallResponse> parameters)
        {
            try
            {
                if (!parameters.Success)
                {
                    await _validationService.ProcessResult(parameters);
                    return new TeldevikResult($"{nameof(PrivateCallAcceptedOnOtherDevice)}. Error creating message on listener");
                }

                var target = parameters.Data.User.UserName;

                // Only applies when this device is still tracking the same partner, so a device
                // that already left the call ignores the event.
                if (!string.IsNullOrEmpty(CallSettings.Instance.CURRENT_CALL_USER_USERNAME) && (CallSettings.Instance.CURRENT_CALL_USER_USERNAME == target))
                {
                    if ((Shell.Current.CurrentState.Location.OriginalString.Contains("/IncomingCall")) || Shell.Current.CurrentState.Location.OriginalString.Contains("/CallPage"))
                    {
                        _notificationEventService.Notify("events", "Call accepted on other device");
                        await MainThread.InvokeOnMainThreadAsync(async () =>
                        {
                            CallSettings.Instance.PREVIOUS_CALL_ID = CallSettings.Instance.CURRENT_CALL_ID;
                            CallSettings.Instance.CURRENT_CALL_ID = null;
                            CallSettings.Instance.CURRENT_CALL_USER_USERNAME = null;
                            CallSettings.Instance.CURRENT_CALL_UNIQUE_ID = null;
                            CallSettings.Instance.CURRENT_CALL_PARTICIPANT_UNIQUE_ID = null;

                            await Shell.Current.GoToAsync("//CallsPage", true);
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                _notificationEventService.Notify("events", "Error on call accept on other device");
                await _slackLogger.LogAsync($"PrivateCallAcceptedOnOtherDevice: {ex.Message}");
                throw new Exception($"PrivateCallAcceptedOnOtherDevice. Error processing the message.");
            }
            return new TeldevikResult();
        }

        /// <summary>
        /// Asks the server for a call by id, sent as a string. It has three outcomes: an error
        /// result after validation when the request fails, a result carrying the call when one is
        /// found, and an empty success result when the server succeeded but returned no call.
        /// </summary>
        public async Task<TeldevikResult<PrivateCall>> ServerCallCheck(Guid callId)
        {
            try
            {
                var parameters = new CurrentCall()
                {
                    CallId = callId.ToString()
                };


                TeldevikResult<PrivateCall> result = await _multiService.SendRequest<CurrentCall, PrivateCall>(parameters, "/PrivateCalls/GetCurrentCall");

                if (!result.Success)
                {
                    await _validationService.ProcessResult(result);
                    return new TeldevikResult<PrivateCall>($"{nameof(ServerCallCheck)}. Error creating message on listener");
                }

                _notificationEventService.Notify("events", "Server call check");

                // A null Data on a successful response falls through to the empty result, which is
                // how callers tell "no such call" apart from an error.
                if (result.Data is not null)
                {
                    return new TeldevikResult<PrivateCall>(result.Data);
                }

            }
            catch (Exception ex)
            {
                _notificationEventService.Notify("events", "Error on server call check");
                await _slackLogger.LogAsync($"Error on {nameof(ServerCallCheck)}: {ex.Message}");
                // Unlike the invocation methods, exceptions here are rethrown as a generic
                // exception after logging.
                throw new Exception($"{nameof(ServerCallCheck)}. Error processing the message.");
            }
            return new TeldevikResult<PrivateCall>();
        }

        // Asks the server for a call waiting for this user (used while the hub is down) and
        // handles it as if the hub had delivered RecievePrivateVideoCall.
        public async Task FindActiveCalls()
        {
            // A GET with no body; the result's Data is null when nothing is waiting for this user.
            var result = await _multiService.SendGetRequest<ExtendedCallResponse?>("/PrivateCalls/FindActiveCalls");

            if (!result.Success)
            {
                await _validationService.ProcessResult(result);
                return;
            }

            // Skipped when the returned call is already the current one, so a call the hub already
            // delivered does not open CallPage again. With no current call, any returned call is
            // handled. Exceptions from RecievePrivateVideoCall are not caught here and reach the
            // caller.
            if (result.Data is not null && CallSettings.Instance.CURRENT_CALL_ID != result.Data.CallId)
                await RecievePrivateVideoCall(new TeldevikResult<ExtendedCallResponse>(result.Data));
        }
        #endregion
    }
}
