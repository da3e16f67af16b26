/*
 * Logout request naming the device, or null for none.
 */
namespace Terminus.DAL.Models.LocalModels.Authentication
{
    public class LogoutModel
    {
        public string? DeviceId { get; set; }
    }
}
