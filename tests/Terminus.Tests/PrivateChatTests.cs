/*
 * Runs two started app instances (AppDevice) against one shared test server and reaches their
 * pages, view models and services by reflection through AppDevice.Get, Set and Call. Most tests
 * first build an accepted chat with ChatAsync and open it with OpenChatAsync. They then act
 * through page handlers, or through rows that Row builds from a list's template, with Find
 * locating the tap recognizers and swipe items inside those rows. Page state is awaited with the
 * device's Until, while Poll waits off the UI threads for service queries whose task results Await
 * unwraps. Every swipe, and the header's clear and delete, is followed by ConfirmAsync, which
 * first waits for the AlertModal page.
 */
namespace Terminus.Tests;

// Private chats between two users on two devices, through the pages as the started app joins them:
// the chats tab (add, accept, open, swipe), the chat page (send, attach, open, swipe, header menu).
public class PrivateChatTests
{
    [Fact]
    public async Task TextAndImageReachTheOtherSideAndADeletedMessageGoesOnBoth()
    {
        // The chat id is the same on both devices, so Bob's page is opened with the id from
        // Alice's list.
        var (a, b, chatId) = await ChatAsync();
        // Over 190 bytes: the text goes split in two RSA-sized messages.
        var text = string.Join(" ", Enumerable.Range(0, 30).Select(i => "hello-" + i));
        var pageA = await OpenChatAsync(a, chatId);
        await a.Enter(pageA, "MessageEntry", text);
        await a.Tap(pageA, "OnSendMessage");
        var pageB = await OpenChatAsync(b, chatId);
        // Both conditions must hold: exactly two messages, and the two parts joined with one space
        // must rebuild the original text.
        await b.Until(() => Texts(pageB).Count == 2 && string.Join(" ", Texts(pageB)) == text, "bob reads the text in two parts");
        // The first part is kept so the swipe-delete below can find the same message on Alice's
        // page.
        var first = Texts(pageB)[0];

        // An image over the 10 MB limit is refused; one within it goes with its thumbnail.
        var big = Path.Combine(a.DataDir, "big.png");
        // Only the length matters: 10,485,761 bytes, one more than 10 × 1024 × 1024. The using
        // block closes the file before the app reads it.
        using (var f = File.Create(big)) f.SetLength(10 * 1024 * 1024 + 1);
        // PickedFilePath is a static property on the device's platform type, so it is set with a
        // null target. The next attach click picks this path.
        a.Platform.GetProperty("PickedFilePath")!.SetValue(null, big);
        await a.Tap(pageA, "OnAttachFileClicked");
        // This is the platform's live list of alert texts, so the Until below sees alerts added
        // after this line.
        var alerts = (List<string>)AppDevice.Get(a.Platform, "Alerts")!;
        await a.Until(() => alerts.Any(t => t.StartsWith("File too large")), "the size limit");
        // The refused file must leave the attachment preview hidden.
        Assert.False((bool)AppDevice.Get(AppDevice.Get(pageA, "AttachmentPreview")!, "IsVisible")!);

        var file = Path.Combine(a.DataDir, "photo.png");
        // A blank 300×200 bitmap is encoded as a real PNG. Its bytes are kept to compare with what
        // Bob's launcher opens.
        using (var bitmap = new SkiaSharp.SKBitmap(300, 200))
        using (var png = File.Create(file)) bitmap.Encode(png, SkiaSharp.SKEncodedImageFormat.Png, 100);
        var bytes = await File.ReadAllBytesAsync(file);
        a.Platform.GetProperty("PickedFilePath")!.SetValue(null, file);
        await a.Tap(pageA, "OnAttachFileClicked");
        await a.Until(() => (bool)AppDevice.Get(AppDevice.Get(pageA, "AttachmentPreview")!, "IsVisible")!, "the attachment is shown");
        await a.Tap(pageA, "OnSendMessage");

        // Bob's page gets the image as its own message view model, found by HasImageAttachment
        // instead of by text.
        var withFile = await FirstAsync(b, pageB, "Messages", vm => (bool)AppDevice.Get(vm, "HasImageAttachment")!, "bob gets the image");
        var attachment = AppDevice.Get(AppDevice.Get(withFile, "Model")!, "Attachment")!;
        Assert.False(string.IsNullOrEmpty((string?)AppDevice.Get(attachment, "ThumbnailBase64")));
        // Tapping the row built for that message makes the platform record the opened path in its
        // Opened list.
        await TapAsync(b, Row(pageB, "MessagesCollectionView", withFile));
        var opened = (List<string>)AppDevice.Get(b.Platform, "Opened")!;
        await b.Until(() => opened.Count == 1, "the launcher opens the file");
        // The file Bob opens must match Alice's original byte for byte.
        Assert.Equal(bytes, await File.ReadAllBytesAsync(opened[0]));

        // Alice deletes the text's first part by swipe and confirms; it goes from both pages.
        var part = await FirstAsync(a, pageA, "Messages", vm => (string?)AppDevice.Get(vm, "Message") == first, "alice's text");
        // Swipe item 0 on Alice's message row is the delete. SwipeAsync also confirms it.
        await SwipeAsync(a, Row(pageA, "MessagesCollectionView", part), 0);
        await a.Until(() => !Texts(pageA).Contains(first), "the text goes from alice's page");
        await b.Until(() => !Texts(pageB).Contains(first), "the text goes from bob's page");
    }

