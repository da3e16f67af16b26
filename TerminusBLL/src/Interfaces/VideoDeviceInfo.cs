/*
 * A camera as IDeviceService lists it: its id, the name shown in the pickers, and whether it is
 * the default one.
 */
namespace Terminus.BLL.Interfaces {
    public class VideoDeviceInfo {
        public string Id { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public bool IsDefault { get; set; }
    }
}
