/*
 * Carries one optional device id.
 */
namespace Terminus.DAL.Models.LocalModels.Authentication
{
    public class UserDataDTO
    {
        public string? DeviceId { get; set; }
    }
}
