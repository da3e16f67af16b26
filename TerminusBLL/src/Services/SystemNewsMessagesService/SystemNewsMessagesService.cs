/*
 * Keeps the app's server-side info and news messages in sync with a terminus.json file on the
 * server. FetchMessagesAsync parses the file, keeps or replaces AppInfo, and merges the parsed
 * messages into the observable NewsMessages in place, so bound views see individual adds, removals
 * and replacements rather than a new collection. A locally added subscription-warning entry
 * survives each merge. The service also sets the update-button flag by comparing versions and
 * calls every registered callback after each change.
 */
using System.Collections.ObjectModel;
using System.Reflection;
using System.Text.Json;
using Terminus.BLL.Interfaces;
using Terminus.DAL.Models.LocalModels.System;
using AppInfo = Terminus.DAL.Models.LocalModels.System.AppInfo;
using Terminus.Settings.Settings;

namespace Terminus.BLL.Services.SystemNewsMessagesService
{
    public class SystemNewsMessagesService : ISystemNewsMessagesService
    {
        /// <summary>
        /// Replaced only when the fetched name or version differs, so an unchanged fetch keeps the
        /// same instance.
        /// </summary>
        public AppInfo? AppInfo { get; private set; }
        public ObservableCollection<NewsMessage> NewsMessages { get; private set; } = new();

        private readonly HttpClient _httpClient = new();
        /// <summary>
        /// One callback per key; Subscribe with an existing key replaces the earlier callback.
        /// </summary>
        private readonly Dictionary<string, Action<object?>> _callbacks = new();
        private readonly ISlackLogger _slackLogger;

        /// <summary>
        /// Status value marking the local license warning entry; merging never removes entries with
        /// this status.
        /// </summary>
        private const string SubscriptionStatusKey = "subscription";
        private const string SubscriptionMessageText = "Your license has expired. Some features are currently restricted.";

        public SystemNewsMessagesService(ISlackLogger slackLogger)
        {
            _slackLogger = slackLogger;

        }

        public async Task<(AppInfo?, List<NewsMessage>)> FetchMessagesAsync()
        {
            try
            {
                var fullUrl = $"{GlobalSettings.Instance.SERVER_URL}/terminus.json";
                // The JSON root must be an array; objects with a "name" property are read as
                // AppInfo (the last one wins) and objects with a "messages" array supply the
                // messages in order. A message without "status" or "message" throws, which lands
                // in the catch before the collection is touched.
                var response = await _httpClient.GetStringAsync(fullUrl);

                var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };

                using var jsonDoc = JsonDocument.Parse(response);
                var root = jsonDoc.RootElement;

                AppInfo? newAppInfo = null;
                var newMessages = new List<NewsMessage>();

                foreach (var element in root.EnumerateArray())
                {
                    if (element.TryGetProperty("name", out _))
                    {
                        newAppInfo = JsonSerializer.Deserialize<AppInfo>(element, options);
                    }
                    else if (element.TryGetProperty("messages", out var messagesProp))
                    {
                        foreach (var messageElement in messagesProp.EnumerateArray())
                        {
                            newMessages.Add(new NewsMessage
                            {
                                Status = messageElement.GetProperty("status").GetString(),
                                MessageText = messageElement.GetProperty("message").GetString()
                            });
                        }
                    }
                }

                // If the fetch has no AppInfo object while one is already held, the names differ,
                // so AppInfo becomes null.
                if (AppInfo is null || AppInfo.Name != newAppInfo?.Name || AppInfo.AppVersion != newAppInfo?.AppVersion)
                {
                    AppInfo = newAppInfo;
                }

                // The first pass walks backwards so each RemoveAt doesn't shift entries not yet
                // visited. It removes every non-subscription entry that is beyond the new list or
                // differs from the new message at the same index. Example: old [A, B, C], new [A,
                // X]: C goes (index 2 is past the end), B goes (differs from X), leaving [A].
                for (int i = NewsMessages.Count - 1; i >= 0; i--)
                {
                    var old = NewsMessages[i];

                    if (old.Status == SubscriptionStatusKey)
                        continue;

                    if (i >= newMessages.Count ||
                        old.Status != newMessages[i].Status ||
                        old.MessageText != newMessages[i].MessageText)
                    {
                        NewsMessages.RemoveAt(i);
                    }
                }

                // The second pass fills in from the new list. Continuing the example, [A] plus new
                // [A, X]: index 0 matches, index 1 is past the end so X is appended, giving [A,
                // X]. With old [A, S] where S is the subscription entry and new [A, B], B is
                // inserted before S, giving [A, B, S], so the warning stays after the server
                // messages.
                for (int i = 0; i < newMessages.Count; i++)
                {
                    if (i < NewsMessages.Count)
                    {
                        var current = NewsMessages[i];
                        var updated = newMessages[i];

                        if (current.Status == SubscriptionStatusKey)
                            NewsMessages.Insert(i, updated);
                        else if (current.Status != updated.Status || current.MessageText != updated.MessageText)
                        {
                            NewsMessages[i] = updated;
                        }
                    }
                    else
                    {
                        NewsMessages.Add(newMessages[i]);
                    }
                }

                // Prefers the informational version, then the assembly version, then "unknown".
                var assembly = Assembly.GetEntryAssembly()!;
                var infoVersion = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
                                  ?? assembly.GetName().Version?.ToString()
                                  ?? "unknown";

                // For example "1.4.0+abc" becomes "1.4.0", so it can be compared with the server's
                // AppVersion.
                var appVersion = infoVersion.Split('+')[0]; // отрезаем Git Hash и другое

                var serverVersion = AppInfo?.AppVersion;

                // A plain string comparison: any difference, including a server version older than
                // the local one, shows the button; a missing server version hides it.
                AppStateTracker.Instance.ShouldShowUpdateButton = !string.IsNullOrEmpty(serverVersion) && serverVersion != appVersion;

                // The returned task is not awaited; Notify handles its own errors.
                Notify("sys_news", "parsed");

                // Returns the parsed list, not the merged collection, so the subscription entry is
                // never part of it. On failure the caller gets (null, empty list) while the held
                // state stays as it was.
                return (AppInfo, newMessages);
            }
            catch (Exception ex)
            {
                await _slackLogger.LogAsync("Error on parsing json: " + ex.Message);
                return (null, new List<NewsMessage>());
            }
        }

