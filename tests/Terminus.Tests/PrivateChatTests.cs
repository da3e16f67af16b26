namespace Terminus.Tests;

// Private chats between two users on two devices, through the pages as the started app joins them.
public class PrivateChatTests
{
    [Fact]
    public async Task TextAndImageReachTheOtherSideAndADeletedMessageGoesOnBoth()
    {
        var (a, b, chatId, bob) = await ChatAsync();
        // Over 190 bytes: the text goes split in two RSA-sized messages.
        var text = string.Join(" ", Enumerable.Range(0, 30).Select(i => "hello-" + i));
        var pageA = await OpenChatAsync(a, chatId, bob);
        await a.Enter(pageA, "MessageEntry", text);
        await a.Tap(pageA, "OnSendMessage");
        var pageB = await OpenChatAsync(b, chatId, "alice");
        await b.Until(() => Texts(pageB).Count == 2 && string.Join(" ", Texts(pageB)) == text, "bob reads the text in two parts");
        var first = Texts(pageB)[0];

        // An image over the 10 MB limit is refused; one within it goes with its thumbnail.
        var big = Path.Combine(a.DataDir, "big.png");
        using (var f = File.Create(big)) f.SetLength(10 * 1024 * 1024 + 1);
        a.Platform.GetProperty("PickedFilePath")!.SetValue(null, big);
        await a.Tap(pageA, "OnAttachFileClicked");
        var alerts = (List<string>)AppDevice.Get(a.Platform, "Alerts")!;
        await a.Until(() => alerts.Any(t => t.StartsWith("File too large")), "the size limit");
        Assert.False((bool)AppDevice.Get(AppDevice.Get(pageA, "AttachmentPreview")!, "IsVisible")!);

        var file = Path.Combine(a.DataDir, "photo.png");
        using (var bitmap = new SkiaSharp.SKBitmap(300, 200))
        using (var png = File.Create(file)) bitmap.Encode(png, SkiaSharp.SKEncodedImageFormat.Png, 100);
        var bytes = await File.ReadAllBytesAsync(file);
        a.Platform.GetProperty("PickedFilePath")!.SetValue(null, file);
        await a.Tap(pageA, "OnAttachFileClicked");
        await a.Until(() => (bool)AppDevice.Get(AppDevice.Get(pageA, "AttachmentPreview")!, "IsVisible")!, "the attachment is shown");
        await a.Tap(pageA, "OnSendMessage");

        var withFile = await FirstAsync(b, pageB, vm => (bool)AppDevice.Get(vm, "HasImageAttachment")!, "bob gets the image");
        var attachment = AppDevice.Get(AppDevice.Get(withFile, "Model")!, "Attachment")!;
        Assert.False(string.IsNullOrEmpty((string?)AppDevice.Get(attachment, "ThumbnailBase64")));
        var tap = Tappable(Row(pageB, withFile), "TapGestureRecognizer").First();
        await b.Ui(() => AppDevice.Call(tap, "SendTapped", AppDevice.Get(tap, "Parent"), null));
        var opened = (List<string>)AppDevice.Get(b.Platform, "Opened")!;
        await b.Until(() => opened.Count == 1, "the launcher opens the file");
        Assert.Equal(bytes, await File.ReadAllBytesAsync(opened[0]));

        // Alice deletes her text by swipe and confirms; it goes from both pages.
        var part = await FirstAsync(a, pageA, vm => (string?)AppDevice.Get(vm, "Message") == first, "alice's text");
        await a.Ui(() => AppDevice.Call(Tappable(Row(pageA, part), "SwipeItemView").First(), "OnInvoked"));
        await ConfirmAsync(a);
        await a.Until(() => !Texts(pageA).Contains(first), "the text goes from alice's page");
        await b.Until(() => !Texts(pageB).Contains(first), "the text goes from bob's page");
    }

