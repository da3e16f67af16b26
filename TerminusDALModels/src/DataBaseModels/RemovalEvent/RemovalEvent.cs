/*
 * Stored record of a removal in a chat, made by a user, with its event type, the time it occurred
 * and a long Version number.
 */
using System;
using System.ComponentModel.DataAnnotations;
using Terminus.DAL.Models.DataBaseModels.Enums;

namespace Terminus.DAL.Models.DataBaseModels.RemovalEvent;

public class RemovalEvent
{
    public Guid Id { get; set; }          

    public Guid ChatId { get; set; }
    public Guid? MessageId { get; set; }        // может быть null

    public RemovalEventType EventType { get; set; }
    public Guid UserId { get; set; }

    public DateTime OccurredAt { get; set; }
    public long Version { get; set; }
}
