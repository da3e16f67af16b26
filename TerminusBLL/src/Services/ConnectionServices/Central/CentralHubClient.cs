/*
 * Keeps one SignalR connection to the central hub and routes the events the server pushes to five
 * API objects: calls, private chats, group chats, removals and multi-device. ProceedConnection
 * runs under a one-slot semaphore; it builds the connection through InitializeAsync when none
 * exists, restarts one that is disconnected, and first tears down a connection made in background
 * mode, which has no API objects or event listeners. StartConnectionAsync retries the start
 * together with device registration (AddUser), and once its attempts run out it rebuilds the
 * connection with ReInitializeAsync. The Closed handler restarts the connection unless
 * ClosedManually is set. A start through StartConnectionAsync and each automatic reconnect both
 * send the device registration again.
 */
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;
using Microsoft.Win32;
using Terminus.BLL.Interfaces;
using Terminus.BLL.Services.CallsHubService;
using Terminus.BLL.Services.ChatsHubService;
using Terminus.BLL.Services.ConnectionServices.API;
using Terminus.BLL.Services.GroupChatsHubService;
using Terminus.DAL.Models.Abstractions;
using Terminus.DAL.Models.DataBaseModels.Chats.GroupChats;
using Terminus.DAL.Models.DataBaseModels.Chats.PrivateChat;
using Terminus.DAL.Models.DataBaseModels.RemovalEvent;
using Terminus.DAL.Models.LocalModels.Calls;
using Terminus.DAL.Models.LocalModels.User;
using Terminus.Settings;
using Teldevik.Infrastructure;

namespace Terminus.BLL.Services.ConnectionServices.Central
{
    /// <summary>
    /// One instance owns the current HubConnection and the API objects bound to it. Every rebuild
    /// replaces both, so callers should read Calls, PrivateChats and the other API properties again
    /// rather than keep references to them.
    /// </summary>
    public class CentralHubClient : ICentralHubClient, IAsyncDisposable
    {
        private readonly Dictionary<string, Action<object>> _callbacks = new();
        /// <summary>
        /// Null until InitializeAsync runs, and null again after DestroyBackgroundConnection or
        /// DisposeAsync. While it is null, IsConnected returns false and Connection throws.
        /// </summary>
        private HubConnection? _hubConnection;
        private readonly ISlackLogger _slackLogger;
        private readonly ISessionManager _sessionManager;
        private readonly IServiceProvider _provider;
        private readonly INotificationEventService _notificationEventService;

        // Thread safety and connection management
        private readonly SemaphoreSlim _connectionLock = new(1, 1);
        /// <summary>
        /// Holds the IDisposable returned by each On registration. RemoveHandlers drops handlers by
        /// method name and then only clears this list.
        /// </summary>
        private readonly List<IDisposable> _hubSubscriptions = new();
        /// <summary>
        /// Stays true while StartConnectionAsync runs. A second call made meanwhile, from
        /// ProceedConnection, the Closed handler or ReInitializeAsync, returns at once instead of
        /// starting a second retry loop.
        /// </summary>
        private bool _isConnecting = false;

        /// <summary>
        /// These are assigned only by InitializeApis, which is skipped in background mode, so they
        /// can still be null when only a background connection has ever been built.
        /// </summary>
        public CallsApi Calls { get; private set; }
        public PrivateChatsApi PrivateChats { get; private set; }
        public GroupChatsApi GroupChats { get; private set; }
        public MultiDeviceApi MultiDevice { get; private set; }
        public RemovalAPI Removal { get; private set; }

        /// <summary>
        /// When true, StartConnectionAsync returns without trying and the Closed handler does not
        /// restart the connection. Only ClosedManuallyAsync changes it after construction.
        /// </summary>
        private bool ClosedManually { get; set; }
        /// <summary>
        /// Set by InitializeAsync. ProceedConnection reads it to throw away a background connection
        /// and build a full one in its place.
        /// </summary>
        private bool isBackground { get; set; }

        public bool IsConnected => _hubConnection?.State == HubConnectionState.Connected;

        /// <summary>
        /// Unlike IsConnected, this throws instead of returning a fallback when no connection has
        /// been built.
        /// </summary>
        public HubConnection Connection => _hubConnection ??
            throw new InvalidOperationException("Hub connection not initialized");

