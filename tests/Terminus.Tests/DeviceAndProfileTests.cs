/*
 * Drives started app instances against the test server through their pages. It covers the device
 * list, a chat's devices, the profile avatar, the news ticker, the subscription transfer, the tab
 * bar and the device settings. Each test starts one or more AppDevice instances, signs up users
 * with unique names, navigates with GoToAsync or by tapping handlers, and waits with Until for the
 * page state it expects. Controls and properties are read and set by name through AppDevice.Get,
 * Set and Call, and work that touches controls runs through Ui or UiAsync.
 */
using System.Collections;
using SkiaSharp;

namespace Terminus.Tests;

// My devices, the profile's avatar and the news ticker, through the pages as the started app joins them.
public class DeviceAndProfileTests
{
    /// <summary>
    /// Every user in this class signs up and logs in with this one password.
    /// </summary>
    const string Password = "Secret-123";

    [Fact]
    public async Task UserOnTwoDevicesSeesBothAndRemovesTheOther()
    {
        var url = await TestServer.UrlAsync();
        // Eight hex digits of a new GUID keep user names apart across tests that share the server.
        var name = "dev-" + Guid.NewGuid().ToString("N")[..8];
        var first = await AppDevice.StartAsync(url);
        await first.SignUpAsync(name, Password);
        var second = await AppDevice.StartAsync(url);
        // The same user logs in on a second device, so the account now has two.
        await second.LogInAsync(name, Password);

        var page = await OpenMyDevicesAsync(second);
        await second.Until(() => Items(page).Count == 2, "both devices listed");
        var items = await second.Ui(() => Items(page));
        // The current device is listed first, then the other one.
        Assert.Equal([second.DeviceId, first.DeviceId], items.Select(i => (string)AppDevice.Get(i, "DeviceId")!));
        Assert.True((bool)AppDevice.Get(items[0], "IsCurrent")!);

        // The card's logout button, built by the page's template for the other device.
        var button = await second.Ui(() => LogoutButton(page, items[1]));
        // Firing the button's click does what a tap would; it opens the remove-device modal, which
        // the next tap confirms.
        await second.Ui(() => AppDevice.Call(button, "SendClicked"));
        await second.Until(() => second.CurrentPage.GetType().Name == "RemoveDeviceModal", "the remove-device question");
        await second.Tap(second.CurrentPage, "OnRemoveButtonClicked");

        // The open page's own list shrinks to the current device.
        await second.Until(() => Items(page).Count == 1, "the other device removed");
        Assert.Equal(second.DeviceId, (string)AppDevice.Get((await second.Ui(() => Items(page)))[0], "DeviceId")!);
    }

    [Fact]
    public async Task ChatDevicesPageShowsTheDevicesOfAChat()
    {
        var url = await TestServer.UrlAsync();
        var (alice, bob) = ("cda-" + Guid.NewGuid().ToString("N")[..8], "cdb-" + Guid.NewGuid().ToString("N")[..8]);
        // Bob signs up first so his user name exists when Alice adds a chat with him.
        await (await AppDevice.StartAsync(url)).SignUpAsync(bob, Password);
        var a = await AppDevice.StartAsync(url);
        await a.SignUpAsync(alice, Password);
        var settings = a.Static("Terminus.Settings.Settings.UserSettings", "Instance")!;
        // Marking Alice paid on her own device lets the add-chat tap open the add-chat modal
        // instead of a subscription modal.
        AppDevice.Set(settings, "IS_ACTIVE_SUB", true);
        AppDevice.Set(settings, "SUB_DEVICE_ID", a.DeviceId);
        var chats = a.CurrentPage;
        await a.Tap(chats, "OnAddChatClicked");
        await a.Until(() => a.CurrentPage.GetType().Name == "AddChatModal", "the add-chat modal");
        await a.Enter(a.CurrentPage, "UserNameEntry", bob);
        await a.Tap(a.CurrentPage, "OnAddButtonClicked");
        // The new chat is read from the Chats list of the chats page captured before the modal
        // opened.
        await a.Until(() => ((IList)AppDevice.Get(chats, "Chats")!).Count == 1, "the new chat");

        // A relative route with the chat's id as query pushes the devices page for that chat.
        await GoToAsync(a, "/PrivateChatDevicesPage?chatId=" + AppDevice.Get(((IList)AppDevice.Get(chats, "Chats")!)[0]!, "Id"));
        await a.Until(() => a.CurrentPage.GetType().Name == "PrivateChatDevicesPage", "the chat's devices");
        var page = a.CurrentPage;
        object? card = null;
        // The lambda stores the card while testing it, so the assertion uses the item that ended
        // the wait; a null items source keeps the wait going.
        await a.Until(() => (card = ((IEnumerable?)AppDevice.Get(AppDevice.Get(page, "PrivateChatDevicesCollection")!, "ItemsSource"))?.Cast<object>().Single()) != null, "the chat's card");
        Assert.Equal((alice, bob, "Windows desktop", true), ((string)AppDevice.Get(card!, "User1Name")!, (string)AppDevice.Get(card!, "User2Name")!,
            (string)AppDevice.Get(card!, "DeviceSubtitle")!, (bool)AppDevice.Get(card!, "IsCurrent")!));
    }