        public async Task AddSubscriptionMessageAsync()
        {
            try
            {
                // Adds at most one subscription entry, appended at the end, and notifies only when
                // it was actually added.
                if (!NewsMessages.Any(m => m.Status == SubscriptionStatusKey))
                {
                    var newMessage = new NewsMessage
                    {
                        Status = SubscriptionStatusKey,
                        MessageText = SubscriptionMessageText
                    };
                    NewsMessages.Add(newMessage);

                    Notify("sys_news", "added", 30);
                }
            }
            catch (Exception ex)
            {
                await _slackLogger.LogAsync("AddSubscriptionMessageAsync error: " + ex.Message);
            }
        }

        public async Task RemoveSubscriptionMessageAsync()
        {
            try
            {
                // Matches are copied to a list first so the collection isn't changed while the
                // Where is still enumerating it.
                var toRemove = NewsMessages.Where(m => m.Status == SubscriptionStatusKey).ToList();
                foreach (var msg in toRemove)
                {
                    NewsMessages.Remove(msg);
                }

                if (toRemove.Count > 0)
                {
                    Notify("sys_news", "removed", 30);
                }
            }
            catch (Exception ex)
            {
                await _slackLogger.LogAsync("RemoveSubscriptionMessageAsync error: " + ex.Message);
            }
        }

        public async Task Notify(string key, string message, int duration = 30)
        {
            try
            {
                // The key isn't used for filtering: NotifySubscribers passes the message to every
                // registered callback.
                NotifySubscribers(key, message);
            }
            catch (Exception ex)
            {
                await _slackLogger.LogAsync("SystemNewsMessagesService: " + ex.Message);
            }
        }

        public async void Subscribe(string key, Action<object?> callback)
        {
            try
            {
                _callbacks[key] = callback;
            }
            catch (Exception ex)
            {
                await _slackLogger.LogAsync("SystemNewsMessagesService Error on subscribe async: " + ex.Message);
            }
        }

        /// <summary>
        /// An unknown key is ignored.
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
                await _slackLogger.LogAsync("SystemNewsMessagesService Error on unsubscribe async: " + ex.Message);
            }
        }

        public async void NotifySubscribers(string key, object data)
        {
            try
            {
                // Callbacks run in dictionary order on the caller's thread; if one throws, the
                // ones after it are skipped and the error is logged.
                foreach (var callback in _callbacks.Values)
                {
                    callback(data);
                }
            }
            catch (Exception ex)
            {
                await _slackLogger.LogAsync("SystemNewsMessagesService Error on notify subscribers async: " + ex.Message);
            }
        }
    }
}
