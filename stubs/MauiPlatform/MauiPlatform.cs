// Stand-in for the MAUI platform on Linux: plain net10.0 has no platform behind Essentials, no UI
// thread and no screen. Install gives the app a UI thread (the dispatcher) and installs the
// stand-ins of Essentials.cs through the package's own internal setters; where the package has no
// setter (picker file types, permissions, file content types and reads, alerts, the animation
// clock, a web view's scripts), Harmony replaces the platform method. StartAsync does the
// platform's part of a start.
using System.Reflection;
using HarmonyLib;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.Animations;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Hosting;
using Microsoft.Maui.Networking;
using Microsoft.Maui.Storage;

namespace Terminus.Stubs;

public static class MauiPlatform
{
    /// <summary>The file that the file picker returns; null or empty means the user cancelled. Starts from TERMINUS_PICKED_FILE.</summary>
    public static string? PickedFilePath { get; set; } = Environment.GetEnvironmentVariable("TERMINUS_PICKED_FILE");

    /// <summary>What the launcher was asked to open (URIs and file paths), in order.</summary>
    public static readonly List<string> Opened = new();

    /// <summary>The alerts that pages showed, as "title: message", in order. Each is closed at once with its cancel button.</summary>
    public static readonly List<string> Alerts = new();

    /// <summary>The UI thread.</summary>
    public static UiDispatcher Dispatcher { get; private set; } = null!;

    /// <summary>
    /// Installs the platform with its files under dataDir (securestorage.json, data/, cache/).
    /// The Essentials are process-wide: a second call moves secure storage and the folders to the
    /// new dataDir, for every app instance in the process; the UI thread and the patches stay.
    /// </summary>
    public static void Install(string dataDir)
    {
        Directory.CreateDirectory(dataDir);
        SetInternal(typeof(SecureStorage), "SetDefault", new FileSecureStorage(Path.Combine(dataDir, "securestorage.json")));
        SetInternal(typeof(FileSystem), "SetCurrent", new FolderFileSystem(dataDir));
        if (Dispatcher != null) return;

        Dispatcher = new UiDispatcher();
        DispatcherProvider.SetCurrent(Dispatcher);
        typeof(MainThread).GetMethod("SetCustomImplementation", BindingFlags.Static | BindingFlags.NonPublic)!
            .Invoke(null, [(Func<bool>)(() => !Dispatcher.IsDispatchRequired), (Action<Action>)(a => Dispatcher.Dispatch(a))]);
        SetInternal(typeof(FilePicker), "SetDefault", new PathFilePicker());
        SetInternal(typeof(Launcher), "SetDefault", new RecordingLauncher());
        SetInternal(typeof(Vibration), "SetDefault", new NoVibration());
        SetInternal(typeof(DeviceDisplay), "SetCurrent", new VirtualDisplay());
        SetInternal(typeof(Connectivity), "SetCurrent", new MachineConnectivity());

        var harmony = new Harmony("Terminus.Stubs.MauiPlatform");
        foreach (var name in new[] { "PlatformImageFileType", "PlatformPngFileType", "PlatformJpegFileType", "PlatformVideoFileType", "PlatformPdfFileType" })
            harmony.Patch(AccessTools.Method(typeof(FilePickerFileType), name), new HarmonyMethod(typeof(MauiPlatform), nameof(AnyFileType)));
        foreach (var name in new[] { "CheckStatusAsync", "RequestAsync" })
            harmony.Patch(AccessTools.Method(typeof(Permissions.BasePlatformPermission), name), new HarmonyMethod(typeof(MauiPlatform), nameof(Granted)));
        harmony.Patch(AccessTools.Method(typeof(FileBase), "PlatformGetContentType"), new HarmonyMethod(typeof(MauiPlatform), nameof(ContentType)));
        harmony.Patch(AccessTools.Method(typeof(FileBase), "PlatformOpenReadAsync"), new HarmonyMethod(typeof(MauiPlatform), nameof(OpenRead)));
        harmony.Patch(AccessTools.Method(typeof(Page), nameof(Page.DisplayAlertAsync), [typeof(string), typeof(string), typeof(string), typeof(string), typeof(FlowDirection)]),
            new HarmonyMethod(typeof(MauiPlatform), nameof(Alert)));
        harmony.Patch(AccessTools.Method(typeof(WebView), nameof(WebView.EvaluateJavaScriptAsync)), new HarmonyMethod(typeof(MauiPlatform), nameof(NoScriptEngine)));
        _animations = new AnimationManager(new UiTicker(Dispatcher));
        harmony.Patch(AccessTools.Method(typeof(Microsoft.Maui.Controls.ViewExtensions), "GetAnimationManager"), new HarmonyMethod(typeof(MauiPlatform), nameof(Animations)));
    }