    /// <summary>
    /// Reads the items of the page's DevicesCollection, giving an empty list while it has no items
    /// source.
    /// </summary>
    static List<object> Items(object page) =>
        ((IEnumerable?)AppDevice.Get(AppDevice.Get(page, "DevicesCollection")!, "ItemsSource"))?.Cast<object>().ToList() ?? [];

    /// <summary>
    /// Builds one card from the collection's item template, binds it to the given item, and returns
    /// the content of the third child of the grid two Content levels down, where the logout button
    /// sits.
    /// </summary>
    static object LogoutButton(object page, object item)
    {
        var template = AppDevice.Get(AppDevice.Get(page, "DevicesCollection")!, "ItemTemplate")!;
        var card = AppDevice.Call(template, "CreateContent")!;
        AppDevice.Set(card, "BindingContext", item);
        var grid = AppDevice.Get(AppDevice.Get(card, "Content")!, "Content")!;
        return AppDevice.Get(((IEnumerable)grid).Cast<object>().ElementAt(2), "Content")!;
    }

    // The flyout's "My devices" entry pushes the page once the hub is up.
    static async Task<object> OpenMyDevicesAsync(AppDevice device)
    {
        var hub = device.Service("Terminus.BLL.Interfaces.ICentralHubClient");
        // The hub's MultiDevice part must exist before the page can load devices, so the menu is
        // used only after it appears.
        await device.Until(() => AppDevice.Get(hub, "MultiDevice") != null, "the hub");
        await device.Ui(() =>
        {
            var shell = device.Static("Microsoft.Maui.Controls.Shell", "Current")!;
            // The flyout item titled My devices is found among Shell's items, and its menu item's
            // command does the navigation.
            var entry = ((IEnumerable)AppDevice.Get(shell, "Items")!).Cast<object>().Single(i => (string?)AppDevice.Get(i, "Title") == "My devices");
            var command = (System.Windows.Input.ICommand)AppDevice.Get(AppDevice.Get(entry, "MenuItem")!, "Command")!;
            command.Execute(null);
            // The value only gives the Ui call a result; the command's effect is what matters.
            return true;
        });
        await device.Until(() => device.CurrentPage.GetType().Name == "MyDevicesPage", "my devices");
        return device.CurrentPage;
    }

    [Fact]
    public async Task SavedAvatarReachesAnotherUser()
    {
        var url = await TestServer.UrlAsync();
        var (alice, bob) = ("ava-" + Guid.NewGuid().ToString("N")[..8], "bob-" + Guid.NewGuid().ToString("N")[..8]);
        var a = await AppDevice.StartAsync(url);
        await a.SignUpAsync(alice, Password);
        var b = await AppDevice.StartAsync(url);
        await b.SignUpAsync(bob, Password);
        // Bob's device knows Alice, as a call to her makes it.
        var bobUsers = b.Service("Terminus.BLL.Interfaces.IUserManager");
        // The looked-up user's Id later drives the avatar check.
        var aliceOnBob = await Await(AppDevice.Call(bobUsers, "GetUserByUsernameAsync", alice)!);
        Assert.NotNull(aliceOnBob);

        var profile = await OpenProfileAsync(a);
        // Setting the platform's PickedFilePath decides what the avatar tap picks: this 800 by 600
        // picture.
        a.Platform.GetProperty("PickedFilePath")!.SetValue(null, Picture(a, 800, 600));
        await a.Tap(profile, "OnChangeAvatarClicked");
        // The pick is complete once the page holds the base64 form of the picture.
        await a.Until(() => AppDevice.Get(profile, "_base64Avatar") != null, "the picked avatar");
        await a.Enter(profile, "FullNameEntry", "Alice Doe");
        await a.Tap(profile, "OnSaveClicked");

        // The avatar poll runs every five minutes; its next run is forced here.
        var polling = b.Service("Terminus.BLL.Interfaces.IPollingUserAvatarService");
        string? seen = null;
        // Retries every 200 ms for up to 30 seconds, forcing Bob's poll each round and reading
        // Alice's stored avatar until it has a base64 image; the assertion fails the test once
        // time runs out.
        for (var end = DateTime.UtcNow.AddSeconds(30); seen == null; await Task.Delay(200))
        {
            Assert.True(DateTime.UtcNow < end, "Alice's avatar on Bob's device");
            await Await(AppDevice.Call(polling, "ForceSyncAsync")!);
            var user = await Await(AppDevice.Call(bobUsers, "GetUserByIdAsync", AppDevice.Get(aliceOnBob!, "Id"))!);
            seen = AppDevice.Get(user!, "Avatar") is { } avatar ? (string?)AppDevice.Get(avatar, "Base64Image") : null;
        }
        using var bitmap = SKBitmap.Decode(Convert.FromBase64String(seen!));
        // The 800 by 600 picture arrives as 512 by 512.
        Assert.Equal((512, 512), (bitmap.Width, bitmap.Height));
    }

