/*
 * Pairs a user's id and full name with an avatar held as Base64 text.
 */
using System;

namespace Terminus.DAL.Models.LocalModels.User
{
    public class UserProfileDTO
    {
        public Guid Id { get; set; }

        public string FullName { get; set; }

        // Base64 PNG аватара
        public string AvatarBase64 { get; set; }
    }
}
