/*
 * Runs whole account flows against a shared test server. Each app is started as its own device
 * through AppDevice, and results are checked in the app's own settings singletons, secure storage,
 * Shell and container, read by reflection. The tests sign users up and log them in on a second
 * device, refuse bad input, log out, and restart on an earlier device's id and data folder. They
 * also make the central hub client retry until the server answers. Each user name gets a random
 * suffix, so tests sharing one server never meet each other's accounts.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using Microsoft.Extensions.DependencyInjection;

namespace Terminus.Tests;

// Sign up, log in and log out through the pages, as the started app joins them.
public class AccountTests
{
    /// <summary>
    /// The result is who, a dash and the first eight hex digits of a fresh GUID. For example,
    /// "alice" gives something like "alice-3f9a0c1b".
    /// </summary>
    static string NewName(string who) => who + "-" + Guid.NewGuid().ToString("N")[..8];

    /// <summary>
    /// The SecureStorage type is looked up in the device's own load context, so the value read is
    /// that device's store. GetAsync's Task&lt;string?&gt; is cast and awaited, and a key with no
    /// entry gives null, which the logout tests wait for.
    /// </summary>
    static async Task<string?> SecureAsync(AppDevice device, string key) =>
        await (Task<string?>)AppDevice.Call(device.Type("Microsoft.Maui.Storage.SecureStorage"), "GetAsync", key)!;

    /// <summary>
    /// Shell.Current as seen from this device's load context, not the test's.
    /// </summary>
    static object Shell(AppDevice device) => device.Static("Microsoft.Maui.Controls.Shell", "Current")!;

    [Fact]
    public async Task FirstStartReachesTheLoginPage()
    {
        var device = await AppDevice.StartAsync(await TestServer.UrlAsync());
        // A new data folder means a first start, so the intro shows before LoginPageAsync runs the
        // intro's StartCommand.
        await device.Until(() => device.CurrentPage.GetType().Name == "IntroPage", "the intro");
        await device.LoginPageAsync();
    }

    [Fact]
    public async Task ANewUserSignsUpThenLogsInOnAnotherDevice()
    {
        var url = await TestServer.UrlAsync();
        var (name, password) = (NewName("alice"), "secret-1");
        var phone = await AppDevice.StartAsync(url);
        await phone.SignUpAsync(name, password);
        // Kept as a string so it can be compared with the laptop's value and used as the secure
        // storage key below.
        var userId = AppDevice.Get(phone.Static("Terminus.Settings.Settings.UserSettings", "Instance")!, "CURRENT_USER_ID")!.ToString()!;

        // Same server, but a new device id and temp data folder: whatever the laptop ends up
        // knowing about the user came through the server.
        var laptop = await AppDevice.StartAsync(url);
        await laptop.LogInAsync(name, password);

        var settings = laptop.Static("Terminus.Settings.Settings.UserSettings", "Instance")!;
        Assert.Equal(userId, AppDevice.Get(settings, "CURRENT_USER_ID")!.ToString());
        Assert.Equal(name, AppDevice.Get(settings, "CURRENT_USER_USERNAME"));
        // The private key made at sign-up came back from the server, decrypted, on the new device.
        var key = await SecureAsync(phone, userId);
        // A null or empty key on both devices would also pass the equality check below, so the key
        // must first be present on the phone.
        Assert.False(string.IsNullOrEmpty(key));
        Assert.Equal(key, await SecureAsync(laptop, userId));
    }

    [Fact]
    public async Task AWrongPasswordIsRefused()
    {
        var url = await TestServer.UrlAsync();
        var name = NewName("bob");
        // A throwaway device registers the name, so the second device meets an existing account
        // with a different password.
        await (await AppDevice.StartAsync(url)).SignUpAsync(name, "right");

        var device = await AppDevice.StartAsync(url);
        var login = await device.LoginPageAsync();
        await device.Enter(login, "UsernameEntry", name);
        await device.Enter(login, "PasswordEntry", "wrong");
        await device.Tap(login, "OnLoginClicked");
        var error = AppDevice.Get(login, "AuthErrorLabel")!;
        // The refusal comes after a server round trip, so the label is polled rather than checked
        // right after the tap.
        await device.Until(() => (bool)AppDevice.Get(error, "IsVisible")!, "the login error");
        Assert.Equal("UserName or Password is incorrect.", AppDevice.Get(error, "Text"));
        // A refused login leaves the app on the login page.
        Assert.Equal("AuthPage", device.CurrentPage.GetType().Name);
    }

    [Fact]
    public async Task SignUpWithAnEmptyFieldOrATakenNameRegistersNothing()
    {
        var url = await TestServer.UrlAsync();
        var (taken, name) = (NewName("carol"), NewName("dave"));
        await (await AppDevice.StartAsync(url)).SignUpAsync(taken, "pw");

        var device = await AppDevice.StartAsync(url);
        await device.Tap(await device.LoginPageAsync(), "TapToReg");
        await device.Until(() => device.CurrentPage.GetType().Name == "RegPage", "the registration page");
        var reg = device.CurrentPage;
        await device.Enter(reg, "UsernameEntry", name);
        await device.Enter(reg, "PasswordEntry", "pw");
        // FullNameEntry is still empty at this tap.
        await device.Tap(reg, "OnRegisterClicked");
        // Checked with no wait after the tap, so the label is set in the part of the handler that
        // runs before it returns, before any request.
        Assert.True((bool)AppDevice.Get(AppDevice.Get(reg, "FullNameErrorLabel")!, "IsVisible")!);

        await device.Enter(reg, "UsernameEntry", taken);
        await device.Enter(reg, "FullNameEntry", "Dave");
        // Every field is now filled but the name is taken, so this time the refusal comes from the
        // server.
        await device.Tap(reg, "OnRegisterClicked");
        var error = AppDevice.Get(reg, "RegErrorLabel")!;
        await device.Until(() => (bool)AppDevice.Get(error, "IsVisible")!, "the registration error");
        Assert.Equal("This username is already taken.", AppDevice.Get(error, "Text"));
        Assert.Equal("RegPage", device.CurrentPage.GetType().Name);

        // Nothing was registered under the name first tried: it is still free.
        await device.Enter(reg, "UsernameEntry", name);
        // The registration goes through to the chats tab only because the earlier failed attempts
        // stored nothing under this name.
        await device.Tap(reg, "OnRegisterClicked");
        await device.Until(() => device.CurrentPage.GetType().Name == "ChatsPage", "the chats tab");
    }

    [Fact]
    public async Task LogOutReturnsToTheLoginPageAndRevokesTheToken()
    {
        var url = await TestServer.UrlAsync();
        var device = await AppDevice.StartAsync(url);
        await device.SignUpAsync(NewName("erin"), "pw");
        // The bearer token the app keeps under "auth", read before logout clears it.
        var token = await SecureAsync(device, "auth");

        // The flyout's Logout item.
        var logout = ((System.Collections.IEnumerable)AppDevice.Get(Shell(device), "Items")!).Cast<object>().First(i => (string?)AppDevice.Get(i, "Title") == "Logout");
        // Runs the flyout item's command on the UI thread; the lambda returns true only because Ui
        // needs a result.
        await device.Ui(() => { ((System.Windows.Input.ICommand)AppDevice.Get(AppDevice.Get(logout, "MenuItem")!, "Command")!).Execute(null); return true; });
        await device.Until(() => device.CurrentPage.GetType().Name == "AuthPage", "the login page");
        // The session is cleared only once the "auth" entry is gone from the device's secure
        // storage.
        await device.Until(() => SecureAsync(device, "auth").Result == null, "the session cleared");

        // The old token must now get 401 from the server, so logout revokes it there and does not
        // just drop it locally.
        Assert.Equal(HttpStatusCode.Unauthorized, await GetUserDataAsync(url, token!));
    }

    [Fact]
    public async Task AStoredSessionTheServerNoLongerKnowsEndsAtTheLoginPageOnce()
    {
        var url = await TestServer.UrlAsync();
        var device = await AppDevice.StartAsync(url);
        await device.SignUpAsync(NewName("frank"), "pw");
        using (var http = new HttpClient())
        {
            // Logs the session out on the server directly, so the token stays in the device's
            // storage while the server no longer accepts it.
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", await SecureAsync(device, "auth"));
            (await http.PostAsJsonAsync(url + "/Auth/Logout", new { })).EnsureSuccessStatusCode();
        }

        // On restart the user data meets a 401 and the hub "User not found": one logout, one login page.
        var restarted = await AppDevice.StartAsync(url, device.DeviceId, device.DataDir);
        // The same DeviceId and DataDir reuse the stored session and local database, as a relaunch
        // on the same phone would.
        await restarted.Until(() => restarted.CurrentPage.GetType().Name == "AuthPage", "the login page");
        await restarted.Until(() => SecureAsync(restarted, "auth").Result == null, "the session cleared");
        // Gives a second logout from the other failure time to run and push another AuthPage
        // before the location is checked.
        await Task.Delay(3000);
        // Shell state is read on the UI thread; the location is a route string.
        var location = (await restarted.Ui(() => AppDevice.Get(AppDevice.Get(Shell(restarted), "CurrentState")!, "Location")!)).ToString()!;
        Assert.EndsWith("/AuthPage", location);
        // A second logout navigation would leave the login route doubled in the location.
        Assert.DoesNotContain("AuthPage/AuthPage", location);
        Assert.False((bool)AppDevice.Get(restarted.Service("Terminus.BLL.Interfaces.ICentralHubClient"), "IsConnected")!);
    }

    [Fact]
    public async Task WithAStoredSessionTheAppOpensTheChatsTab()
    {
        var url = await TestServer.UrlAsync();
        var name = NewName("grace");
        var device = await AppDevice.StartAsync(url);
        await device.SignUpAsync(name, "pw");

        // With a stored session the restart goes straight to the chats tab, with no intro and no
        // login page.
        var restarted = await AppDevice.StartAsync(url, device.DeviceId, device.DataDir);
        await restarted.Until(() => restarted.CurrentPage.GetType().Name == "ChatsPage", "the chats tab");
        var settings = restarted.Static("Terminus.Settings.Settings.UserSettings", "Instance")!;
        // The user data arrives after the tab shows, so the name is polled for.
        await restarted.Until(() => (string?)AppDevice.Get(settings, "CURRENT_USER_USERNAME") == name, "the user's data");
        var hub = restarted.Service("Terminus.BLL.Interfaces.ICentralHubClient");
        await restarted.Until(() => (bool)AppDevice.Get(hub, "IsConnected")!, "the hub connection");
    }

    [Fact]
    public async Task TheContainerCreatesEveryRegisteredPage()
    {
        var device = await AppDevice.StartAsync(await TestServer.UrlAsync());
        var page = device.Type("Microsoft.Maui.Controls.Page");
        var pages = device.Type("Terminus.MauiProgram").Assembly.GetTypes()
            .Where(t => t.IsSubclassOf(page) && !t.IsAbstract && t.Name != "AppShell" && t.GetConstructors().Any(c => c.GetParameters().All(p => p.ParameterType.IsInterface)));
        foreach (var type in pages)
            Assert.NotNull(await device.Ui(() => device.Service(type.FullName!)));
    }

    [Fact]
    public async Task TheHubRetriesUntilTheServerAnswersAndABackgroundStartGetsItsListenersInTheForeground()
    {
        var url = await TestServer.UrlAsync();
        var device = await AppDevice.StartAsync(url);
        await device.SignUpAsync(NewName("heidi"), "pw");
        var global = device.Static("Terminus.Settings.Settings.GlobalSettings", "Instance")!;
        var hubUrl = (string)AppDevice.Get(global, "SIGNAL_URL_CENTRAL")!;

        // Nothing listens on the port yet: the first attempt fails and the start waits to try again.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        // Binding port 0 makes the OS pick a free port; stopping right away leaves nothing
        // listening there.
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        AppDevice.Set(global, "SIGNAL_URL_CENTRAL", hubUrl.Replace(new Uri(url).Authority, "127.0.0.1:" + port));
        var retrying = NewHubClient(device);
        // Ui returns ProceedConnection's task without awaiting it, so the test can watch it stay
        // unfinished.
        var started = await device.Ui(() => (Task)AppDevice.Call(retrying, "ProceedConnection")!);
        // Put back at once so the second client below meets the real server.
        AppDevice.Set(global, "SIGNAL_URL_CENTRAL", hubUrl);
        await Task.Delay(3000);
        // Three seconds in, the start is still pending: it is waiting to retry, not failed.
        Assert.False(started.IsCompleted);
        // The relay takes the dead port and forwards every accepted connection to the real
        // server's port, copying bytes both ways. Its loop ends when relay.Stop makes the accept
        // fail.
        var relay = new TcpListener(IPAddress.Loopback, port);
        relay.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var inbound = await relay.AcceptTcpClientAsync();
                var outbound = new TcpClient();
                await outbound.ConnectAsync("127.0.0.1", new Uri(url).Port);
                _ = inbound.GetStream().CopyToAsync(outbound.GetStream());
                _ = outbound.GetStream().CopyToAsync(inbound.GetStream());
            }
        });
        // WaitAsync throws TimeoutException if the retry has not connected through the relay
        // within 30 seconds.
        await started.WaitAsync(TimeSpan.FromSeconds(30));
        Assert.True((bool)AppDevice.Get(retrying, "IsConnected")!);

        // Started in the background, then brought to the foreground: the APIs and listeners are made.
        var background = NewHubClient(device);
        // The true argument starts the client as from the background, per the comment above; no
        // listeners are expected yet.
        await device.UiAsync(() => (Task)AppDevice.Call(background, "InitializeAsync", true)!);
        await device.UiAsync(() => (Task)AppDevice.Call(background, "ProceedConnection")!);
        // Calls is set only once ProceedConnection runs in the foreground.
        Assert.NotNull(AppDevice.Get(background, "Calls"));
        Assert.True((bool)AppDevice.Get(background, "IsConnected")!);

        foreach (var client in new[] { retrying, background })
        {
            await device.UiAsync(() => (Task)AppDevice.Call(client, "ClosedManuallyAsync", true)!);
            // DisposeAsync gives a ValueTask, turned into a Task so UiAsync can await it.
            await device.UiAsync(() => ((ValueTask)AppDevice.Call(client, "DisposeAsync")!).AsTask());
        }
        relay.Stop();
    }

    // A second hub client made by the app's container, as the app makes its own.
    static object NewHubClient(AppDevice device) =>
        ActivatorUtilities.CreateInstance(device.Services, device.Service("Terminus.BLL.Interfaces.ICentralHubClient").GetType());

    /// <summary>
    /// Returns only the status code, so a revoked token shows as 401 without reading the body.
    /// </summary>
    static async Task<HttpStatusCode> GetUserDataAsync(string url, string token)
    {
        using var http = new HttpClient();
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return (await http.PostAsJsonAsync(url + "/UserData/GetUserData", new { DeviceId = "x" })).StatusCode;
    }
}