        /// <summary>
        /// Only stores the dependencies. No connection is made until InitializeAsync or
        /// ProceedConnection is called.
        /// </summary>
        public CentralHubClient(ISlackLogger slackLogger, ISessionManager sessionManager, IServiceProvider provider, INotificationEventService notificationEventService)
        {
            _sessionManager = sessionManager;
            _notificationEventService = notificationEventService;
            _provider = provider;
            _slackLogger = slackLogger;
            ClosedManually = false;
        }

        #region Connection Management

        /// <summary>
        /// Builds the connection but does not start it. The token delegate reads "auth" from
        /// SecureStorage on each connect and reconnect, so a token stored later is picked up. Both
        /// buffers are 10 * 1024 * 1024 = 10,485,760 bytes. The connection counts the server as
        /// gone after two minutes with no message from it, and the handshake must finish within 30
        /// seconds.
        /// </summary>
        private HubConnection CreateNewConnection()
        {
            var completedhub = new HubConnectionBuilder().WithUrl(Settings.Settings.GlobalSettings.Instance.SIGNAL_URL_CENTRAL, options =>
            {
                options.AccessTokenProvider = async () => await SecureStorage.GetAsync("auth");
                options.ApplicationMaxBufferSize = 10 * 1024 * 1024;
                options.TransportMaxBufferSize = 10 * 1024 * 1024;
            }).WithAutomaticReconnect().Build();
            completedhub.ServerTimeout = TimeSpan.FromMinutes(2);
            completedhub.HandshakeTimeout = TimeSpan.FromSeconds(30);

            return completedhub;

        }
        /// <summary>
        /// Removes the event handlers, stops and disposes the connection, then nulls the field so
        /// that ProceedConnection builds a fresh one. Any exception is logged and swallowed, which
        /// leaves the field as it was at the step that failed.
        /// </summary>
        public async Task DestroyBackgroundConnection()
        {
            try
            {
                RemoveHandlers();
                await _hubConnection.StopAsync();
                await _hubConnection.DisposeAsync();
                _hubConnection = null;
            }
            catch (Exception ex)
            {
                await _slackLogger.LogAsync($"DestroyBackgroundConnection error: {ex.Message}");
            }
        }
        /// <summary>
        /// Remove drops every handler registered under a method name. The Closed, Reconnecting and
        /// Reconnected handlers are lifecycle events and are not touched here.
        /// </summary>
        private void RemoveHandlers()
        {
            _hubConnection.Remove("RecievePrivateVideoCall");
            _hubConnection.Remove("AcceptVideoCallByFriend");
            _hubConnection.Remove("RejectVideoCallByFriend");
            _hubConnection.Remove("CanceledPrivateVideoCall");
            _hubConnection.Remove("CallEndedAsync");
            _hubConnection.Remove("PrivateCallAcceptedOnOtherDevice");
            _hubConnection.Remove("PrivateCallRejectedOnOtherDevice");
            _hubConnection.Remove("PrivateMessageReceived");
            _hubConnection.Remove("NewPrivateChatInvite");
            _hubConnection.Remove("PrivateChatAccepted");
            _hubConnection.Remove("PrivateChatStatusChanged");
            _hubConnection.Remove("MultiUserChatMessageReceived");
            _hubConnection.Remove("MultiUserChatInviteRecived");
            _hubConnection.Remove("MultiUserChatInvitationAccepted");
            _hubConnection.Remove("MultiUserChatInvitationRejected");
            _hubConnection.Remove("OnPrivateMessageDeleted");
            _hubConnection.Remove("OnPrivateChatDeleted");
            _hubConnection.Remove("OnPrivateChatMessagesDeleted");
            _hubConnection.Remove("OnGroupChatMessageDeleted");
            _hubConnection.Remove("OnGroupChatDeleted");
            _hubConnection.Remove("OnGroupChatMessagesDeleted");
            _hubSubscriptions.Clear();
        }

        /// <summary>
        /// Only sets the flag and does not stop the connection. StopAsync does that, and with the
        /// flag set the Closed event that follows does not trigger a restart.
        /// </summary>
        public Task ClosedManuallyAsync(bool closed)
        {
            ClosedManually = closed;
            return Task.CompletedTask;
        }

