/*
 * Stored user with an id, names, culture, role and key pair, plus optional one-to-one links to a
 * subscription and an avatar. New instances start with culture en-US and the User role. Both
 * fields are nullable, so stored rows may still hold null.
 */
using System;
using Terminus.DAL.Models.DataBaseModels.Enums;
using System.ComponentModel.DataAnnotations;
using Terminus.DAL.Models.DataBaseModels.Subscriptions;
using Terminus.DAL.Models.DataBaseModels.User;

namespace Terminus.DAL.Models.DataBaseModels;

public class UserModel
{
    [Key]
    public Guid Id { get; set; }

    public string? UserName { get; set; }

    public virtual Subscription? Subscription { get; set; }
    public virtual UserAvatar? Avatar { get; set; }

    public string? FullName { get; set; }
    public string? SelectedCulture { get; set; } = "en-US";
    public UserRole? Role { get; set; } = UserRole.User;
    public string? PublicKey { get; set; }
    public string? PrivateKey { get; set; }
}
