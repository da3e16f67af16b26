/*
 * Carries a user's identity, culture and key pair as a flat object that can be built empty or
 * copied from a stored user. The copying constructor takes the name, culture and both keys from
 * the source but leaves Role, CreatedAt and Subscription at their defaults.
 */
using System;
using System.Text.Json.Serialization;
using Terminus.DAL.Models.DataBaseModels;
using Terminus.DAL.Models.DataBaseModels.Enums;
using Terminus.DAL.Models.LocalModels.Subscriptions;

namespace Terminus.DAL.Models.LocalModels.User
{
    public class UserDTO
    {
        public Guid Id { get; set; }

        public string Username { get; set; }

        public string FullName { get; set; }

        /// <summary>
        /// Holds "en-US" only until the copying constructor overwrites it with the source's value,
        /// which may differ or be null.
        /// </summary>
        public string SelectedCulture { get; set; } = "en-US";

        public string PublicKey { get; set; }

        public string PrivateKey { get; set; }

        public UserRole? Role { get; set; }

        public DateTime CreatedAt { get; set; }

        public SubscriptionDTO Subscription { get; set; }

        /* Этот тип используется для:

        - безопасной передачи пользователя по сети

        - при аутентификации (например, когда сервер возвращает { user, jwt } только
        этот объект можно отправлять, не раскрывая Password, PrivateKeyEncrypted и т.д)*/
        public UserDTO()
        {
        }

        public UserDTO(UserModel user)
        {
            // A null source returns an object with only default values, including the "en-US"
            // culture.
            if (user == null)
            {
                return;
            }

            Id = user.Id;
            Username = user.UserName;
            FullName = user.FullName;
            SelectedCulture = user.SelectedCulture;
            PublicKey = user.PublicKey;
            PrivateKey = user.PrivateKey;
        }
    }
}
