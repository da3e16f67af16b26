using Terminus.BLL.Interfaces;
using Windows.Devices.Enumeration;
using Windows.Media.Devices;

namespace Terminus.Platforms.Windows;

public class WindowsDeviceService : IDeviceService
{
    private string? _currentAudioInputId;
    private string? _currentAudioOutputId;
    private string? _currentVideoDeviceId;

    /// <summary>
    /// Возвращает список устройств захвата звука (микрофонов).
    /// </summary>
    public async Task<IList<AudioDeviceInfo>> GetAudioInputDevicesAsync()
    {
        // Класс AudioCapture — микрофоны и т. д.
        var devices = await DeviceInformation.FindAllAsync(DeviceClass.AudioCapture);

        // ID устройства по умолчанию для коммуникаций
        var defaultId = MediaDevice.GetDefaultAudioCaptureId(AudioDeviceRole.Communications);

        return devices
            .Select(d => new AudioDeviceInfo
            {
                Id        = d.Id,
                Name      = d.Name,
                IsDefault = d.Id == defaultId
            })
            .ToList();
    }

    /// <summary>
    /// Возвращает список устройств воспроизведения звука (наушники/колонки).
    /// </summary>
    public async Task<IList<AudioDeviceInfo>> GetAudioOutputDevicesAsync()
    {
        var devices = await DeviceInformation.FindAllAsync(DeviceClass.AudioRender);

        var defaultId = MediaDevice.GetDefaultAudioRenderId(AudioDeviceRole.Communications);

        return devices
            .Select(d => new AudioDeviceInfo { Id = d.Id, Name = d.Name, IsDefault = d.Id == defaultId })
            .ToList();
    }

    /// <summary>
    /// Возвращает список видеокамер (в том числе виртуальных).
    /// </summary>
    public async Task<IList<VideoDeviceInfo>> GetVideoDevicesAsync()
    {
        var devices = await DeviceInformation.FindAllAsync(DeviceClass.VideoCapture);

        // Для простоты считаем, что «основная камера» — первая в списке
        var firstId = devices.FirstOrDefault()?.Id;

        return devices
            .Select(d => new VideoDeviceInfo
            {
                Id        = d.Id,
                Name      = d.Name,
                IsDefault = d.Id == firstId
            })
            .ToList();
    }

    /// <summary>
    /// Запоминает выбор пользователя для входного аудио-девайса.
    /// </summary>
    public Task SetCurrentAudioInputAsync(string deviceId)
    {
        _currentAudioInputId = deviceId;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Запоминает выбор пользователя для выходного аудио-девайса.
    /// </summary>
    public Task SetCurrentAudioOutputAsync(string deviceId)
    {
        _currentAudioOutputId = deviceId;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Запоминает выбор пользователя для видеокамеры.
    /// </summary>
    public Task SetCurrentVideoDeviceAsync(string deviceId)
    {
        _currentVideoDeviceId = deviceId;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Текущее выбранное устройство входного звука (микрофон).
    /// </summary>
    public string? GetCurrentAudioInput()
    {
        return _currentAudioInputId;
    }

    /// <summary>
    /// Текущее выбранное устройство выходного звука.
    /// </summary>
    public string? GetCurrentAudioOutput()
    {
        return _currentAudioOutputId;
    }

    /// <summary>
    /// Текущее выбранное видеоустройство.
    /// </summary>
    public string? GetCurrentVideoDevice()
    {
        return _currentVideoDeviceId;
    }

    public async Task<AudioDeviceInfo?> GetLastSelectedAudioInputAsync() => (await GetAudioInputDevicesAsync()).FirstOrDefault(d => d.Id == _currentAudioInputId);
    public async Task<AudioDeviceInfo?> GetLastSelectedAudioOutputAsync() => (await GetAudioOutputDevicesAsync()).FirstOrDefault(d => d.Id == _currentAudioOutputId);
    public async Task<VideoDeviceInfo?> GetLastSelectedDeviceAsync() => (await GetVideoDevicesAsync()).FirstOrDefault(d => d.Id == _currentVideoDeviceId);
}