        /// <summary>
        /// Cases in order: a background connection is first destroyed, and isBackground is cleared
        /// before that, so the null field then leads to a foreground InitializeAsync. A connected
        /// hub returns at once, a missing one is built, and a Disconnected one is restarted. In the
        /// Connecting or Reconnecting state nothing is done. The lock is held across the full retry
        /// loop, which can last about a minute.
        /// </summary>
        public async Task ProceedConnection()
        {
            await _connectionLock.WaitAsync();
            try
            {
                if (isBackground)
                {
                    isBackground = false;
                    await DestroyBackgroundConnection();
                }
                if (_hubConnection != null && _hubConnection.State == HubConnectionState.Connected)
                    return;

                if (_hubConnection == null)
                    await InitializeAsync();
                else if (_hubConnection.State == HubConnectionState.Disconnected)
                    await StartConnectionAsync();
            }
            catch (Exception ex)
            {
                await _slackLogger.LogAsync($"Error in ProceedConnection: {ex.Message}");
            }
            finally
            {
                _connectionLock.Release();
            }
        }

        #endregion

        #region Event Registration

        /// <summary>
        /// Each handler reads its API property when the event arrives, so InitializeApis must run
        /// first. The strings must match the server's method names exactly, spelling included. Each
        /// payload is deserialized as TeldevikResult&lt;T&gt; of the listed type.
        /// </summary>
        private void RegisterListeners()
        {
            // Call events
            _hubSubscriptions.Add(_hubConnection.On<TeldevikResult<ExtendedCallResponse>>(
                "RecievePrivateVideoCall",
                async (args) => await Calls.RecievePrivateVideoCall(args)));

            _hubSubscriptions.Add(_hubConnection.On<TeldevikResult<ExtendedCallResponse>>(
                "AcceptVideoCallByFriend",
                async (args) => await Calls.AcceptVideoCallByFriend(args)));

            _hubSubscriptions.Add(_hubConnection.On<TeldevikResult<Terminus.DAL.Models.DataBaseModels.UserModel>>(
                "RejectVideoCallByFriend",
                async (args) => await Calls.RejectVideoCallByFriend(args)));

            _hubSubscriptions.Add(_hubConnection.On<TeldevikResult<Terminus.DAL.Models.DataBaseModels.UserModel>>(
                "CanceledPrivateVideoCall",
                async (args) => await Calls.CanceledPrivateVideoCall(args)));

            _hubSubscriptions.Add(_hubConnection.On<TeldevikResult<Terminus.DAL.Models.DataBaseModels.UserModel>>(
                "CallEndedAsync",
                async (args) => await Calls.CallEndedAsync(args)));

            _hubSubscriptions.Add(_hubConnection.On<TeldevikResult<ExtendedCallResponse>>(
                "PrivateCallAcceptedOnOtherDevice",
                async (args) => await Calls.PrivateCallAcceptedOnOtherDevice(args)));

            _hubSubscriptions.Add(_hubConnection.On<TeldevikResult<Terminus.DAL.Models.DataBaseModels.UserModel>>(
                "PrivateCallRejectedOnOtherDevice",
                async (args) => await Calls.PrivateCallRejectedOnOtherDevice(args)));

            // Private Chat events
            _hubSubscriptions.Add(_hubConnection.On<TeldevikResult<PrivateMessage>>(
                "PrivateMessageReceived",
                async (args) => await PrivateChats.PrivateMessageReceived(args)));

            // This is the batched form of PrivateMessageReceived and carries a list of messages in
            // one event.
            _hubSubscriptions.Add(_hubConnection.On<TeldevikResult<List<PrivateMessage>>>(
                "PrivateMessagesReceived",
                async (args) => await PrivateChats.PrivateMessagesReceived(args)));

            _hubSubscriptions.Add(_hubConnection.On<TeldevikResult<PrivateChat>>(
                "NewPrivateChatInvite",
                async (args) => await PrivateChats.NewPrivateChatInvite(args)));

            _hubSubscriptions.Add(_hubConnection.On<TeldevikResult<PrivateChat>>(
                "PrivateChatAccepted",
                async (args) => await PrivateChats.PrivateChatAccepted(args)));

            _hubSubscriptions.Add(_hubConnection.On<TeldevikResult<PrivateChat>>(
                "PrivateChatStatusChanged",
                async (args) => await PrivateChats.PrivateChatStatusChanged(args)));
            // Group Chat events
            _hubSubscriptions.Add(_hubConnection.On<TeldevikResult<GroupChatMessage>>(
                "MultiUserChatMessageReceived",
                async (args) => await GroupChats.MultiUserChatMessageReceived(args)));
            _hubSubscriptions.Add(_hubConnection.On<TeldevikResult<List<GroupChatMessage>>>(
                "MultiUserChatMessagesReceived",
                async (args) => await GroupChats.MultiUserChatMessagesReceived(args)));
            _hubSubscriptions.Add(_hubConnection.On<TeldevikResult<GroupChatInvite>>(
                "MultiUserChatInviteRecived",
                async (args) => await GroupChats.MultiUserChatInviteReceived(args)));

            _hubSubscriptions.Add(_hubConnection.On<TeldevikResult<GroupChatAcceptInviteResult>>(
                "MultiUserChatInvitationAccepted",
                async (args) => await GroupChats.MultiUserChatInvitationAccepted(args)));

            _hubSubscriptions.Add(_hubConnection.On<TeldevikResult<GroupChatInvite>>(
                "MultiUserChatInvitationRejected",
                async (args) => await GroupChats.MultiUserChatInvitationRejected(args)));

            // Removal events
            _hubSubscriptions.Add(_hubConnection.On<TeldevikResult<RemovalEvent>>(
                "OnPrivateMessageDeleted",
                async (args) => await Removal.OnPrivateMessageDeleted(args)));
            _hubSubscriptions.Add(_hubConnection.On<TeldevikResult<RemovalEvent>>(
                "OnPrivateChatDeleted",
                async (args) => await Removal.OnPrivateChatDeleted(args)));
            _hubSubscriptions.Add(_hubConnection.On<TeldevikResult<RemovalEvent>>(
                "OnPrivateChatMessagesDeleted",
                async (args) => await Removal.OnPrivateChatMessagesDeleted(args)));
            _hubSubscriptions.Add(_hubConnection.On<TeldevikResult<RemovalEvent>>(
                "OnGroupChatMessageDeleted",
                async (args) => await Removal.OnGroupChatMessageDeleted(args)));
            _hubSubscriptions.Add(_hubConnection.On<TeldevikResult<RemovalEvent>>(
                "OnGroupChatDeleted",
                async (args) => await Removal.OnGroupChatDeleted(args)));
            _hubSubscriptions.Add(_hubConnection.On<TeldevikResult<RemovalEvent>>(
                "OnGroupChatMessagesDeleted",
                async (args) => await Removal.OnGroupChatMessagesDeleted(args)));

        }

