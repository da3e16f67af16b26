/*
 * Carries one string UniqueId value, with no other fields or behavior.
 */
namespace Terminus.DAL.Models.LocalModels.Devices
{
    public class UserDeletedDeviceDTO
    {
        public string UniqueId { get; set; }
    }
}