    [Fact]
    public async Task OlderMessagesLoadOnScrollingUp()
    {
        var (a, b, chatId, bob) = await ChatAsync();
        var chats = a.Service("Terminus.BLL.Interfaces.IChatManager");
        for (var i = 0; i < 25; i++)
        {
            await Await(AppDevice.Call(chats, "CreateMessageSenderAsync", "old " + i, chatId, "-")!);
            await Task.Delay(5);
        }
        var page = await OpenChatAsync(a, chatId, bob);
        await a.Until(() => Items(page).Count == 20, "the newest page");
        Assert.Equal("old 24", Texts(page)[^1]);

        var scrolled = Activator.CreateInstance(a.Type("Microsoft.Maui.Controls.ItemsViewScrolledEventArgs"))!;
        AppDevice.Set(scrolled, "FirstVisibleItemIndex", 0);
        AppDevice.Set(scrolled, "LastVisibleItemIndex", 3);
        AppDevice.Set(scrolled, "VerticalDelta", -40.0);
        await a.Ui(() => AppDevice.Call(page, "OnMessagesScrolled", AppDevice.Get(page, "MessagesCollectionView"), scrolled));
        await a.Until(() => Items(page).Count == 25, "the older messages");
        Assert.Equal("old 0", Texts(page)[0]);
    }

    [Fact]
    public async Task TheSyncBringsWhatTheHubMissed()
    {
        var (a, b, chatId, bob) = await ChatAsync();
        var pageB = await OpenChatAsync(b, chatId, "alice");
        var hubB = b.Service("Terminus.BLL.Interfaces.ICentralHubClient");
        await (Task)AppDevice.Call(hubB, "ClosedManuallyAsync", true)!;
        await (Task)AppDevice.Call(hubB, "StopAsync")!;

        var pageA = await OpenChatAsync(a, chatId, bob);
        await a.Enter(pageA, "MessageEntry", "while you were away");
        await a.Tap(pageA, "OnSendMessage");
        await b.Until(() => Texts(pageB).Contains("while you were away"), "the polling sync brings the text", 60);

        var text = await FirstAsync(a, pageA, vm => (string?)AppDevice.Get(vm, "Message") == "while you were away", "alice's text");
        await a.Ui(() => AppDevice.Call(Tappable(Row(pageA, text), "SwipeItemView").First(), "OnInvoked"));
        await ConfirmAsync(a);
        await b.Until(() => !Texts(pageB).Contains("while you were away"), "the removal sync takes it away", 60);
        Assert.False((bool)AppDevice.Get(hubB, "IsConnected")!);
    }

    [Fact]
    public async Task TheHeaderMenuOpensTheDevicesClearsAndDeletesTheChat()
    {
        var (a, b, chatId, bob) = await ChatAsync();
        var pageA = await OpenChatAsync(a, chatId, bob);
        await a.Tap(pageA, "OnHeaderMenuClicked");
        await a.Tap(pageA, "OnHeaderChatVariationsClicked");
        await a.Until(() => a.CurrentPage.GetType().Name == "PrivateChatDevicesPage", "the chat's devices page");
        Assert.Equal(chatId, AppDevice.Get(a.CurrentPage, "ChatId"));
        pageA = await OpenChatAsync(a, chatId, bob);

        await a.Enter(pageA, "MessageEntry", "soon gone");
        await a.Tap(pageA, "OnSendMessage");
        var pageB = await OpenChatAsync(b, chatId, "alice");
        await b.Until(() => Texts(pageB).Contains("soon gone"), "bob reads the text");

        await a.Tap(pageA, "OnHeaderClearChatClicked");
        await ConfirmAsync(a);
        await a.Until(() => Items(pageA).Count == 0, "alice's page is empty");
        var chatsB = b.Service("Terminus.BLL.Interfaces.IChatManager");
        await Poll(async () => ((System.Collections.IList)(await Await(AppDevice.Call(chatsB, "GetMessagesAsync", chatId)!))!).Count == 0, "bob's messages are cleared");

        await a.Tap(pageA, "OnHeaderDeleteChatClicked");
        await ConfirmAsync(a);
        await a.Until(() => a.CurrentPage.GetType().Name != "ChatPage", "alice leaves the deleted chat");
        await Poll(async () => await Await(AppDevice.Call(chatsB, "GetChatAsync", chatId)!) == null, "bob's chat is deleted");
        var chatsA = a.Service("Terminus.BLL.Interfaces.IChatManager");
        Assert.Null(await Await(AppDevice.Call(chatsA, "GetChatAsync", chatId)!));
    }