    [Fact]
    public async Task AnUnknownUserNameCreatesNoChat()
    {
        // This test uses a single device, so the added user name matches no account.
        var a = await AppDevice.StartAsync(await TestServer.UrlAsync());
        await a.SignUpAsync("alice-" + Guid.NewGuid().ToString("N")[..8], "secret-1");
        // AddChatAsync returns once the modal has closed, so both checks below run right after the
        // request.
        await AddChatAsync(a, "nobody-" + Guid.NewGuid().ToString("N")[..8]);
        Assert.Empty(Items(a.CurrentPage, "Chats"));
        var chats = a.Service("Terminus.BLL.Interfaces.IChatManager");
        // The list on the page and the list in the service layer must both be empty. Await unwraps
        // the Task<T> result so it can be cast to IList.
        Assert.Empty((System.Collections.IList)(await Await(AppDevice.Call(chats, "GetChatsAsync")!))!);
    }

    [Fact]
    public async Task OlderMessagesLoadOnScrollingUp()
    {
        // Only Alice's device is used. The 25 messages are created straight through ChatManager
        // rather than the page.
        var (a, _, chatId) = await ChatAsync();
        var chats = a.Service("Terminus.BLL.Interfaces.IChatManager");
        for (var i = 0; i < 25; i++)
        {
            await Await(AppDevice.Call(chats, "CreateMessageSenderAsync", "old " + i, chatId, "-")!);
            // The 5 ms pause separates the creations in time. The checks below expect "old 24" to
            // be newest and "old 0" oldest.
            await Task.Delay(5);
        }
        var page = await OpenChatAsync(a, chatId);
        // The first load holds 20 items, the newest ones ("old 5" to "old 24"), with the newest
        // last.
        await a.Until(() => Items(page).Count == 20, "the newest page");
        Assert.Equal("old 24", Texts(page)[^1]);

        // The event-args type is resolved from the app's own loaded assemblies, so its properties
        // are set by reflection.
        var scrolled = Activator.CreateInstance(a.Type("Microsoft.Maui.Controls.ItemsViewScrolledEventArgs"))!;
        AppDevice.Set(scrolled, "FirstVisibleItemIndex", 0);
        AppDevice.Set(scrolled, "LastVisibleItemIndex", 3);
        // First visible index 0 with a negative vertical delta is an upward scroll to the top.
        AppDevice.Set(scrolled, "VerticalDelta", -40.0);
        // The scroll handler is called directly on the UI thread, with the collection view as the
        // sender.
        await a.Ui(() => AppDevice.Call(page, "OnMessagesScrolled", AppDevice.Get(page, "MessagesCollectionView"), scrolled));
        // The remaining five older messages are added in front, so the count reaches 25 and "old
        // 0" becomes the first item.
        await a.Until(() => Items(page).Count == 25, "the older messages");
        Assert.Equal("old 0", Texts(page)[0]);
    }

