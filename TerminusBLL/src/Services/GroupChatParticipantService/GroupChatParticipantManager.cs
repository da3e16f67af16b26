/*
 * Creates a group chat participant or, when a participant with the same Id already exists,
 * overwrites only its Role. Each call opens its own short-lived AppDbContext from the factory,
 * finds the participant and, for a new one, the user by RealUserId, then saves once. Any failure
 * is sent to the Slack logger and rethrown to the caller.
 */
using Microsoft.EntityFrameworkCore;
using Terminus.BLL.Interfaces;
using Terminus.DAL;
using Terminus.DAL.Models.DataBaseModels.Chats.GroupChats;

namespace Terminus.BLL.Services.GroupChatParticipantService
{
    /// <summary>
    /// Manages group chat participants.
    /// </summary>
    public class GroupChatParticipantManager : IGroupChatParticipantManager
    {
        /// <summary>
        /// Supplies a fresh context for each call, so tracked entities are never shared between
        /// calls.
        /// </summary>
        private readonly IDbContextFactory<AppDbContext> _dbFactory;
        private readonly ISlackLogger _slackLogger;

        public GroupChatParticipantManager(IDbContextFactory<AppDbContext> dbFactory, ISlackLogger slackLogger)
        {
            _dbFactory = dbFactory;
            _slackLogger = slackLogger;
        }


        /// <inheritdoc/>
        public async Task CreateParticipant(GroupChatParticipantUser model)
        {
            using (var _dbContext = await _dbFactory.CreateDbContextAsync())
            {
                // The null check runs inside the using block, so the context is still disposed
                // when it throws.
                if (model == null)
                {
                    throw new ArgumentNullException(nameof(model), "The participant model cannot be null.");
                }

                try
                {
                    // Check if the participant already exists
                    var existingParticipant = await _dbContext.GroupChatParticipants.FindAsync(model.Id);

                    // An existing row keeps its RealUserId and ChatId; only Role is copied over
                    // from the model.
                    if (existingParticipant != null)
                    {
                        // Update the existing participant instead of adding a new one
                        existingParticipant.Role = model.Role;
                        _dbContext.GroupChatParticipants.Update(existingParticipant);
                    }
                    else
                    {
                        // Create a new participant
                        var newParticipant = new GroupChatParticipantUser
                        {
                            Id = model.Id,
                            Role = model.Role,
                            RealUserId = model.RealUserId,
                            ChatId = model.ChatId,
                        };

                        // Fetch user by RealUserId
                        var user = await _dbContext.Users.FindAsync(model.RealUserId.Value);

                        // RealUserId.Value above throws if RealUserId is null, and the catch
                        // handles it. A missing user leaves User unset, and the participant is
                        // still added with just RealUserId.
                        if (user != null)
                        {
                            newParticipant.User = user; // Map the user to the participant
                        }

                        await _dbContext.GroupChatParticipants.AddAsync(newParticipant);
                    }

                    // Save changes to the database
                    await _dbContext.SaveChangesAsync();
                }
                catch (Exception ex)
                {
                    // Only the message text is logged; the bare throw below keeps the original
                    // exception and stack trace for the caller.
                    await _slackLogger.LogAsync("Error creating participant: " + ex.Message + ".");
                    throw; // Re-throw the exception after logging
                }
            }
        }

    }
}
