/*
 * Keeps a local copy of the user's registered devices in step with the server, and identifies this
 * machine by its operating-system machine ID. SyncDevicesList should run first, since it fills
 * MyDevices, DeviceId and UniqueId, and RemoveCurrentUserDeviceId reads the first two. Every
 * request goes through IMultiServiceSend. A failed request is logged and returned as an error
 * TeldevikResult, not thrown.
 */
using Microsoft.AspNetCore.SignalR.Client;
using System;
using System.Text.Json;
using Terminus.BLL.Interfaces;
using Terminus.DAL.Models.LocalModels.Devices;
using Teldevik.Infrastructure;

namespace Terminus.BLL.Services.ConnectionServices.API
{
    public class MultiDeviceApi
    {
        private HubConnection? _hubConnection;
        private readonly ISlackLogger _slackLogger;
        private readonly IMultiServiceSend _multiService;
        private readonly ITeldevikValidationService _validationService;
        private readonly INotificationEventService _notificationEventService;
        private readonly ISessionManager _sessionManager;

        public List<UserDevice> MyDevices { get; set; } = new List<UserDevice>();
        public string UniqueId { get; set; } = string.Empty;
        /// <summary>
        /// Empty until SyncDevicesList has run.
        /// </summary>
        public string DeviceId = string.Empty;

        public MultiDeviceApi(
            ISlackLogger slackLogger,
            HubConnection hubConnection,
            IMultiServiceSend multiService,
            ITeldevikValidationService validationService,
            INotificationEventService notificationEventService,
            ISessionManager sessionManager)
        {
            _slackLogger = slackLogger;
            _multiService = multiService;
            _validationService = validationService;
            _notificationEventService = notificationEventService;
            _sessionManager = sessionManager;
            _hubConnection = hubConnection;
        }

        public async Task<TeldevikResult> SyncDevicesList()
        {
            var devicesResponse = await _multiService.SendGetRequest<List<UserDevice>>($"/Device/GetAll");

            if (!devicesResponse.Success)
            {
                await _slackLogger.LogAsync($"MultiDeviceApi: Error on devices fetch");
                return new TeldevikResult($"MultiDeviceApi: Error on devices fetch");
            }
                
            MyDevices = devicesResponse.Data;
            var deviceId = GetMachineGuid();
            DeviceId = deviceId;
            // The same ID is also copied into the shared user settings singleton, so other code
            // can read it there.
            Settings.Settings.UserSettings.Instance.DEVICE_ID = deviceId;
            // This becomes empty when the server list has no entry whose DeviceId matches this
            // machine's ID.
            UniqueId = MyDevices.FirstOrDefault(d => d.DeviceId == deviceId)?.UniqueId ?? string.Empty;
            return new TeldevikResult();
        }

        public async Task<TeldevikResult> RemoveUserDeviceId(string uniqueId)
        {
            var payload = new UserDeletedDeviceDTO { UniqueId = uniqueId };
            var responseResult = await _multiService.SendRequest<UserDeletedDeviceDTO, UserDeletedDeviceDTO>(payload, $"/Device/DeleteDevice");

            if (!responseResult.Success)
            {
                await _slackLogger.LogAsync($"MultiDeviceApi: Error on devices fetch");
                return new TeldevikResult($"MultiDeviceApi: Error on devices fetch");
            }

            // The local list is pruned only after the server confirms the delete, so a failure
            // leaves MyDevices unchanged.
            MyDevices.RemoveAll(d => d.UniqueId == uniqueId);

            return new TeldevikResult();
        }
        public async Task<TeldevikResult> RemoveCurrentUserDeviceId()
        {
            // This is null if MyDevices has not been synced or holds no entry for this machine,
            // and the null is still sent. Unlike RemoveUserDeviceId, this method leaves MyDevices
            // unchanged.
            var uniqueId = MyDevices.FirstOrDefault(d => d.DeviceId == DeviceId)?.UniqueId;

            var payload = new UserDeletedDeviceDTO { UniqueId = uniqueId };
            var responseResult = await _multiService.SendRequest<UserDeletedDeviceDTO, UserDeletedDeviceDTO>(payload, $"/Device/DeleteDevice");

            if (!responseResult.Success)
            {
                await _slackLogger.LogAsync($"MultiDeviceApi: Error on devices fetch");
                return new TeldevikResult($"MultiDeviceApi: Error on devices fetch");
            }

            return new TeldevikResult();
        }

        /// <summary>
        /// On non-Windows it returns /etc/machine-id trimmed of its trailing newline, and
        /// File.ReadAllText throws if that file is absent. On Windows it returns the registry
        /// MachineGuid, or null when the key or value is missing.
        /// </summary>
        public static string? GetMachineGuid()
        {
            if (!OperatingSystem.IsWindows()) return File.ReadAllText("/etc/machine-id").Trim();
            using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                return key?.GetValue("MachineGuid")?.ToString();
        }
    }
}