    [Fact]
    public async Task TheSyncBringsWhatTheHubMissed()
    {
        var (a, b, chatId) = await ChatAsync();
        var pageB = await OpenChatAsync(b, chatId);
        var hubB = b.Service("Terminus.BLL.Interfaces.ICentralHubClient");
        // The client is told the close is manual before its hub connection stops. The last assert
        // checks that Bob's hub is still disconnected at the end.
        await (Task)AppDevice.Call(hubB, "ClosedManuallyAsync", true)!;
        await (Task)AppDevice.Call(hubB, "StopAsync")!;

        var pageA = await OpenChatAsync(a, chatId);
        await a.Enter(pageA, "MessageEntry", "while you were away");
        await a.Tap(pageA, "OnSendMessage");
        // With Bob's hub down, the text can only arrive through the polling sync, so the wait is
        // 60 seconds instead of the 30-second default.
        await b.Until(() => Texts(pageB).Contains("while you were away"), "the polling sync brings the text", 60);

        var text = await FirstAsync(a, pageA, "Messages", vm => (string?)AppDevice.Get(vm, "Message") == "while you were away", "alice's text");
        await SwipeAsync(a, Row(pageA, "MessagesCollectionView", text), 0);
        await b.Until(() => !Texts(pageB).Contains("while you were away"), "the removal sync takes it away", 60);
        // The hub is still disconnected, so both the text and its removal reached Bob through
        // sync.
        Assert.False((bool)AppDevice.Get(hubB, "IsConnected")!);
    }

    [Fact]
    public async Task TheHeaderMenuOpensTheDevicesClearsAndDeletesTheChat()
    {
        var (a, b, chatId) = await ChatAsync();
        var pageA = await OpenChatAsync(a, chatId);
        await a.Tap(pageA, "OnHeaderMenuClicked");
        // The menu opens first. The variations item inside it leads to the chat's devices page.
        await a.Tap(pageA, "OnHeaderChatVariationsClicked");
        await a.Until(() => a.CurrentPage.GetType().Name == "PrivateChatDevicesPage", "the chat's devices page");
        // The devices page is opened for this chat's id.
        Assert.Equal(chatId, AppDevice.Get(a.CurrentPage, "ChatId"));
        // GoToAsync returns a Task, so it runs through UiAsync. Shell.Current is read as a static
        // from the app's types.
        await a.UiAsync(() => (Task)AppDevice.Call(a.Static("Microsoft.Maui.Controls.Shell", "Current")!, "GoToAsync", Route(a, "//ChatsPage"))!);
        await a.Until(() => a.CurrentPage.GetType().Name == "ChatsPage", "back in the chats tab");

        // Navigating to the chats tab left the chat page, so it is opened again.
        pageA = await OpenChatAsync(a, chatId);
        await a.Enter(pageA, "MessageEntry", "soon gone");
        await a.Tap(pageA, "OnSendMessage");
        var pageB = await OpenChatAsync(b, chatId);
        await b.Until(() => Texts(pageB).Contains("soon gone"), "bob reads the text");

        await a.Tap(pageA, "OnHeaderClearChatClicked");
        await ConfirmAsync(a);
        // Alice's page empties after the confirmed clear.
        await a.Until(() => Items(pageA).Count == 0, "alice's page is empty");
        var chatsB = b.Service("Terminus.BLL.Interfaces.IChatManager");
        // Bob's side is checked through his ChatManager rather than a page, so the wait uses Poll.
        await Poll(async () => Count(await Await(AppDevice.Call(chatsB, "GetMessagesAsync", chatId)!)) == 0, "bob's messages are cleared");

        await a.Tap(pageA, "OnHeaderDeleteChatClicked");
        await ConfirmAsync(a);
        await a.Until(() => a.CurrentPage.GetType().Name != "ChatPage", "alice leaves the deleted chat");
        // Both devices must stop returning the chat from GetChatAsync.
        await AssertGoneAsync(a, chatId);
        await AssertGoneAsync(b, chatId);
    }

