/*
 * Ends the local user session. ClearUserSessionData first awaits LogoutAsync, which posts a logout
 * request carrying this machine's ID to the authentication API and passes any result to the
 * validation service. It then removes the five session entries from secure storage and nulls the
 * current user and open chat in the settings singletons. The machine ID comes from /etc/machine-id
 * outside Windows and from the registry MachineGuid value on Windows. Errors are sent to the
 * logger instead of being thrown to the caller.
 */
using Microsoft.Maui.Storage;
using Microsoft.Win32;
using Terminus.BLL.Interfaces;
using Terminus.DAL.Models.LocalModels.Authentication;
using Terminus.Settings.Settings;
using Teldevik.Infrastructure;

namespace Terminus.BLL.Services.SessionManagerService
{
    public class SessionManager : ISessionManager
    {
        private readonly IApiService _apiService;
        private readonly ISlackLogger _slackLogger;
        private readonly ITeldevikValidationService _validationService;

        /// <summary>
        /// Secure-storage keys for the session; ClearUserSessionData removes every one of them, so
        /// a new stored value needs its key added there too.
        /// </summary>
        private const string AuthKey = "auth";
        private const string UserNameKey = "username";
        private const string PasswordKey = "pass";
        private const string CurrentUserIDKey = "current_user_id";
        private const string CurrentUserUserNameKey = "current_user_username";

        public SessionManager(IApiService apiService, ISlackLogger slackLogger, ITeldevikValidationService validationService )
        {
            _apiService = apiService;
            _validationService = validationService;
            _slackLogger = slackLogger;
        }

        /// <summary>
        /// Outside Windows this reads /etc/machine-id and trims the trailing newline;
        /// File.ReadAllText throws if the file can't be read. On Windows it returns null when the
        /// Cryptography key or its MachineGuid value is missing, so the logout model can carry a
        /// null DeviceId.
        /// </summary>
        public static string? GetMachineGuid()
        {
            if (!OperatingSystem.IsWindows()) return File.ReadAllText("/etc/machine-id").Trim();
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            return key?.GetValue("MachineGuid")?.ToString();
        }

        private async Task LogoutAsync()
        {
            // The outer try catches failures while building the model, such as GetMachineGuid
            // throwing, and the inner one catches request and validation failures, so neither
            // reaches ClearUserSessionData unless logging itself throws.
            try
            {
                var model = new LogoutModel()
                {
                    DeviceId = GetMachineGuid()
                };
                try
                {
                    // A null response skips validation; a non-null result goes to ProcessResult so
                    // its inner exception and errors get reported.
                    var response = await _apiService.SendRequestAsyncWithJWT<LogoutModel, TeldevikResult>(GlobalSettings.Instance.API_AUTH + @"Logout", model);
                    if (response is not null)
                    {
                        await _validationService.ProcessResult(response);
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Authorization error.");
                    await _slackLogger.LogAsync("Error on Logout request/response: " + ex.Message);
                }

            }
            catch (Exception ex)
            {
                await _slackLogger.LogAsync("Error on Logout: " + ex.Message);
            }

        }

        public async Task ClearUserSessionData()
        {
            try
            {
                // Logout is awaited before any local data is removed, and because LogoutAsync
                // handles its own errors, a failed server logout still lets the local cleanup
                // below run.
                await LogoutAsync();
                SecureStorage.Remove(AuthKey);
                SecureStorage.Remove(UserNameKey);
                SecureStorage.Remove(PasswordKey);
                SecureStorage.Remove(CurrentUserIDKey);
                SecureStorage.Remove(CurrentUserUserNameKey);
                // Resetting the in-memory settings matters as well as storage: otherwise the
                // running app would still point at the old user and their open chat.
                UserSettings.Instance.CURRENT_USER_ID = null;
                UserSettings.Instance.CURRENT_USER_USERNAME = null;
                NavigationSettings.Instance.CURRENT_CHAT_ID = null;
            }
            catch (Exception ex)
            {
                await _slackLogger.LogAsync("Error on ClearUserSessionData: " + ex.Message);
            }
        }
    }
}
