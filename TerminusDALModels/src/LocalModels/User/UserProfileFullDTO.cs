/*
 * Carries a profile name and Base64 avatar with an optional user id and upload time; UploadedAt is
 * set to the current UTC time when the object is created, and any value assigned later replaces
 * it.
 */
using System;

namespace Terminus.DAL.Models.LocalModels.User
{
    public class UserProfileFullDTO
    {
        public string FullName { get; set; }

        // Аватар в Base64
        public string AvatarBase64 { get; set; }

        // Для сетевой передачи
        public Guid? UserId { get; set; }

        // Только для удобства, обычно заполняется на сервере
        public DateTime? UploadedAt { get; set; } = DateTime.UtcNow;
    }
}