    [Fact]
    public async Task TheListClearsAndDeletesTheChat()
    {
        var (a, b, chatId) = await ChatAsync();
        var pageA = await OpenChatAsync(a, chatId);
        await a.Enter(pageA, "MessageEntry", "soon gone");
        await a.Tap(pageA, "OnSendMessage");
        var chatsB = b.Service("Terminus.BLL.Interfaces.IChatManager");
        // Bob has stored exactly one message before the list actions start.
        await Poll(async () => Count(await Await(AppDevice.Call(chatsB, "GetMessagesAsync", chatId)!)) == 1, "bob gets the text");
        await a.Tap(pageA, "OnBackClicked");
        await a.Until(() => a.CurrentPage.GetType().Name == "ChatsPage", "back in the chats tab");

        // The chats tab page is kept, because the swipes and the final count all act on it.
        var list = a.CurrentPage;
        var chat = await FirstAsync(a, list, "Chats", c => (Guid)AppDevice.Get(c, "Id")! == chatId, "the chat in the list");
        // Swipe item 0 on a chat row clears the chat's messages. Item 1 below deletes the chat.
        await SwipeAsync(a, Row(list, "ChatsCollection", chat), 0);
        await Poll(async () => Count(await Await(AppDevice.Call(chatsB, "GetMessagesAsync", chatId)!)) == 0, "bob's messages are cleared");

        // The chat item is looked up again from the current Chats list before the second swipe.
        chat = await FirstAsync(a, list, "Chats", c => (Guid)AppDevice.Get(c, "Id")! == chatId, "the chat in the list");
        await SwipeAsync(a, Row(list, "ChatsCollection", chat), 1);
        await a.Until(() => Items(list, "Chats").Count == 0, "the chat goes from alice's list");
        await AssertGoneAsync(a, chatId);
        await AssertGoneAsync(b, chatId);
    }

    // ---- helpers ----

    // Alice and Bob, each signed up on a device; Alice adds Bob from the chats tab, Bob accepts there.
    static async Task<(AppDevice, AppDevice, Guid)> ChatAsync()
    {
        // Both devices use one server URL so they can reach each other's accounts.
        var url = await TestServer.UrlAsync();
        // An 8-hex-digit suffix (the first 8 of the Guid's 32 "N" digits) keeps the user names
        // distinct across tests that share the server.
        var bob = "bob-" + Guid.NewGuid().ToString("N")[..8];
        var a = await AppDevice.StartAsync(url);
        var b = await AppDevice.StartAsync(url);
        // Both sign-ups run at the same time. After sign-up, each device's current page is its
        // chats tab.
        await Task.WhenAll(a.SignUpAsync("alice-" + Guid.NewGuid().ToString("N")[..8], "secret-1"), b.SignUpAsync(bob, "secret-1"));
        await AddChatAsync(a, bob);
        var listB = b.CurrentPage;
        // A new Bob has no other chats, so the first item in his list is the invite.
        var pending = await FirstAsync(b, listB, "Chats", _ => true, "bob gets the invite");
        // The Accept button is found inside the row built for the pending chat, by its text.
        var accept = Find(Row(listB, "ChatsCollection", pending), "Button").First(x => (string?)AppDevice.Get(x, "Text") == "Accept");
        // SendClicked raises the button's Clicked event, as a real press would.
        await b.Ui(() => AppDevice.Call(accept, "SendClicked"));
        // The chat is returned only after Alice sees both the Accepted status and Bob's public
        // key.
        var chat = await FirstAsync(a, a.CurrentPage, "Chats", c => AppDevice.Get(c, "ChatStatus")!.ToString() == "Accepted"
            && AppDevice.Get(c, "RecipientPublicKey") is string { Length: > 0 }, "alice hears bob accept");
        return (a, b, (Guid)AppDevice.Get(chat, "Id")!);
    }

