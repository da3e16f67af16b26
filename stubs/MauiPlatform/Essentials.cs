// Stand-ins for the Essentials that a device platform supplies and plain net10.0 lacks:
// secure storage (a JSON file), the app's folders, the file picker (a set path), the launcher
// (records what it was asked to open), vibration (no motor), the display (a virtual screen) and
// connectivity (this machine's network state).
using System.Net.NetworkInformation;
using System.Text.Json;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Networking;
using Microsoft.Maui.Storage;

namespace Terminus.Stubs;

sealed class FileSecureStorage(string path) : ISecureStorage
{
    readonly Dictionary<string, string> _values = File.Exists(path)
        ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path))!
        : new();

    public Task<string?> GetAsync(string key)
    {
        lock (_values) return Task.FromResult(_values.GetValueOrDefault(key));
    }

    public Task SetAsync(string key, string value)
    {
        lock (_values) { _values[key] = value; Save(); }
        return Task.CompletedTask;
    }

    public bool Remove(string key)
    {
        lock (_values) { var removed = _values.Remove(key); Save(); return removed; }
    }

    public void RemoveAll()
    {
        lock (_values) { _values.Clear(); Save(); }
    }

    void Save() => File.WriteAllText(path, JsonSerializer.Serialize(_values));
}

sealed class FolderFileSystem(string dataDir) : IFileSystem
{
    public string CacheDirectory { get; } = Directory.CreateDirectory(Path.Combine(dataDir, "cache")).FullName;
    public string AppDataDirectory { get; } = Directory.CreateDirectory(Path.Combine(dataDir, "data")).FullName;

    // The app package is the program's own folder.
    public Task<Stream> OpenAppPackageFileAsync(string filename) =>
        Task.FromResult<Stream>(File.OpenRead(Path.Combine(AppContext.BaseDirectory, filename)));

    public Task<bool> AppPackageFileExistsAsync(string filename) =>
        Task.FromResult(File.Exists(Path.Combine(AppContext.BaseDirectory, filename)));
}

sealed class PathFilePicker : IFilePicker
{
    public Task<FileResult?> PickAsync(PickOptions? options = null) =>
        Task.FromResult(string.IsNullOrEmpty(MauiPlatform.PickedFilePath) ? null : new FileResult(MauiPlatform.PickedFilePath));

    public async Task<IEnumerable<FileResult?>> PickMultipleAsync(PickOptions? options = null) =>
        (await PickAsync(options)) is { } file ? [file] : [];
}

sealed class RecordingLauncher : ILauncher
{
    /// <summary>
    /// Every URI counts as openable here, whereas a device's launcher reports whether some app can
    /// handle it.
    /// </summary>
    public Task<bool> CanOpenAsync(Uri uri) => Task.FromResult(true);

    public Task<bool> OpenAsync(Uri uri) => Record(uri.ToString());

    public Task<bool> OpenAsync(OpenFileRequest request) => Record(request.File.FullPath);

    public Task<bool> TryOpenAsync(Uri uri) => Record(uri.ToString());

    static Task<bool> Record(string target)
    {
        lock (MauiPlatform.Opened) MauiPlatform.Opened.Add(target);
        return Task.FromResult(true);
    }
}

sealed class NoVibration : IVibration
{
    public bool IsSupported => false;
    public void Vibrate() { }
    public void Vibrate(TimeSpan duration) { }
    public void Cancel() { }
}

sealed class VirtualDisplay : IDeviceDisplay
{
    public bool KeepScreenOn { get; set; }
    public DisplayInfo MainDisplayInfo { get; } = new(1920, 1080, 1, DisplayOrientation.Landscape, DisplayRotation.Rotation0);
    /// <summary>
    /// Handlers added here are dropped, so no display change is ever reported, unlike on a device,
    /// where this event is raised.
    /// </summary>
    public event EventHandler<DisplayInfoChangedEventArgs>? MainDisplayInfoChanged { add { } remove { } }
}

sealed class MachineConnectivity : IConnectivity
{
    /// <summary>
    /// Any available network interface counts as Internet here, so only Internet or None is
    /// reported, never Local or ConstrainedInternet as a device may report.
    /// </summary>
    public NetworkAccess NetworkAccess => NetworkInterface.GetIsNetworkAvailable() ? NetworkAccess.Internet : NetworkAccess.None;
    public IEnumerable<ConnectionProfile> ConnectionProfiles => [];

    public event EventHandler<ConnectivityChangedEventArgs>? ConnectivityChanged;

    public MachineConnectivity() =>
        NetworkChange.NetworkAvailabilityChanged += (_, _) => ConnectivityChanged?.Invoke(this, new(NetworkAccess, ConnectionProfiles));
}
