/*
 * Holds a signed-in session's token together with the device's name, platform and
 * push-notification tokens, as plain settable properties with no logic.
 */
namespace Terminus.DAL.Models.LocalModels.User
{
    public class AuthenticatedUser
    {
        public string JwtToken { get; set; }
        public string DeviceId { get; set; }
        public string FCMPlatform { get; set; }
        public string FCMToken { get; set; }
        public string DeviceName { get; set; }
        public string DevicePlatform { get; set; }
        public string VoIPToken { get; set; }
        public string APNsToken { get; set; }
    }
}