    [Fact]
    public async Task PickedFileThatIsNoImageLeavesTheAvatar()
    {
        var url = await TestServer.UrlAsync();
        var name = "pic-" + Guid.NewGuid().ToString("N")[..8];
        var a = await AppDevice.StartAsync(url);
        await a.SignUpAsync(name, Password);
        var profile = await OpenProfileAsync(a);
        var source = await a.Ui(() => AppDevice.Get(AppDevice.Get(profile, "AvatarImage")!, "Source"));

        // A text file with a .png name is picked, so the extension alone does not make it an
        // image.
        var text = Path.Combine(a.DataDir, "notes.png");
        await File.WriteAllTextAsync(text, "not a picture");
        a.Platform.GetProperty("PickedFilePath")!.SetValue(null, text);
        await a.Tap(profile, "OnChangeAvatarClicked");
        // Nothing on the page changes for a rejected pick, so a fixed wait is used instead of a
        // condition.
        await Task.Delay(1500);

        Assert.Null(AppDevice.Get(profile, "_base64Avatar"));
        // Same checks reference identity: the avatar image keeps the very source object it had
        // before the pick.
        Assert.Same(source, await a.Ui(() => AppDevice.Get(AppDevice.Get(profile, "AvatarImage")!, "Source")));
    }

    [Fact]
    public async Task TickerShowsTheNewsFile()
    {
        var url = await TestServer.UrlAsync();
        var name = "news-" + Guid.NewGuid().ToString("N")[..8];
        var a = await AppDevice.StartAsync(url);
        await a.SignUpAsync(name, Password);
        // A route starting with two slashes is absolute and switches the Shell tab.
        await GoToAsync(a, "//MailsPage");
        await a.Until(() => a.CurrentPage.GetType().Name == "MailsPage", "the mails tab");
        var page = a.CurrentPage;
        await a.Until(() => Ticker(page).Contains("Served by the local replacement server."), "the news line in the ticker");
        // The news file's update line names this app's own version, so it stays out; the unpaid line stays in.
        Assert.DoesNotContain("A newer version", Ticker(page));
        Assert.Contains("Your license has expired", Ticker(page));
    }

    [Fact]
    public async Task TransferModalMovesTheSubscriptionHereAndItStaysUnpaid()
    {
        var url = await TestServer.UrlAsync();
        var a = await AppDevice.StartAsync(url);
        await a.SignUpAsync("sub-" + Guid.NewGuid().ToString("N")[..8], Password);
        var chats = a.CurrentPage;

        // Paid, as only a test may make it, but on another device: the page offers the transfer.
        var settings = a.Static("Terminus.Settings.Settings.UserSettings", "Instance")!;
        AppDevice.Set(settings, "IS_ACTIVE_SUB", true);
        AppDevice.Set(settings, "SUB_DEVICE_ID", "another-device");
        await a.Tap(chats, "OnAddChatClicked");
        await a.Until(() => a.CurrentPage.GetType().Name == "TransferSubscriptionModal", "the transfer modal");
        await a.Tap(a.CurrentPage, "OnTransferClicked");
        // The transfer closes the modal and returns to the same chats page object.
        await a.Until(() => a.CurrentPage == chats, "the chats after the transfer");
        // After the transfer the subscription device is this one, while the paid flag is off.
        Assert.Equal(a.DeviceId, AppDevice.Get(settings, "SUB_DEVICE_ID"));
        Assert.False((bool)AppDevice.Get(settings, "IS_ACTIVE_SUB")!);
    }