        /// <summary>
        /// These handlers are attached in both foreground and background mode. Closed fires after
        /// StopAsync, and also once automatic reconnect gives up. Every Closed event marks the hub
        /// as down in AppStateTracker, whether or not a restart follows.
        /// </summary>
        private void RegisterClosedHandlers()
        {
            _hubConnection.Closed += async (error) =>
            {
                if (!ClosedManually)
                {
                    // The restart starts five seconds after the close rather than immediately.
                    await Task.Delay(5000);
                    // Not awaited, so the notification and the logging below run while the retry
                    // loop, which can last up to 12 attempts with 5 seconds between them, goes on
                    // in the background.
                    _ = Task.Run(async () => await StartConnectionAsync());
                    _notificationEventService.Notify("events", $"Hub connection closed", 30);
                    var reason = error?.Message ?? "No error provided";
                    await _slackLogger.LogAsync($"Hub connection closed. Retrying...");
                    await _slackLogger.LogAsync($"Hub connection closed because of: {reason}");
                }
                await Settings.Settings.AppStateTracker.Instance.ChangeHub(false);
            };

            // Automatic reconnect is under way. Only a notification is raised here, and the
            // AppStateTracker flag is left as it is.
            _hubConnection.Reconnecting += (error) =>
            {
                _notificationEventService.Notify("events", $"Hub connection reconnecting", 30);
                return Task.CompletedTask;
            };

            _hubConnection.Reconnected += async (connectionId) =>
            {
                _notificationEventService.Notify("events", $"Hub connection reconnected", 30);
                await Settings.Settings.AppStateTracker.Instance.ChangeHub(true);
                // The device registration is sent again on the re-established connection, so the
                // server again links this device to the user.
                await AddUser();
            };
        }

        #endregion

        #region API Initialization