    /// <summary>
    /// Starts the app as a platform does, on the UI thread: builds it, creates its window, whose
    /// creation sends the app's OnStart, and activates it. There is no screen: the Shell's current
    /// tab page is made when it is shown, so that it appears and Shell navigation completes.
    /// </summary>
    public static Task<Window> StartAsync(Func<MauiApp> createMauiApp) => Dispatcher.DispatchAsync(() =>
    {
        var services = createMauiApp().Services;
        var application = services.GetRequiredService<IApplication>();
        IPlatformApplication.Current = new PlatformApplication(services, application);
        var context = new MauiContext(services);
        var window = (Window)application.CreateWindow(new ActivationState(context));
        var handler = new WindowHandler();
        handler.SetMauiContext(context);
        window.Handler = handler;
        if (window.Page is Shell shell)
        {
            shell.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(Shell.CurrentState)) Show(shell); };
            Show(shell);
        }
        ((IWindow)window).Created();
        ((IWindow)window).Activated();
        return window;
    });

    static void Show(Shell shell) => (shell.CurrentItem?.CurrentItem?.CurrentItem as IShellContentController)?.GetOrCreateContent();

    // The platform window: it has no view, it only gives the window's elements the app's services.
    sealed class WindowHandler() : Microsoft.Maui.Handlers.ElementHandler<IWindow, object>(new PropertyMapper<IWindow>())
    {
        protected override object CreatePlatformElement() => new();
    }

    sealed record PlatformApplication(IServiceProvider Services, IApplication Application) : IPlatformApplication;

    static IAnimationManager _animations = null!;
    static Dictionary<string, string>? _mimeTypes;

    static void SetInternal(Type type, string setter, object implementation) =>
        type.GetMethod(setter, BindingFlags.Static | BindingFlags.NonPublic)!.Invoke(null, [implementation]);

    // The picker takes any file, so the predefined kinds filter nothing.
    static bool AnyFileType(ref FilePickerFileType __result)
    {
        __result = new FilePickerFileType(new Dictionary<DevicePlatform, IEnumerable<string>>());
        return false;
    }

    // A desktop has no permission prompt: camera and microphone are granted.
    static bool Granted(ref Task<PermissionStatus> __result)
    {
        __result = Task.FromResult(PermissionStatus.Granted);
        return false;
    }

    // Linux names a file's type by its extension through /etc/mime.types.
    static bool ContentType(string extension, ref string? __result)
    {
        _mimeTypes ??= File.Exists("/etc/mime.types")
            ? File.ReadLines("/etc/mime.types").Select(l => l.Split((char[])[' ', '\t'], StringSplitOptions.RemoveEmptyEntries))
                .Where(f => f.Length > 1 && !f[0].StartsWith('#')).SelectMany(f => f.Skip(1).Select(e => (e, f[0])))
                .DistinctBy(p => p.e).ToDictionary(p => p.e, p => p.Item2)
            : new();
        __result = _mimeTypes.GetValueOrDefault(extension.TrimStart('.').ToLowerInvariant());
        return false;
    }

    static bool OpenRead(FileBase __instance, ref Task<Stream> __result)
    {
        __result = Task.FromResult<Stream>(File.OpenRead(__instance.FullPath));
        return false;
    }

    // No one is there to read an alert: it is recorded and closed as if with its cancel button.
    static bool Alert(string title, string message, ref Task<bool> __result)
    {
        lock (Alerts) Alerts.Add(title + ": " + message);
        __result = Task.FromResult(false);
        return false;
    }

    // There is no browser engine: a web view loads no page, so every script evaluates to nothing
    // at once (without a handler the package's call would never end) and the page's waits time out.
    static bool NoScriptEngine(ref Task<string?> __result)
    {
        __result = Task.FromResult<string?>(null);
        return false;
    }

    // Views have no handlers here, so every animation runs on the one UI frame clock.
    static bool Animations(ref IAnimationManager __result)
    {
        __result = _animations;
        return false;
    }
}
