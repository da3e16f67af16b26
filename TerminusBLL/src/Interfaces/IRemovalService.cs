/*
 * Declares creating, fetching, deleting and saving removal events for chats, with each operation
 * returning a TeldevikResult.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Terminus.DAL.Models.DataBaseModels.Chats.GroupChats;
using Terminus.DAL.Models.DataBaseModels.Enums;
using Terminus.DAL.Models.DataBaseModels.RemovalEvent;
using Teldevik.Infrastructure;

namespace Terminus.BLL.Interfaces
{
    public interface IRemovalService
    {
        /// <summary>
        /// messageId is nullable, so an event can be created without a message.
        /// </summary>
        Task<TeldevikResult<RemovalEvent>> CreateEvent(Guid chatId,
            Guid? messageId,
            RemovalEventType eventType);

        Task<TeldevikResult<RemovalEvent>> GetEventById(Guid eventId);

        Task<TeldevikResult<RemovalEvent>> DeleteEvent(Guid eventId);

        Task<TeldevikResult<RemovalEvent>> GetLastEvent();

        Task<TeldevikResult<RemovalEvent>> GetLastEventByChat(Guid chatId);

        /// <summary>
        /// Takes a batch of incoming events and returns a list in a TeldevikResult;
        /// autoFillMissingVersion defaults to false and the token defaults to none.
        /// </summary>
        Task<TeldevikResult<List<RemovalEvent>>> SaveEventsIfNewAsync(
            List<RemovalEvent> incoming,
            bool autoFillMissingVersion = false,
            CancellationToken ct = default);
    }
}
