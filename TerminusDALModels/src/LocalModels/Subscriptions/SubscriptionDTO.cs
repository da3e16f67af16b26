/*
 * Flat copy of a stored Subscription's status, device and active period, built empty for
 * deserialization or from the entity; the user link and the Created, Updated and Deleted dates are
 * not copied.
 */
using Terminus.DAL.Models.DataBaseModels.Enums;
using System;
using Terminus.DAL.Models.DataBaseModels.Subscriptions;

namespace Terminus.DAL.Models.LocalModels.Subscriptions
{
    public class SubscriptionDTO
    {
        public Guid Id { get; set; }

        public SubStatus SubStatus { get; set; }

        public string DeviceId { get; set; }

        public DateTime SubscribedOn { get; set; }
        public DateTime SubscribedUntil { get; set; }

        public SubscriptionDTO()
        {

        }

        public SubscriptionDTO(Subscription sub)
        {
            // A null source yields an object with all defaults, such as Guid.Empty and
            // DateTime.MinValue.
            if (sub == null) return;
            Id = sub.Id;
            SubStatus = sub.SubStatus;
            DeviceId = sub.DeviceId;
            SubscribedOn = sub.SubscribedOn;
            SubscribedUntil = sub.SubscribedUntil;
        }
    }
}
