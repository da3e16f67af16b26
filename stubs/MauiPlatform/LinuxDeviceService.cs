// Stand-in for the platform's device service (IDeviceService; Windows has WindowsDeviceService):
// this machine has no microphone, speaker or camera to list, so the lists are empty; a choice
// made by id is kept in memory and read back, as the Windows one does.
using Terminus.BLL.Interfaces;

namespace Terminus.Stubs;

public class LinuxDeviceService : IDeviceService
{
    string? _audioInputId;
    string? _audioOutputId;
    string? _videoDeviceId;

    public Task<IList<AudioDeviceInfo>> GetAudioInputDevicesAsync() => Task.FromResult<IList<AudioDeviceInfo>>(new List<AudioDeviceInfo>());
    public Task<IList<AudioDeviceInfo>> GetAudioOutputDevicesAsync() => Task.FromResult<IList<AudioDeviceInfo>>(new List<AudioDeviceInfo>());
    public Task<IList<VideoDeviceInfo>> GetVideoDevicesAsync() => Task.FromResult<IList<VideoDeviceInfo>>(new List<VideoDeviceInfo>());

    public Task SetCurrentAudioInputAsync(string deviceId) { _audioInputId = deviceId; return Task.CompletedTask; }
    public Task SetCurrentAudioOutputAsync(string deviceId) { _audioOutputId = deviceId; return Task.CompletedTask; }
    public Task SetCurrentVideoDeviceAsync(string deviceId) { _videoDeviceId = deviceId; return Task.CompletedTask; }

    public string GetCurrentAudioInput() => _audioInputId;
    public string GetCurrentAudioOutput() => _audioOutputId;
    public string GetCurrentVideoDevice() => _videoDeviceId;

    public async Task<AudioDeviceInfo?> GetLastSelectedAudioInputAsync() => (await GetAudioInputDevicesAsync()).FirstOrDefault(d => d.Id == _audioInputId);
    public async Task<AudioDeviceInfo?> GetLastSelectedAudioOutputAsync() => (await GetAudioOutputDevicesAsync()).FirstOrDefault(d => d.Id == _audioOutputId);
    public async Task<VideoDeviceInfo?> GetLastSelectedDeviceAsync() => (await GetVideoDevicesAsync()).FirstOrDefault(d => d.Id == _videoDeviceId);
}