    static async Task ConfirmAsync(AppDevice d)
    {
        await d.Until(() => d.CurrentPage.GetType().Name == "AlertModal", "the confirmation");
        await d.Tap(d.CurrentPage, "OnConfirmClicked");
    }

    // Alice and Bob, each signed in on a device, in an accepted chat that Alice started.
    static async Task<(AppDevice, AppDevice, Guid, string)> ChatAsync()
    {
        var url = await TestServer.UrlAsync();
        var bob = "bob-" + Guid.NewGuid().ToString("N")[..8];
        var a = await SignedInAsync(url, "alice-" + Guid.NewGuid().ToString("N")[..8]);
        var b = await SignedInAsync(url, bob);
        return (a, b, await StartChatAsync(a, b, bob), bob);
    }

    // ---- helpers ----

    static async Task<AppDevice> SignedInAsync(string url, string name)
    {
        var d = await AppDevice.StartAsync(url);
        await d.Until(() => d.CurrentPage.GetType().Name == "IntroPage", "the intro");
        var (publicKey, privateKey) = await (Task<(string, string)>)AppDevice.Call(d.Service("Terminus.BLL.Interfaces.IKeysManager"), "GenerateKeysAsync")!;
        var encryption = d.Service("Terminus.BLL.Interfaces.Encryption.IEncryptionService");
        var model = Activator.CreateInstance(d.Type("Terminus.DAL.Models.LocalModels.Authentication.RegisterModel"))!;
        AppDevice.Set(model, "UserName", name);
        AppDevice.Set(model, "Password", "secret-1");
        AppDevice.Set(model, "FullName", name);
        AppDevice.Set(model, "PublicKey", publicKey);
        AppDevice.Set(model, "PrivateKey", encryption.GetType().GetMethod("Encrypt")!.MakeGenericMethod(typeof(string)).Invoke(encryption, [privateKey]));
        var api = d.Service("Terminus.BLL.Interfaces.IApiService");
        var auth = (string)d.Static("Terminus.Settings.Settings.GlobalSettings", "Instance")!.GetType().GetProperty("API_AUTH")!.GetValue(d.Static("Terminus.Settings.Settings.GlobalSettings", "Instance"))!;
        var send = api.GetType().GetMethod("SendRequestAsync")!.MakeGenericMethod(model.GetType(), d.Type("Terminus.DAL.Models.LocalModels.Authentication.AuthData"));
        await (Task)send.Invoke(api, [auth + "Register", model])!;

        var shell = d.Static("Microsoft.Maui.Controls.Shell", "Current")!;
        await d.UiAsync(() => (Task)AppDevice.Call(shell, "InitializeAfterIntro")!);
        await d.Until(() => d.CurrentPage.GetType().Name == "AuthPage", "the login page");
        var login = d.CurrentPage;
        await d.Enter(login, "UsernameEntry", name);
        await d.Enter(login, "PasswordEntry", "secret-1");
        await d.Tap(login, "OnLoginClicked");
        await d.Until(() => d.Static("Terminus.Settings.Settings.UserSettings", "Instance") is { } u && AppDevice.Get(u, "CURRENT_USER_ID") != null, "signed in");
        // TEMP until ChatsPage joins: the login stops at //ChatsPage before it starts the tasks.
        if (!(bool)AppDevice.Get(d.Service("Terminus.BLL.Interfaces.ICentralHubClient"), "IsConnected")!)
            await (Task)AppDevice.Call(d.Service("Terminus.BLL.Interfaces.IMergeService"), "StartTasksAsync")!;
        return d;
    }

