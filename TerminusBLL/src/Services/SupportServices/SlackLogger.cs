/*
 * Sends client log messages to the application's log API through IApiService, each wrapped in an
 * AppLogDTO. The constructor reads the webhook setting and only prints to the console whether it
 * is set.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Terminus.BLL.Interfaces;
using Terminus.DAL.Models.LocalModels.Logs;
using Terminus.Settings.Settings;

namespace Terminus.BLL.Services.SupportServices
{
    public class SlackLogger : ISlackLogger
    {
        private readonly string _webhookUrl;
        private readonly IApiService _apiService;

        public SlackLogger(IApiService apiService)
        {
            _webhookUrl = GlobalSettings.Instance.SLACK_WEBHOOK;

            Console.WriteLine("Slack webhook:" + (string.IsNullOrEmpty(_webhookUrl) ? "not set" : "set"));
            _apiService = apiService;
        }

        /// <summary>
        /// Every message is recorded at Error level with Client as its place and no stack trace.
        /// Send failures are only written to the console and not rethrown, so callers can log from
        /// inside their own catch blocks without raising a second exception.
        /// </summary>
        public async Task LogAsync(string message)
        {
            await Task.Run(async () =>
            {
                try
                {
                    var sendLog = new AppLogDTO
                    {
                        Message = message,
                        Level = DAL.Models.DataBaseModels.Enums.LogLevel.Error,
                        Place = DAL.Models.DataBaseModels.Enums.LogPlace.Client,
                        StackTrace = null
                    };

                    // The response DTO is discarded; only delivery of the request matters here.
                    await _apiService.SendRequestAsyncWithJWT<AppLogDTO, AppLogDTO>(GlobalSettings.Instance.API_LOGS + @"Create", sendLog);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Error while sending log to Terminus: " + ex.Message);
                }
            });
        }
    }
}
