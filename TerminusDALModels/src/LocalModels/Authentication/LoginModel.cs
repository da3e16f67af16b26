/*
 * Login request: the credentials, plus an optional device id, name and platform and optional FCM,
 * APNs and VoIP push tokens, each left null when the device sends none.
 */
namespace Terminus.DAL.Models.LocalModels.Authentication
{
    public class LoginModel
    {
        public string Username { get; set; }
        public string Password { get; set; }
        public string? DeviceId { get; set; }
        public string? FCMToken { get; set; }
        public string? FCMPlatform { get; set; }
        public string? APNsToken { get; set; }
        public string? VoIPToken { get; set; }
        public string? DevicePlatform { get; set; }
        public string? DeviceName { get; set; }
        
    }
}