    static object Hub(AppDevice d, string part) => AppDevice.Get(d.Service("Terminus.BLL.Interfaces.ICentralHubClient"), part)!;

    static async Task<Guid> StartChatAsync(AppDevice a, AppDevice b, string bobName)
    {
        await (Task)AppDevice.Call(Hub(a, "PrivateChats"), "CreateChat", bobName)!;
        var chats = b.Service("Terminus.BLL.Interfaces.IChatManager");
        Guid chatId = default;
        await Poll(async () =>
        {
            var list = (System.Collections.IList)(await Await(AppDevice.Call(chats, "GetChatsAsync")!))!;
            if (list.Count > 0) chatId = (Guid)AppDevice.Get(list[0]!, "Id")!;
            return list.Count > 0;
        }, "bob gets the invite");
        await (Task)AppDevice.Call(Hub(b, "PrivateChats"), "AcceptChat", chatId)!;
        var chatsA = a.Service("Terminus.BLL.Interfaces.IChatManager");
        await Poll(async () => AppDevice.Get((await Await(AppDevice.Call(chatsA, "GetChatAsync", chatId)!))!, "RecipientPublicKey") is string { Length: > 0 }, "alice hears bob accept");
        return chatId;
    }

    static async Task<object> OpenChatAsync(AppDevice d, Guid chatId, string name)
    {
        var shell = d.Static("Microsoft.Maui.Controls.Shell", "Current")!;
        await d.UiAsync(() => (Task)AppDevice.Call(shell, "GoToAsync", Activator.CreateInstance(d.Type("Microsoft.Maui.Controls.ShellNavigationState"), $"/ChatPage?chatId={chatId}&name={name}")!)!);
        await d.Until(() => d.CurrentPage.GetType().Name == "ChatPage" && AppDevice.Get(d.CurrentPage, "Chat") != null, "the chat page");
        return d.CurrentPage;
    }

    static async Task<object?> Await(object task)
    {
        await (Task)task;
        return task.GetType().GetProperty("Result")!.GetValue(task);
    }

    // Waits off the devices' UI threads, for conditions that query a device's services.
    static async Task Poll(Func<Task<bool>> condition, string what, int seconds = 30)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!await condition())
        {
            if (DateTime.UtcNow > end) throw new TimeoutException("Waited for: " + what);
            await Task.Delay(100);
        }
    }

    static List<object> Items(object page) => ((System.Collections.IEnumerable?)AppDevice.Get(page, "Messages"))?.Cast<object>().ToList() ?? [];

    static List<string?> Texts(object page) => Items(page).Select(vm => (string?)AppDevice.Get(vm, "Message")).ToList();

    static async Task<object> FirstAsync(AppDevice d, object page, Func<object, bool> match, string what)
    {
        object? found = null;
        await d.Until(() => (found = Items(page).FirstOrDefault(match)) != null, what);
        return found!;
    }

    // The row that the page's template selector builds for a message, bound to it.
    static object Row(object page, object vm)
    {
        var list = AppDevice.Get(page, "MessagesCollectionView")!;
        var template = AppDevice.Call(AppDevice.Get(list, "ItemTemplate")!, "SelectTemplate", vm, list)!;
        var row = AppDevice.Call(template, "CreateContent")!;
        AppDevice.Set(row, "BindingContext", vm);
        return row;
    }

    // The views' gesture recognizers and swipe items of the given type under an element.
    static IEnumerable<object> Tappable(object element, string typeName)
    {
        if (element.GetType().Name == typeName) yield return element;
        foreach (var member in new[] { "GestureRecognizers", "Children", "RightItems" })
            if (element.GetType().GetProperty(member)?.GetValue(element) is System.Collections.IEnumerable items)
                foreach (var item in items)
                    foreach (var found in Tappable(item, typeName)) yield return found;
        if (element.GetType().GetProperty("Content")?.GetValue(element) is { } content)
            foreach (var found in Tappable(content, typeName)) yield return found;
    }
}
