/*
 * Declares fetching the list of private chat variations for one chat id, wrapped in a
 * TeldevikResult.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Terminus.DAL.Models.DataBaseModels.Chats.PrivateChat;
using Teldevik.Infrastructure;

namespace Terminus.BLL.Interfaces
{
    public interface IMultiDeviceChatVariationsService
    {
        Task<TeldevikResult<List<PrivateChatVariation>>> GetVariations(Guid chatId);
    }
}
