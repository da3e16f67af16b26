/*
 * Stores and reads removal events through a fresh EF Core context per call, ordering them by an
 * integer Version. CreateEvent records an event for the current user with the next Version after
 * the largest stored one. The Get methods look up an event by id or take the newest event overall
 * or per chat, and SaveEventsIfNewAsync bulk-inserts events whose ids are not stored yet. Every
 * method returns a TeldevikResult holding the entity, a message for the not-found cases, or the
 * caught exception after logging it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Terminus.BLL.Interfaces;
using Terminus.DAL;
using Terminus.DAL.Models.DataBaseModels;
using Terminus.DAL.Models.DataBaseModels.RemovalEvent;
using Teldevik.Infrastructure;

namespace Terminus.BLL.Services.RemovalService
{
    public class RemovalService: IRemovalService
    {
        private readonly ISlackLogger _slackLogger;
        private readonly IDbContextFactory<AppDbContext> _dbFactory;

        public RemovalService(ISlackLogger slackLogger, IDbContextFactory<AppDbContext> dbFactory)
        {
            _slackLogger = slackLogger;
            _dbFactory = dbFactory;
        }

        public async Task<TeldevikResult<RemovalEvent>> CreateEvent(Guid chatId, Guid? messageId, Terminus.DAL.Models.DataBaseModels.Enums.RemovalEventType eventType)
        {
            try
            {
                // Each call creates and disposes its own context, so no tracked entities survive
                // between calls.
                using var _dbContext = await _dbFactory.CreateDbContextAsync();
                // If no user row matches this id, me is null and reading me.Id throws, which ends
                // in the catch as an exception result.
                var me = await _dbContext.Users.FindAsync(Settings.Settings.UserSettings.Instance.CURRENT_USER_ID.Value);

                // Version is one more than the highest stored Version, so if that is 7 the new
                // event gets 8. With an empty table FirstOrDefaultAsync yields 0, so the first
                // event gets 1. OccurredAt is set in UTC.
                var newevent = new RemovalEvent
                {
                    Id = Guid.NewGuid(),
                    ChatId = chatId,
                    MessageId = messageId,
                    EventType = eventType,
                    UserId = me.Id,

                    OccurredAt = DateTime.UtcNow,
                    Version = await _dbContext.RemovalEvents
                        .AsNoTracking()
                        .OrderByDescending(x => x.Version)
                        .Select(x => x.Version)
                        .FirstOrDefaultAsync() + 1
                };

                // The event is only persisted by SaveChangesAsync; an exception there is returned
                // as a failed result and nothing is saved.
                await _dbContext.RemovalEvents.AddAsync(newevent);
                await _dbContext.SaveChangesAsync();
                return new TeldevikResult<RemovalEvent>(newevent);
            }
            catch (Exception ex)
            {
                await _slackLogger.LogAsync("Error on event creation" + ex.Message);
                return new TeldevikResult<RemovalEvent>(ex);
            }
            
        }

        public async Task<TeldevikResult<RemovalEvent>> DeleteEvent(Guid eventId)
        {
            try
            {
                using var _dbContext = await _dbFactory.CreateDbContextAsync();
                // The entity is loaded tracked so Remove can delete it by key, and a missing id
                // returns a message result instead of an exception.
                var extEvent = await _dbContext.RemovalEvents.FirstOrDefaultAsync(x => x.Id == eventId);
                if (extEvent == null)
                {
                    _slackLogger.LogAsync("Event not found");
                    return new TeldevikResult<RemovalEvent>("Event not found");
                }

                _dbContext.RemovalEvents.Remove(extEvent);
                await _dbContext.SaveChangesAsync();
                return new TeldevikResult<RemovalEvent>(extEvent);
            }
            catch (Exception ex)
            {
                await _slackLogger.LogAsync("Error on event creation" + ex.Message);
                return new TeldevikResult<RemovalEvent>(ex);
            }
        }
        public async Task<TeldevikResult<RemovalEvent>> GetEventById(Guid eventId)
        {
            try
            {
                using var _dbContext = await _dbFactory.CreateDbContextAsync();
                // A missing id gives the "Event not found" message result, while database errors
                // give an exception result.
                var we = await _dbContext.RemovalEvents.FirstOrDefaultAsync(x => x.Id == eventId);
                if (we == null)
                {
                    _slackLogger.LogAsync("Event not found");
                    return new TeldevikResult<RemovalEvent>("Event not found");
                }

                return new TeldevikResult<RemovalEvent>(we);
            }
            catch (Exception ex)
            {
                await _slackLogger.LogAsync("Error on event creation" + ex.Message);
                return new TeldevikResult<RemovalEvent>(ex);
            }
        }

        public async Task<TeldevikResult<RemovalEvent>> GetLastEvent()
        {
            try
            {
                await using var _dbContext = await _dbFactory.CreateDbContextAsync();

                // Newest means highest Version, and among events sharing a Version the later
                // OccurredAt wins. An empty table yields a message result, not an exception.
                var last = await _dbContext.RemovalEvents
                    .AsNoTracking()
                    .OrderByDescending(e => e.Version)
                    .ThenByDescending(e => e.OccurredAt) // optional tiebreaker
                    .FirstOrDefaultAsync();

                if (last == null)
                {
                    await _slackLogger.LogAsync("GetLastEvent: no events found");
                    return new TeldevikResult<RemovalEvent>("No events found");
                }

                return new TeldevikResult<RemovalEvent>(last);
            }
            catch (Exception ex)
            {
                await _slackLogger.LogAsync("Error GetLastEvent: " + ex.Message);
                return new TeldevikResult<RemovalEvent>(ex);
            }
        }
        public async Task<TeldevikResult<RemovalEvent>> GetLastEventByChat(Guid chatId)
        {
            try
            {
                await using var _dbContext = await _dbFactory.CreateDbContextAsync();

                // Same ordering as GetLastEvent, restricted to one chat before sorting.
                var last = await _dbContext.RemovalEvents
                    .AsNoTracking()
                    .Where(e => e.ChatId == chatId)
                    .OrderByDescending(e => e.Version)
                    .ThenByDescending(e => e.OccurredAt)
                    .FirstOrDefaultAsync();

                if (last == null)
                {
                    await _slackLogger.LogAsync($"GetLastEventByChat: no events for chat {chatId}");
                    return new TeldevikResult<RemovalEvent>("No events for this chat");
                }

                return new TeldevikResult<RemovalEvent>(last);
            }
            catch (Exception ex)
            {
                await _slackLogger.LogAsync("Error GetLastEventByChat: " + ex.Message);
                return new TeldevikResult<RemovalEvent>(ex);
            }
        }

        /// <summary>
        /// Saves events that don’t exist by Id. Returns the inserted ones.
        /// </summary>
        public async Task<TeldevikResult<List<RemovalEvent>>> SaveEventsIfNewAsync(
            List<RemovalEvent> incoming,
            bool autoFillMissingVersion = false,
            CancellationToken ct = default)
        {
            try
            {
                // defensive: materialize to List
                var dbEvents = incoming?.ToList() ?? new List<RemovalEvent>();
                // A null list is treated as empty, and an empty input returns a successful result
                // with an empty list without opening a context.
                if (dbEvents.Count == 0)
                    return new TeldevikResult<List<RemovalEvent>>(new List<RemovalEvent>());

                await using var db = await _dbFactory.CreateDbContextAsync();

                // 1) Extract incoming Ids and check which already exist
                var incomingIds = dbEvents.Select(e => e.Id).ToList();
                // Only the ids already stored are fetched, because the list's Contains is
                // translated to SQL and filtered in the database.
                var existingIds = await db.RemovalEvents
                    .Where(x => incomingIds.Contains(x.Id))
                    .Select(x => x.Id)
                    .ToListAsync(ct);

                // 2) Filter out those that already exist
                var fresh = dbEvents
                    .Where(e => !existingIds.Contains(e.Id))
                    .ToList();

                // Two incoming events with the same new Id both pass the filter, and EF Core then
                // refuses to track both in AddRangeAsync, so the call fails with an exception
                // result. When every incoming id already exists, the result is an empty list.
                if (fresh.Count == 0)
                    return new TeldevikResult<List<RemovalEvent>>(new List<RemovalEvent>());

                // 3) Optional: fill missing Version/OccurredAt to keep your ordering rules happy
                if (autoFillMissingVersion)
                {
                    // Use a running value to avoid duplicates
                    var currentMaxVersion = await db.RemovalEvents
                        .AsNoTracking()
                        .OrderByDescending(x => x.Version)
                        .Select(x => x.Version)
                        .FirstOrDefaultAsync(ct);

                    // Events with Version 0 or below get consecutive numbers after the stored
                    // maximum, in OccurredAt order, while others keep theirs. Example: with a
                    // stored maximum of 10, fresh versions 0, 5, 0 in time order become 11, 5, 12.
                    foreach (var e in fresh.OrderBy(x => x.OccurredAt))
                    {
                        if (e.Version <= 0)
                            e.Version = ++currentMaxVersion;

                        // Events with a default OccurredAt sort first in the loop, since the
                        // ordering is computed before this assignment changes them to the current
                        // UTC time.
                        if (e.OccurredAt == default)
                            e.OccurredAt = DateTime.UtcNow;
                    }
                }

                // 4) Insert
                await db.RemovalEvents.AddRangeAsync(fresh, ct);
                // Cancellation through ct raises an exception that the catch turns into a logged
                // failure result rather than rethrowing.
                await db.SaveChangesAsync(ct);

                // Only the inserted events are returned, including any Version and OccurredAt
                // values filled in above.
                return new TeldevikResult<List<RemovalEvent>>(fresh);
            }
            catch (Exception ex)
            {
                await _slackLogger.LogAsync("SaveEventsIfNewAsync error: " + ex.Message);
                return new TeldevikResult<List<RemovalEvent>>(ex);
            }
        }
    }
}
