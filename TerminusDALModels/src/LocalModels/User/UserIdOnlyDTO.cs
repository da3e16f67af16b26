/*
 * Wraps a single user id so it can be sent as an object.
 */
using System;

namespace Terminus.DAL.Models.LocalModels.User
{
    public class UserIdOnlyDTO
    {
        public Guid Id { get; set; }
    }
}
