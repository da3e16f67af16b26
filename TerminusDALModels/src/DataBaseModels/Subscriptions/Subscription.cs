/*
 * Stored subscription with a status, a device, the period from SubscribedOn to SubscribedUntil and
 * nullable audit dates, linked to at most one user through UserId. SubscriptionDTO copies only the
 * status, device and period.
 */
using Terminus.DAL.Models.DataBaseModels.Enums;
using System;
using System.ComponentModel.DataAnnotations;

namespace Terminus.DAL.Models.DataBaseModels.Subscriptions
{
    public class Subscription
    {
        public Guid Id { get; set; }

        public Guid? UserId { get; set; }
        public virtual UserModel? User { get; set; }

        public SubStatus SubStatus { get; set; }

        public string? DeviceId { get; set; }

        public DateTime SubscribedOn { get; set; }
        public DateTime SubscribedUntil { get; set; }
        public DateTime? Created { get; set; }
        public DateTime? Updated { get; set; }
        public DateTime? Deleted { get; set; }
    }
}
