/*
 * Login result that pairs the user record with its token.
 */
using Terminus.DAL.Models.DataBaseModels;

namespace Terminus.DAL.Models.LocalModels.Authentication
{
    public class AuthData
    {
        public UserModel User {  get; set; }
        public string Token { get; set; }
    }
}
