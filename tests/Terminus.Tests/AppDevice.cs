// Test harness: one started app is one device. Each device lives in its own AssemblyLoadContext,
// so its settings singletons, Essentials, Shell and local database are its own, as on a phone;
// the tests drive its pages through their own members by reflection, on its UI thread.
using System.Reflection;
using System.Runtime.Loader;
using HarmonyLib;

namespace Terminus.Tests;

public sealed class AppDevice
{
    const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
    static readonly Dictionary<AssemblyLoadContext, AppDevice> Devices = new();
    static readonly Harmony Patcher = new("Terminus.Tests.AppDevice");

    readonly AssemblyLoadContext _context;
    readonly string _serverUrl;
    object _dispatcher = null!;

    public string DataDir { get; }
    public string DeviceId { get; }
    public Type Platform { get; }

    AppDevice(string serverUrl, string deviceId, string? dataDir)
    {
        _serverUrl = serverUrl.TrimEnd('/');
        DeviceId = deviceId;
        DataDir = dataDir ?? Directory.CreateTempSubdirectory("terminus-device-").FullName;
        _context = new DeviceContext(deviceId);
        Platform = Type("Terminus.Stubs.MauiPlatform");
    }

    /// <summary>Installs a device's platform and starts the app on it against the server at serverUrl;
    /// with the deviceId and dataDir of an earlier device, the app restarts on that device.</summary>
    public static async Task<AppDevice> StartAsync(string serverUrl, string? deviceId = null, string? dataDir = null)
    {
        var device = new AppDevice(serverUrl, deviceId ?? Guid.NewGuid().ToString(), dataDir);
        lock (Devices) Devices[device._context] = device;
        device.Platform.GetMethod("Install")!.Invoke(null, [device.DataDir]);
        device._dispatcher = device.Platform.GetProperty("Dispatcher")!.GetValue(null)!;

        // The settings file names this machine's server on its usual port and a database beside
        // the program: a device keeps its database in its own folder and meets the test's server.
        Patcher.Patch(device.Type("Terminus.Settings.Manager.SettingsManager").GetMethod("InitializeSettings", Any),
            postfix: new HarmonyMethod(typeof(AppDevice), nameof(PointSettingsAtTestServer)));
        foreach (var method in device.LoadAll().Where(a => a.GetName().Name!.StartsWith("Terminus"))
                     .SelectMany(a => a.GetTypes()).Select(t => t.GetMethod("GetMachineGuid", Any | BindingFlags.DeclaredOnly)).OfType<MethodInfo>())
            Patcher.Patch(method, new HarmonyMethod(typeof(AppDevice), nameof(OwnMachineId)));

        var mauiApp = device.Type("Microsoft.Maui.Hosting.MauiApp");
        var create = Delegate.CreateDelegate(typeof(Func<>).MakeGenericType(mauiApp), device.Type("Terminus.MauiProgram").GetMethod("CreateMauiApp")!);
        await (Task)device.Platform.GetMethod("StartAsync")!.Invoke(null, [create])!;
        return device;
    }

    static void PointSettingsAtTestServer(object __instance)
    {
        var device = Of(__instance);
        var global = device.Static("Terminus.Settings.Settings.GlobalSettings", "Instance")!;
        foreach (var property in global.GetType().GetProperties().Where(p => p.PropertyType == typeof(string)))
            if (property.GetValue(global) is string value && value.StartsWith("http://127.0.0.1:5080"))
                property.SetValue(global, device._serverUrl + value["http://127.0.0.1:5080".Length..]);
        Set(global, "DB_NAME", Path.Combine(device.DataDir, "terminus.db"));
    }

    static bool OwnMachineId(MethodBase __originalMethod, ref string __result)
    {
        __result = Of(__originalMethod.DeclaringType!).DeviceId;
        return false;
    }