    [Fact]
    public async Task ComingSoonTabsRegisterInterestAndEveryBottomBarSwitchesTabs()
    {
        var a = await AppDevice.StartAsync(await TestServer.UrlAsync());
        await a.SignUpAsync("tab-" + Guid.NewGuid().ToString("N")[..8], Password);
        // Both coming-soon tabs open the register-interest modal, and closing it returns to the
        // same page object.
        foreach (var tab in new[] { "MailsPage", "GroupCallsPage" })
        {
            await GoToAsync(a, "//" + tab);
            await a.Until(() => a.CurrentPage.GetType().Name == tab, tab);
            var page = a.CurrentPage;
            await a.Tap(page, "OnRegisterInterestClicked");
            await a.Until(() => a.CurrentPage.GetType().Name == "RegisterInterestModal", "the register-interest modal");
            await a.Tap(a.CurrentPage, "OnCloseButtonClicked");
            await a.Until(() => a.CurrentPage == page, tab + " again");
        }
        // Each of the three start pages is tried with all four bottom-bar handlers, twelve
        // navigations, going back to the start page before each tap.
        foreach (var from in new[] { "//Profile", "//DeviceSettingsPage", "//MailsPage" })
            foreach (var (handler, tab) in new[] { ("OnCallTapped", "CallsPage"), ("OnGroupCallTapped", "GroupCallsPage"), ("OnFlashTapped", "ChatsPage"), ("OnGFlashTapped", "GroupChatsPage") })
            {
                await GoToAsync(a, from);
                // Route names equal the page type names, so the current page's name after two
                // slashes matches the route.
                await a.Until(() => "//" + a.CurrentPage.GetType().Name == from, from);
                await a.Tap(a.CurrentPage, handler);
                await a.Until(() => a.CurrentPage.GetType().Name == tab, tab + " from " + from);
            }
    }

    [Fact]
    public async Task DeviceSettingsApplyWhatTheDeviceServiceLists()
    {
        var a = await AppDevice.StartAsync(await TestServer.UrlAsync());
        await a.SignUpAsync("set-" + Guid.NewGuid().ToString("N")[..8], Password);
        await GoToAsync(a, "//DeviceSettingsPage");
        await a.Until(() => a.CurrentPage.GetType().Name == "DeviceSettingsPage", "the device settings");
        var page = a.CurrentPage;
        // This machine's device service lists no microphone, speaker or camera.
        await a.Until(() => AppDevice.Get(AppDevice.Get(page, "MicPicker")!, "ItemsSource") is IList { Count: 0 }, "the microphones");
        await a.Tap(page, "OnApplyClicked");
        // The platform records alert texts in Alerts, and the applied message is looked for there.
        await a.Until(() => ((IEnumerable)AppDevice.Get(a.Platform, "Alerts")!).Cast<string>().Contains("OK: Devices applied"), "the applied alert");
    }

    /// <summary>
    /// Joins the text of every span of the marquee's formatted text, or gives an empty string while
    /// it has none.
    /// </summary>
    static string Ticker(object page) =>
        AppDevice.Get(AppDevice.Get(page, "MarqueeLabel")!, "FormattedText") is { } text
            ? string.Concat(((IEnumerable)AppDevice.Get(text, "Spans")!).Cast<object>().Select(s => (string?)AppDevice.Get(s, "Text")))
            : "";

    static async Task<object> OpenProfileAsync(AppDevice device)
    {
        await GoToAsync(device, "//Profile");
        await device.Until(() => device.CurrentPage.GetType().Name == "Profile", "the profile");
        return device.CurrentPage;
    }

    /// <summary>
    /// Shell types belong to the started app, so the navigation state is made from its type by
    /// name; the route goes to Shell.Current.GoToAsync on the UI thread and the returned task is
    /// awaited.
    /// </summary>
    static Task GoToAsync(AppDevice device, string route) => device.UiAsync(() =>
        (Task)AppDevice.Call(device.Static("Microsoft.Maui.Controls.Shell", "Current")!, "GoToAsync",
            Activator.CreateInstance(device.Type("Microsoft.Maui.Controls.ShellNavigationState"), route))!);

    /// <summary>
    /// Writes a plain teal PNG of the given size into the device's data folder and returns its
    /// path.
    /// </summary>
    static string Picture(AppDevice device, int width, int height)
    {
        using var bitmap = new SKBitmap(width, height);
        using (var canvas = new SKCanvas(bitmap)) canvas.Clear(SKColors.Teal);
        var path = Path.Combine(device.DataDir, "face.png");
        using (var file = File.Create(path)) bitmap.Encode(file, SKEncodedImageFormat.Png, 100);
        return path;
    }

    /// <summary>
    /// Awaits a task known only as object, then reads its Result by reflection, or gives null when
    /// the task type has no such property.
    /// </summary>
    static async Task<object?> Await(object task)
    {
        await (Task)task;
        return task.GetType().GetProperty("Result")?.GetValue(task);
    }
}
