/*
 * Turns a notification action string into in-app navigation. Both Check methods wait one second,
 * split the string into key/value pairs, and pick out ChatId, UserFullName and Type. Only when all
 * three are non-empty do they set the current chat id in navigation settings, tell the central
 * hub's private chats which chat was updated, and call HandleNavigation. HandleNavigation routes
 * through the MAUI Shell, so it needs Shell.Current to be set up. Errors at each stage are logged
 * rather than thrown.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;
using Terminus.BLL.Interfaces;

namespace Terminus.BLL.Services.NotificationService
{
    public class NotificationService : INotificationService
    {
        private readonly ISlackLogger _slackLogger;
        private readonly ICentralHubClient _centralHub;
        public NotificationService(ISlackLogger slackLogger, ICentralHubClient centralHub)
        {
            _slackLogger = slackLogger;
            _centralHub = centralHub;
        }

        public async Task CheckFCMNavigationClosed(string action)
        {
            // Every call is delayed one second before any parsing, so navigation happens no sooner
            // than that after the call.
            await Task.Delay(1000);
            try
            {
                string Navigation_Id = "";
                string Navigation_UserName = "";
                string Navigation_Type = "";
                try
                {
                    // Pairs are separated by "##", and each pair splits at its first "||" only.
                    // For example, "ChatId||<guid>##UserFullName||A B##Type||PrivateChat" gives
                    // three entries, and a segment without "||" maps to an empty value. A repeated
                    // key makes ToDictionary throw, which the catch below logs, leaving all three
                    // values empty.
                    var data = action
                        .Split(new[] { "##" }, StringSplitOptions.None)
                        .Select(pair => pair.Split(new[] { "||" }, 2, StringSplitOptions.None))
                        .ToDictionary(parts => parts[0], parts => parts.Length > 1 ? parts[1] : string.Empty);
                    foreach (var item in data)
                    {
                        try
                        {
                            var value = item.Value ?? string.Empty;
                            // Keys are matched case-sensitively, and any other key is ignored.
                            if (item.Key == "ChatId")
                                Navigation_Id = value;
                            else if (item.Key == "UserFullName")
                                Navigation_UserName = value;
                            else if (item.Key == "Type")
                                Navigation_Type = value;
                        }
                        catch (Exception ex)
                        {
                            await _slackLogger.LogAsync(ex.Message);
                        }
                    }
                }
                catch (Exception ex)
                {
                    await _slackLogger.LogAsync("nULL: " + ex.Message);
                }

                // Any missing field skips navigation and only logs. A ChatId that is not a valid
                // GUID makes Guid.Parse throw into the outer catch before the hub or navigation is
                // touched.
                if (!string.IsNullOrEmpty(Navigation_Id) && !string.IsNullOrEmpty(Navigation_UserName) && !string.IsNullOrEmpty(Navigation_Type))
                {
                    // The settings and the hub are updated before HandleNavigation, so they change
                    // even if the navigation call later fails.
                    Settings.Settings.NavigationSettings.Instance.CURRENT_CHAT_ID = Guid.Parse(Navigation_Id);
                    _centralHub.PrivateChats.ChangeUpdatedChat(Navigation_Id);
                    await HandleNavigation(Navigation_Id, Navigation_UserName, Navigation_Type);
                }
                else
                {
                    _slackLogger.LogAsync($"Empty preferences. Navigation_Id: {Navigation_Id ?? "null"}, Navigation_UserName: {Navigation_UserName ?? "null"}, Navigation_Type: {Navigation_Type ?? "null"}");
                }

            }
            catch (Exception ex)
            {
                await _slackLogger.LogAsync("Error in CheckFCMNavigation: " + ex.Message);
            }
        }

        /// <summary>
        /// Same parsing and navigation as CheckFCMNavigationClosed, except for the extra log line
        /// with the parsed values after the loop. Its errors are logged under the same "Error in
        /// CheckFCMNavigation" text.
        /// </summary>
        public async Task CheckFCMNavigationBackground(string action)
        {
            await Task.Delay(1000);
            try
            {
                string Navigation_Id = "";
                string Navigation_UserName = "";
                string Navigation_Type = "";
                try
                {
                    var data = action
                        .Split(new[] { "##" }, StringSplitOptions.None)
                        .Select(pair => pair.Split(new[] { "||" }, 2, StringSplitOptions.None))
                        .ToDictionary(parts => parts[0], parts => parts.Length > 1 ? parts[1] : string.Empty);
                    foreach (var item in data)
                    {
                        try
                        {
                            var value = item.Value ?? string.Empty;
                            if (item.Key == "ChatId")
                                Navigation_Id = value;
                            else if (item.Key == "UserFullName")
                                Navigation_UserName = value;
                            else if (item.Key == "Type")
                                Navigation_Type = value;
                        }
                        catch (Exception ex)
                        {
                            await _slackLogger.LogAsync(ex.Message);
                        }
                    }
                    // Logged whenever parsing succeeds, even when some values are empty.
                    await _slackLogger.LogAsync($"Navigation_Id: {Navigation_Id},Navigation_UserName: {Navigation_UserName}, Navigation_Type: {Navigation_Type}");
                }
                catch (Exception ex)
                {
                    await _slackLogger.LogAsync("nULL: " + ex.Message);
                }

                if (!string.IsNullOrEmpty(Navigation_Id) && !string.IsNullOrEmpty(Navigation_UserName) && !string.IsNullOrEmpty(Navigation_Type))
                {
                    Settings.Settings.NavigationSettings.Instance.CURRENT_CHAT_ID = Guid.Parse(Navigation_Id);
                    _centralHub.PrivateChats.ChangeUpdatedChat(Navigation_Id);
                    await HandleNavigation(Navigation_Id, Navigation_UserName, Navigation_Type);
                }
                else
                {
                    _slackLogger.LogAsync($"Empty preferences. Navigation_Id: {Navigation_Id ?? "null"}, Navigation_UserName: {Navigation_UserName ?? "null"}, Navigation_Type: {Navigation_Type ?? "null"}");

                }

            }
            catch (Exception ex)
            {
                await _slackLogger.LogAsync("Error in CheckFCMNavigation: " + ex.Message);
            }
        }

        public async Task HandleNavigation(string chatId, string userName, string type)
        {
            // Only "PrivateChat" navigates; "PrivateChatsCatalog" and any other type return
            // without doing anything.
            switch (type)
            {
                case "PrivateChat":
                    // The user name is percent-encoded so spaces or "&" cannot break the query
                    // string, e.g. "A B" becomes "A%20B". The chat id is inserted as is, and the
                    // navigation is animated.
                    await Shell.Current.GoToAsync($"/ChatPage?chatId={chatId}&name={Uri.EscapeDataString(userName)}", true);
                    break;
                case "PrivateChatsCatalog":
                    break;
            }

        }
    }
}
