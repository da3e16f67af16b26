/*
 * Fetches the private chat variations for a chat id from the multi-device API through
 * SendRequestAsyncWithJWT and wraps the list in a TeldevikResult. Any exception is logged to Slack
 * with the chat id and turned into a result that carries a fixed error message. Callers therefore
 * get no exception from this method.
 */
using Terminus.BLL.Interfaces;
using Terminus.DAL.Models.DataBaseModels.Chats.PrivateChat;
using Terminus.DAL.Models.LocalModels.Chats.PrivateChat;
using Terminus.Settings.Settings;
using Teldevik.Infrastructure;

namespace Terminus.BLL.Services.MultiDeviceChatInterpretations
{
    /// <summary>
    /// Service for managing multi-device chat variations.
    /// </summary>
    public class MultiDeviceChatVariationsService : IMultiDeviceChatVariationsService
    {
        private readonly IApiService _apiService;
        private readonly ISlackLogger _slackLogger;


        /// <summary>
        /// Constructor for MultiDeviceChatVariationsService.
        /// </summary>
        /// <param name="apiService">The API service.</param>
        /// <param name="slackLogger">The Slack logger.</param>
        public MultiDeviceChatVariationsService(IApiService apiService, ISlackLogger slackLogger)
        {
            _apiService = apiService;
            _slackLogger = slackLogger;    
        }

        /// <inheritdoc/>
        public async Task<TeldevikResult<List<PrivateChatVariation>>> GetVariations(Guid chatId)
        {    
            try
            {
                var model = new ChatVariationsRequest
                {
                    ChatId = chatId,
                };

                // The URL is API_MULTIDEVICE with "GetCurrentChatVariations" appended directly,
                // with no separator added.
                var result = await _apiService
                    .SendRequestAsyncWithJWT<ChatVariationsRequest, List<PrivateChatVariation>>(
                        GlobalSettings.Instance.API_MULTIDEVICE + "GetCurrentChatVariations", model);

                return new TeldevikResult<List<PrivateChatVariation>>(result);
            }
            catch (Exception ex)
            {
                // The log records the chat id, and the returned result carries a fixed message
                // rather than the exception text.
                await _slackLogger.LogAsync($"Failed to get multi-device chat variations for chatId: {chatId}");
                return new TeldevikResult<List<PrivateChatVariation>>("An error occurred while fetching chat variations.");
            }
        }
    }
}
