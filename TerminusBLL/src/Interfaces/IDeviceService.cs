/*
 * Declares device choice for audio input, audio output and video. For each kind a caller can list
 * devices, set one by id and read the current id back.
 */
namespace Terminus.BLL.Interfaces {
    public interface IDeviceService {

        Task<IList<AudioDeviceInfo>> GetAudioInputDevicesAsync();
        Task<IList<AudioDeviceInfo>> GetAudioOutputDevicesAsync();
        Task<IList<VideoDeviceInfo>> GetVideoDevicesAsync();

        Task SetCurrentAudioInputAsync(string deviceId);
        Task SetCurrentAudioOutputAsync(string deviceId);
        Task SetCurrentVideoDeviceAsync(string deviceId);

        /// <summary>
        /// These getters are synchronous, unlike the setters, so callers read the current id
        /// without awaiting.
        /// </summary>
        string GetCurrentAudioInput();
        string GetCurrentAudioOutput();
        string GetCurrentVideoDevice();

        /// <summary>The device last chosen through the setters, as listed now; null when none is chosen or it is gone.</summary>
        Task<AudioDeviceInfo?> GetLastSelectedAudioInputAsync();
        Task<AudioDeviceInfo?> GetLastSelectedAudioOutputAsync();
        Task<VideoDeviceInfo?> GetLastSelectedDeviceAsync();
    }
}
