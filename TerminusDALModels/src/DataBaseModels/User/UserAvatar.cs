/*
 * Avatar image as Base64 text, tied to a user; UploadedAt defaults to the UTC time at which the
 * object is created.
 */
using System.ComponentModel.DataAnnotations;

namespace Terminus.DAL.Models.DataBaseModels.User;

public class UserAvatar
{
    [Key]
    public Guid Id { get; set; }
    public Guid? UserId { get; set; }
    public virtual UserModel User { get; set; }
    public string Base64Image { get; set; } = string.Empty;
    public DateTime? UploadedAt { get; set; } = DateTime.UtcNow;
}
