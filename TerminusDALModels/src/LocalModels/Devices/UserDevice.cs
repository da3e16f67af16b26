/*
 * Describes one device: its push and VoIP tokens, notification and device platforms, an optional
 * name, a UniqueId, its last login time, and two user lists that are not mapped.
 */
using Terminus.DAL.Models.App.Enums;
using Terminus.DAL.Models.DataBaseModels;
using Terminus.DAL.Models.DataBaseModels.Enums;
using Terminus.DAL.Models.LocalModels.User;
using System.ComponentModel.DataAnnotations.Schema;

namespace Terminus.DAL.Models.LocalModels.Devices
{
    public class UserDevice
    {
        public string DeviceId { get; set; }

        public string? FCMToken { get; set; }
        public NotificationPlatform FCMPlatform { get; set; }

        public string? VoIPToken { get; set; }

        public DevicePlatforms? DevicePlatform { get; set; } = null;

        public string? DeviceName { get; set; } = null;

        /// <summary>
        /// NotMapped excludes this list from schema mapping; with no setter, callers fill the
        /// initialized list in place.
        /// </summary>
        [NotMapped]
        public virtual List<UserDTO> Users { get; } = new ();

        public string UniqueId { get; set; } = null;


        [NotMapped]
        public virtual List<UserModel> RealUsers { get; set; } = new();

        /// <summary>
        /// Defaults to the UTC time at which the instance is constructed.
        /// </summary>
        public DateTime LastLogin { get; set; } = DateTime.UtcNow;

    }
}