        /// <summary>
        /// ActivatorUtilities passes _hubConnection as an explicit argument and resolves the other
        /// constructor parameters from the container. The APIs are rebuilt on every initialization
        /// so that they point at the current connection. SetMultiDevice can run only after both
        /// objects exist.
        /// </summary>
        private void InitializeApis()
        {
            Calls = ActivatorUtilities.CreateInstance<CallsApi>(_provider, _hubConnection);
            PrivateChats = ActivatorUtilities.CreateInstance<PrivateChatsApi>(_provider, _hubConnection);
            GroupChats = ActivatorUtilities.CreateInstance<GroupChatsApi>(_provider, _hubConnection);
            Removal = ActivatorUtilities.CreateInstance<RemovalAPI>(_provider, _hubConnection);
            MultiDevice = ActivatorUtilities.CreateInstance<MultiDeviceApi>(_provider, _hubConnection);
            Calls.SetMultiDevice(MultiDevice);
        }

        #endregion

        #region Connection Lifecycle with Improved Error Handling

        /// <summary>
        /// With background set to true, only the lifecycle handlers are attached, so the connection
        /// comes up without routing any events to the APIs. It is awaited through the whole retry
        /// sequence.
        /// </summary>
        public async Task InitializeAsync(bool background = false)
        {
            isBackground = background;
            _hubConnection = CreateNewConnection();
            if (background == false)
            {
                InitializeApis();
                RegisterListeners();
            }
            RegisterClosedHandlers();

            await StartConnectionAsync();
        }

        /// <summary>
        /// StartConnectionAsync calls this with the default argument, so the rebuilt connection
        /// gets its APIs and listeners, and isBackground is left unchanged. The first dispose step
        /// is wrapped so that a failure there still lets the rebuild go ahead.
        /// </summary>
        private async Task ReInitializeAsync(bool background = false)
        {
            // Dispose of the broken connection
            try
            {
                RemoveHandlers();
                await _hubConnection.DisposeAsync();
            }
            catch (Exception ex)
            {
                await _slackLogger.LogAsync($"Error disposing failed hub connection: {ex.Message}");
            }

            _hubConnection = null;

            _hubConnection = CreateNewConnection();

            if (background == false)
            {
                InitializeApis();
                RegisterListeners();
            }
            RegisterClosedHandlers();

            // The start is not awaited, so the StartConnectionAsync that called this can return
            // and reach its finally block.
            _ = Task.Run(async () => await StartConnectionAsync());
        }

        /// <summary>
        /// Example with the defaults: up to 12 failed starts, each followed by a 5-second delay,
        /// which is about 60 seconds plus the start time before a reset. AddUser catches its own
        /// errors, so once StartAsync succeeds the loop breaks even if registration failed. A
        /// cancelled token makes the delay throw out of the loop, and the finally block still
        /// clears _isConnecting.
        /// </summary>
        private async Task StartConnectionAsync(int retryCount = 12, CancellationToken cancellationToken = default)
        {
            if (ClosedManually)
                return;

            if (_isConnecting) return;
            _isConnecting = true;

            try
            {
                int attempts = 0;

                // The state is checked on each pass, so the loop also stops when some other path
                // has already brought the connection up.
                while (_hubConnection.State == HubConnectionState.Disconnected && attempts < retryCount)
                {
                    try
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        await StartAsync();
                        await AddUser();
                        break;
                    }
                    catch (Exception ex)
                    {
                        attempts++;
                        await _slackLogger.LogAsync($"Attempt {attempts}/{retryCount} failed: {ex.Message}");
                        await Task.Delay(TimeSpan.FromSeconds(5), cancellationToken);
                    }
                }

                // A reset happens only for the Disconnected state. A connection still in the
                // Connecting or Reconnecting state after the loop is left alone.
                if (_hubConnection.State == HubConnectionState.Disconnected)
                {
                    await _slackLogger.LogAsync("Final connection attempt failed. Resetting connection...");
                    await ReInitializeAsync();
                }
            }
            finally
            {
                _isConnecting = false;
            }
        }