    // The add button of the chats tab, on a paid client (billing is a stand-in that answers unpaid).
    static async Task AddChatAsync(AppDevice d, string userName)
    {
        // The settings singleton is read from the app's own types.
        var settings = d.Static("Terminus.Settings.Settings.UserSettings", "Instance")!;
        // SUB_DEVICE_ID is filled once the login's user data has loaded, so the writes below come
        // after it.
        await d.Until(() => AppDevice.Get(settings, "SUB_DEVICE_ID") != null, "the user data after login");
        AppDevice.Set(settings, "IS_ACTIVE_SUB", true);
        // The subscription's device is set to this device's DEVICE_ID, together with the active
        // flag.
        AppDevice.Set(settings, "SUB_DEVICE_ID", AppDevice.Get(settings, "DEVICE_ID"));
        var list = d.CurrentPage;
        await d.Tap(list, "OnAddChatClicked");
        await d.Until(() => d.CurrentPage.GetType().Name == "AddChatModal", "the add chat modal");
        await d.Enter(d.CurrentPage, "UserNameEntry", userName);
        await d.Tap(d.CurrentPage, "OnAddButtonClicked");
        // The wait ends when the modal has closed back to the list and the list's flag is cleared.
        // It does not wait for the chat to exist.
        await d.Until(() => d.CurrentPage == list && !(bool)AppDevice.Get(list, "_isModalChatOpen")!, "the chat is asked for");
    }

    // Opens the chat from its row in the chats tab.
    static async Task<object> OpenChatAsync(AppDevice d, Guid chatId)
    {
        var list = d.CurrentPage;
        // Only an Accepted chat with the given id is tapped. A pending one is skipped until its
        // status changes.
        var chat = await FirstAsync(d, list, "Chats", c => (Guid)AppDevice.Get(c, "Id")! == chatId
            && AppDevice.Get(c, "ChatStatus")!.ToString() == "Accepted", "the accepted chat in the list");
        await TapAsync(d, Row(list, "ChatsCollection", chat));
        // The chat page counts as open only once its Chat property is set.
        await d.Until(() => d.CurrentPage.GetType().Name == "ChatPage" && AppDevice.Get(d.CurrentPage, "Chat") != null, "the chat page");
        return d.CurrentPage;
    }

    /// <summary>
    /// Polls the device's ChatManager until GetChatAsync returns null, within Poll's 30-second
    /// default.
    /// </summary>
    static async Task AssertGoneAsync(AppDevice d, Guid chatId)
    {
        var chats = d.Service("Terminus.BLL.Interfaces.IChatManager");
        await Poll(async () => await Await(AppDevice.Call(chats, "GetChatAsync", chatId)!) == null, "the chat is deleted");
    }

    /// <summary>
    /// Reflection does not apply the implicit conversion from string that GoToAsync relies on, so a
    /// ShellNavigationState is built from the app's type.
    /// </summary>
    static object Route(AppDevice d, string route) => Activator.CreateInstance(d.Type("Microsoft.Maui.Controls.ShellNavigationState"), route)!;

    static async Task ConfirmAsync(AppDevice d)
    {
        // The confirmation is its own page, the AlertModal, which must be current before its
        // confirm handler is tapped.
        await d.Until(() => d.CurrentPage.GetType().Name == "AlertModal", "the confirmation");
        await d.Tap(d.CurrentPage, "OnConfirmClicked");
    }