    static AppDevice Of(object inContext)
    {
        var assembly = inContext is Type type ? type.Assembly : inContext.GetType().Assembly;
        lock (Devices) return Devices[AssemblyLoadContext.GetLoadContext(assembly)!];
    }

    /// <summary>A type of this device's app, platform or libraries, by its full name.</summary>
    public Type Type(string fullName) =>
        _context.Assemblies.Select(a => a.GetType(fullName)).FirstOrDefault(t => t != null)
        ?? LoadAll().Select(a => a.GetType(fullName)).FirstOrDefault(t => t != null)
        ?? throw new InvalidOperationException("No type " + fullName);

    IEnumerable<Assembly> LoadAll()
    {
        foreach (var file in Directory.GetFiles(AppContext.BaseDirectory, "*.dll"))
        {
            Assembly? assembly = null;
            try { assembly = _context.LoadFromAssemblyName(new AssemblyName(Path.GetFileNameWithoutExtension(file))); } catch { }
            if (assembly != null) yield return assembly;
        }
    }

    /// <summary>A static member of one of this device's types.</summary>
    public object? Static(string typeName, string member) => Get(Type(typeName), member);

    /// <summary>The app's container.</summary>
    public IServiceProvider Services =>
        (IServiceProvider)Get(Type("Microsoft.Maui.IPlatformApplication").GetProperty("Current")!.GetValue(null)!, "Services")!;

    /// <summary>A service from the app's container, by the full name of the type it was registered as.</summary>
    public object Service(string typeName) =>
        Services.GetService(Type(typeName)) ?? throw new InvalidOperationException("Not registered: " + typeName);

    /// <summary>The page the user sees now: the shell's current page, or the top modal page.</summary>
    public object CurrentPage
    {
        get
        {
            var shell = Static("Microsoft.Maui.Controls.Shell", "Current")!;
            var modal = (System.Collections.IList)Get(Get(shell, "Navigation")!, "ModalStack")!;
            return modal.Count > 0 ? modal[^1]! : Get(shell, "CurrentPage")!;
        }
    }

    /// <summary>Runs f on this device's UI thread.</summary>
    public Task<T> Ui<T>(Func<T> f)
    {
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        Call(_dispatcher, "Dispatch", (Action)(() =>
        {
            try { done.SetResult(f()); }
            catch (Exception e) { done.SetException(e is TargetInvocationException { InnerException: { } inner } ? inner : e); }
        }));
        return done.Task;
    }

    /// <summary>Runs f on this device's UI thread and waits for the task it returns.</summary>
    public async Task UiAsync(Func<Task> f) => await await Ui(f);

    /// <summary>Calls a page's event handler, as a tap on its control does.</summary>
    public Task Tap(object page, string handler, object? sender = null) =>
        Ui(() => Call(page, handler, sender, EventArgs.Empty));

    /// <summary>Types text into a page's named entry.</summary>
    public Task Enter(object page, string control, string text) => Ui(() => { Set(Get(page, control)!, "Text", text); return true; });