        /// <summary>
        /// Does nothing unless a connection exists and is Disconnected. It rethrows after logging,
        /// so the retry loop counts the failure as an attempt.
        /// </summary>
        public async Task StartAsync()
        {
            try
            {
                if (_hubConnection != null && _hubConnection.State == HubConnectionState.Disconnected)
                {
                    await _hubConnection.StartAsync();
                    await Settings.Settings.AppStateTracker.Instance.ChangeHub(true);
                }
            }
            catch (Exception ex)
            {
                await _slackLogger.LogAsync($"Error on start connection async: {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Stops the connection from any state other than Disconnected, and logs and swallows
        /// errors. Stopping raises Closed, which schedules a restart five seconds later unless
        /// ClosedManually was set first.
        /// </summary>
        public async Task StopAsync()
        {
            try
            {
                if (_hubConnection != null && _hubConnection.State != HubConnectionState.Disconnected)
                {
                    await _hubConnection.StopAsync();
                    await Settings.Settings.AppStateTracker.Instance.ChangeHub(false);
                }
            }
            catch (Exception ex)
            {
                await _slackLogger.LogAsync($"Error on stop connection async: {ex.Message}");
            }
        }

        #endregion

        #region User Management

        /// <summary>
        /// Off Windows it returns the trimmed contents of /etc/machine-id, and File.ReadAllText
        /// throws if that file is missing. On Windows it returns the registry's MachineGuid value,
        /// or null if the key or the value is absent.
        /// </summary>
        public static string? GetMachineGuid()
        {
            if (!OperatingSystem.IsWindows()) return File.ReadAllText("/etc/machine-id").Trim();
            using RegistryKey? key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            return key?.GetValue("MachineGuid")?.ToString();
        }
        /// <summary>
        /// Sends the device details to "AddUserV2". An unsuccessful result goes to
        /// HandleAddUserError, and exceptions are logged and never rethrown.
        /// </summary>
        public async Task AddUser()
        {
            try
            {
                var jwt = await SecureStorage.GetAsync("auth");

                // Joins the OS user name and machine name, for example "user@host".
                var deviceName = Environment.UserName + "@" + Environment.MachineName;

                string machineId = GetMachineGuid();
                var user = new AuthenticatedUser
                {
                    JwtToken = jwt,
                    DeviceId = machineId,
                    FCMPlatform = "fcmv1",
                    FCMToken = null,
                    DeviceName = deviceName,
                    DevicePlatform = "windows",
                    VoIPToken = null,
                    APNsToken = null
                };


                // The eight arguments are positional, so their order must match the server
                // method's parameters. InvokeAsync waits for the server's result and throws if the
                // connection is not active.
                var result = await _hubConnection.InvokeAsync<TeldevikResult>(
                    "AddUserV2", user.JwtToken, user.DeviceId, user.FCMPlatform, user.FCMToken,
                    user.DeviceName, user.VoIPToken, user.DevicePlatform, user.APNsToken);

                if (!result.Success)
                    await HandleAddUserError(result);
            }
            catch (Exception ex)
            {
                await _slackLogger.LogAsync($"User connection error: {ex.Message}");
            }
        }

        /// <summary>
        /// Logs the inner exception if there is one, then each error in the list.
        /// </summary>
        private async Task HandleAddUserError(TeldevikResult result)
        {
            try
            {


                if (result.InnerException != null)
                    await _slackLogger.LogAsync($"User connection error: {result.InnerException.Message}");

                if (result.Errors != null && result.Errors.Count > 0)
                {
                    foreach (var error in result.Errors)
                    {
                        // The match is exact and case-sensitive. If the same error appears twice,
                        // the logout runs twice.
                        if (error == "User not found")
                            await NavigateToLoginPageAsync();
                        await _slackLogger.LogAsync($"User connection error: {error}");
                    }
                    return;
                }
            }
            catch (Exception ex)
            {
                await _slackLogger.LogAsync($"Error on HandleAddUserError: {ex.Message}");
            }
        }

        /// <summary>
        /// The handler is resolved from the container at call time rather than in the constructor.
        /// </summary>
        private async Task NavigateToLoginPageAsync()
        {
            try
            {
                // The same logout as a 401: the session cleared, every task stopped, the login page.
                await _provider.GetRequiredService<IUnauthorizedHandler>().HandleUnauthorizedAsync("User not found");
            }
            catch (Exception ex)
            {
                await _slackLogger.LogAsync($"Error on NavigateToLoginPageAsync: {ex.Message}");
            }
        }
        #endregion

        #region Cleanup
        /// <summary>
        /// Does nothing when no connection exists, so a second call does not dispose anything
        /// again. The named event handlers are removed before disposal.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            if (_hubConnection != null)
            {
                RemoveHandlers();
                await _slackLogger.LogAsync("closed page");
                await _hubConnection.DisposeAsync();
                _hubConnection = null;
            }
        }
        #endregion

    }
}