    // A tap on a row's first tappable part, as the platform sends it.
    static async Task TapAsync(AppDevice d, object row)
    {
        // Find walks depth-first, so this picks the first TapGestureRecognizer in the row's tree.
        var tap = Find(row, "TapGestureRecognizer").First();
        // The recognizer's parent view is the sender. The command parameter is null.
        await d.Ui(() => AppDevice.Call(tap, "SendTapped", AppDevice.Get(tap, "Parent"), null));
    }

    // Invokes a row's swipe item and confirms what it asks.
    static async Task SwipeAsync(AppDevice d, object row, int item)
    {
        // The index counts SwipeItemViews in Find's depth-first order within the row.
        var swipe = Find(row, "SwipeItemView").ElementAt(item);
        // OnInvoked runs the swipe item's action, which in these tests always brings up a
        // confirmation.
        await d.Ui(() => AppDevice.Call(swipe, "OnInvoked"));
        await ConfirmAsync(d);
    }

    /// <summary>
    /// Awaits a Task&lt;T&gt; held as object, then reads its Result property by reflection, because
    /// the generic type is not known here.
    /// </summary>
    static async Task<object?> Await(object task)
    {
        await (Task)task;
        return task.GetType().GetProperty("Result")!.GetValue(task);
    }

    /// <summary>
    /// Counts a list that a reflected service call returned as object.
    /// </summary>
    static int Count(object? list) => ((System.Collections.IList)list!).Count;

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

    /// <summary>
    /// The list is copied into a new List, so later changes in the app do not disturb callers. A
    /// missing or null property gives an empty list.
    /// </summary>
    static List<object> Items(object page, string list = "Messages") =>
        ((System.Collections.IEnumerable?)AppDevice.Get(page, list))?.Cast<object>().ToList() ?? [];

    /// <summary>
    /// Message texts in list order. Messages without text, such as attachments, give null entries.
    /// </summary>
    static List<string?> Texts(object page) => Items(page).Select(vm => (string?)AppDevice.Get(vm, "Message")).ToList();

    /// <summary>
    /// The match is stored from inside Until's predicate, so the item that ended the wait is the
    /// one returned.
    /// </summary>
    static async Task<object> FirstAsync(AppDevice d, object page, string list, Func<object, bool> match, string what)
    {
        object? found = null;
        await d.Until(() => (found = Items(page, list).FirstOrDefault(match)) != null, what);
        return found!;
    }

    // The row that a list's template (or template selector) builds for an item, bound to it.
    static object Row(object page, string view, object item)
    {
        // The row is built detached from the page. Only its binding context ties it to the item.
        var list = AppDevice.Get(page, view)!;
        var template = AppDevice.Get(list, "ItemTemplate")!;
        // A template selector is recognized by its SelectTemplate method and resolved to the
        // template for this item.
        if (template.GetType().GetMethod("SelectTemplate") != null) template = AppDevice.Call(template, "SelectTemplate", item, list)!;
        var row = AppDevice.Call(template, "CreateContent")!;
        // Binding the row to the item lets the row's buttons, taps and swipes act on that item.
        AppDevice.Set(row, "BindingContext", item);
        return row;
    }

    // The views, gesture recognizers and swipe items of the given type under an element.
    static IEnumerable<object> Find(object element, string typeName)
    {
        // The element itself counts first. Then its GestureRecognizers, Children and RightItems
        // are searched, and finally its Content.
        if (element.GetType().Name == typeName) yield return element;
        foreach (var member in new[] { "GestureRecognizers", "Children", "RightItems" })
            if (element.GetType().GetProperty(member)?.GetValue(element) is System.Collections.IEnumerable items)
                foreach (var item in items)
                    foreach (var found in Find(item, typeName)) yield return found;
        // Only these members are followed, so views held under other properties are not found.
        if (element.GetType().GetProperty("Content")?.GetValue(element) is { } content)
            foreach (var found in Find(content, typeName)) yield return found;
    }
}