    /// <summary>Waits until the condition holds on the UI thread, failing with what was awaited.</summary>
    public async Task Until(Func<bool> condition, string what, int seconds = 30)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!await Ui(condition))
        {
            if (DateTime.UtcNow > end) throw new TimeoutException("Waited for: " + what);
            await Task.Delay(100);
        }
    }

    /// <summary>Signs a new user up through the intro, the login page and RegPage, as a user does;
    /// returns once the app shows the chats tab with the hub connected and the user data read.</summary>
    public async Task SignUpAsync(string userName, string password)
    {
        var login = await LoginPageAsync();
        await Tap(login, "TapToReg");
        await Until(() => CurrentPage.GetType().Name == "RegPage", "the registration page");
        var reg = CurrentPage;
        await Enter(reg, "UsernameEntry", userName);
        await Enter(reg, "FullNameEntry", userName);
        await Enter(reg, "PasswordEntry", password);
        await Tap(reg, "OnRegisterClicked");
        await LoggedInAsync();
    }

    /// <summary>Logs an existing user in through the login page; returns once the app shows the
    /// chats tab with the hub connected and the user data read.</summary>
    public async Task LogInAsync(string userName, string password)
    {
        var login = await LoginPageAsync();
        await Enter(login, "UsernameEntry", userName);
        await Enter(login, "PasswordEntry", password);
        await Tap(login, "OnLoginClicked");
        await LoggedInAsync();
    }

    /// <summary>The login page, reached from the intro's last slide where the app still shows it.</summary>
    public async Task<object> LoginPageAsync()
    {
        await Until(() => CurrentPage.GetType().Name is "IntroPage" or "AuthPage", "the intro or the login page");
        if (CurrentPage.GetType().Name == "IntroPage")
            await Ui(() => { ((System.Windows.Input.ICommand)Get(CurrentPage, "StartCommand")!).Execute(null); return true; });
        await Until(() => CurrentPage.GetType().Name == "AuthPage", "the login page");
        return CurrentPage;
    }

    async Task LoggedInAsync()
    {
        await Until(() => CurrentPage.GetType().Name == "ChatsPage", "the chats tab");
        var hub = Service("Terminus.BLL.Interfaces.ICentralHubClient");
        await Until(() => (bool)Get(hub, "IsConnected")!, "the hub connection");
        // The login's last step reads the user data (the subscription among it) after the tab shows.
        await Until(() => Static("Terminus.Settings.Settings.UserSettings", "Instance") is { } user && Get(user, "SUB_DEVICE_ID") != null, "the user data");
    }

    public static object? Get(object target, string member)
    {
        var type = target as Type ?? target.GetType();
        var instance = target is Type ? null : target;
        for (var t = type; t != null; t = t.BaseType)
        {
            if (t.GetProperty(member, Any | BindingFlags.DeclaredOnly) is { } property) return property.GetValue(instance);
            if (t.GetField(member, Any | BindingFlags.DeclaredOnly) is { } field) return field.GetValue(instance);
        }
        throw new MissingMemberException(type.FullName, member);
    }

    public static void Set(object target, string member, object? value)
    {
        for (var t = target.GetType(); t != null; t = t.BaseType)
        {
            if (t.GetProperty(member, Any | BindingFlags.DeclaredOnly) is { CanWrite: true } property) { property.SetValue(target, value); return; }
            if (t.GetField(member, Any | BindingFlags.DeclaredOnly) is { } field) { field.SetValue(target, value); return; }
        }
        throw new MissingMemberException(target.GetType().FullName, member);
    }

    public static object? Call(object target, string method, params object?[] args)
    {
        var type = target as Type ?? target.GetType();
        for (var t = type; t != null; t = t.BaseType)
            foreach (var m in t.GetMethods(Any | BindingFlags.DeclaredOnly).Where(m => m.Name == method && m.GetParameters().Length == args.Length))
                return m.Invoke(target is Type ? null : target, args);
        throw new MissingMethodException(type.FullName, method);
    }

    // Loads the app and its libraries afresh from the test's folder. The framework, the hosting and
    // web libraries (part of it here, beside the server), Harmony (its generated code must meet one
    // runtime copy) and the test assembly come from the default context.
    sealed class DeviceContext(string name) : AssemblyLoadContext(name)
    {
        protected override Assembly? Load(AssemblyName assemblyName)
        {
            if (assemblyName.Name is "0Harmony" or "Terminus.Tests" || assemblyName.Name!.StartsWith("xunit")
                || assemblyName.Name.StartsWith("Microsoft.Extensions.") || assemblyName.Name.StartsWith("Microsoft.AspNetCore.")) return null;
            var path = Path.Combine(AppContext.BaseDirectory, assemblyName.Name + ".dll");
            return File.Exists(path) ? LoadFromAssemblyPath(path) : null;
        }
    }
}
