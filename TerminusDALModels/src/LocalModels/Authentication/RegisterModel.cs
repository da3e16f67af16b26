/*
 * Registration request with the same optional device and push fields as login, plus a full name
 * and an optional key pair. Required takes effect only when the model is run through data
 * annotation validation. DataType.Password is a display hint, not a check.
 */
using System.ComponentModel.DataAnnotations;

namespace Terminus.DAL.Models.LocalModels.Authentication
{
    public class RegisterModel
    {
        [Required]
        public string UserName { get; set; }

        [Required]
        [DataType(DataType.Password)]
        public string Password { get; set; }

        public string FullName { get; set; }

        public string? PublicKey { get; set; }
        public string? PrivateKey { get; set; }
        public string? DeviceId { get; set; }
        public string? FCMToken { get; set; }
        public string? FCMPlatform { get; set; }
        public string? APNsToken { get; set; }
        public string? VoIPToken { get; set; }
        public string? DevicePlatform { get; set; }
        public string? DeviceName { get; set; }
    }
}
