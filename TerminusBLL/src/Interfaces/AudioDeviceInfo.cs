/*
 * An audio input or output device as IDeviceService lists it: its id, the name shown in the
 * pickers, and whether it is the system's default.
 */
namespace Terminus.BLL.Interfaces {
    public class AudioDeviceInfo {
        public string Id { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public bool IsDefault { get; set; }
    }
}
