/*
 * Runs group chats end to end between started app instances on the test server, through the pages
 * where possible. GroupOfTwoAsync builds the common setup: a paid user creates a group and invites
 * a second user, who accepts from the invite card, and both open the chat page. The tests then
 * send texts and files, delete, clear or remove the group, drop one side's hub, or reject an
 * invite. Each side then waits for its pages or managers to show the result. The helpers at the
 * end build templated views by hand, walk their descendants and fire their buttons and gestures
 * through the statically imported Get, Set and Call.
 */
using System.Collections;
using static Terminus.Tests.AppDevice;

namespace Terminus.Tests;

// Group chats through the pages, between two started apps (two users) on the replacement server.
public class GroupChatTests
{
    [Fact]
    public async Task MembersShareTextsAndFilesAndADeletedMessageGoesForBoth()
    {
        var (a, aChat, b, bChat) = await GroupOfTwoAsync();

        // Files (the first message of the group among them): each side sends one and the other
        // opens it, decrypted byte for byte.
        var first = await ExchangeFileAsync(a, aChat, b, bChat, "from alice");
        await ExchangeFileAsync(b, bChat, a, aChat, "from bob");
        // A second file of the same name keeps the first one's bytes apart.
        await ExchangeFileAsync(a, aChat, b, bChat, "again from alice");
        // Reopening Alice's first file at Bob still yields its own bytes, not those of the later
        // notes.txt.
        Assert.Equal(first, await File.ReadAllBytesAsync(await OpenAsync(b, bChat, "from alice")));

        // A first word longer than one RSA chunk is sent whole.
        var word = new string('w', 200);
        await SendAsync(a, aChat, word, null);
        await b.Until(() => Texts(bChat).Contains(word), "the long word at bob");

        await SendAsync(a, aChat, "hello bob", null);
        await b.Until(() => Texts(bChat).Contains("hello bob"), "alice's text at bob");
        await SendAsync(b, bChat, "hi alice", null);
        await a.Until(() => Texts(aChat).Contains("hi alice"), "bob's text at alice");

        // Alice deletes her text by its swipe item: it goes on both sides.
        var mine = await a.Ui(() => Messages(aChat).First(m => (string)Get(m, "Message")! == "hello bob"));
        // A swipe item is created on the UI thread and given the message row as CommandParameter,
        // which is what the delete handler reads.
        var swipe = await a.Ui(() => { var s = Activator.CreateInstance(a.Type("Microsoft.Maui.Controls.SwipeItemView"))!; Set(s, "CommandParameter", mine); return s; });
        await a.Tap(aChat, "OnSwipeDelete", swipe);
        // The delete asks for confirmation first; the alert with this title is confirmed.
        await CloseAlertAsync(a, "Delete message");
        await a.Until(() => !Texts(aChat).Contains("hello bob"), "the text gone at alice");
        await b.Until(() => !Texts(bChat).Contains("hello bob"), "the text gone at bob");
        // Bob's own text survives Alice's deletion.
        Assert.Contains("hi alice", await b.Ui(() => Texts(bChat)));
    }

    [Fact]
    public async Task ClearingAndDeletingTheGroupReachTheOtherMember()
    {
        var (a, aChat, b, bChat) = await GroupOfTwoAsync();
        await SendAsync(a, aChat, "soon gone", null);
        await b.Until(() => Texts(bChat).Contains("soon gone"), "the text at bob");

        await a.Tap(aChat, "OnHeaderClearChatClicked");
        await CloseAlertAsync(a, "Clear chat");
        // Bob's page exposes the chat id that the manager call needs to read his stored messages.
        var chatId = (Guid)(await b.Ui(() => Get(bChat, "ChatId")))!;
        var bChats = b.Service("Terminus.BLL.Interfaces.IGroupChatManager");
        // Bob's manager is asked directly, so the check covers the stored messages and not only
        // the page.
        await Eventually(async () => ((IList)await UiResult(b, () => Call(bChats, "GetMessagesAsync", chatId)!)).Count == 0, "the group cleared at bob");

        await a.Tap(aChat, "OnHeaderDeleteChatClicked");
        await CloseAlertAsync(a, "Delete chat");
        // Deleting the group sends Alice back to her list.
        await a.Until(() => a.CurrentPage.GetType().Name == "GroupChatsPage", "alice back on her list");
        await a.Until(() => Count(a.CurrentPage, "Chats") == 0, "the group gone at alice");
        var bList = await GroupListAsync(b);
        await b.Until(() => Count(bList, "Chats") == 0, "the group gone at bob");
    }

    [Fact]
    public async Task WithoutTheHubTheSyncBringsAMemberNewAndDeletedMessages()
    {
        var (a, aChat, b, bChat) = await GroupOfTwoAsync();
        var hub = b.Service("Terminus.BLL.Interfaces.ICentralHubClient");
        // Marking the close as manual and stopping the hub leaves Bob disconnected, so whatever
        // reaches him below can only come through the sync.
        await b.UiAsync(async () => { await (Task)Call(hub, "ClosedManuallyAsync", true)!; await (Task)Call(hub, "StopAsync")!; });

        await SendAsync(a, aChat, "while you were away", null);
        await b.Until(() => Texts(bChat).Contains("while you were away"), "the text through the sync");

        var sent = await a.Ui(() => Messages(aChat).First(m => (string)Get(m, "Message")! == "while you were away"));
        // The message is deleted through the hub's Removal part with the chat id and message id,
        // without the swipe.
        await a.UiAsync(() => (Task)Call(Hub(a, "Removal"), "DeleteGroupChatMessage", Get(Get(sent, "Model")!, "ChatId"), Get(sent, "Id"))!);
        await b.Until(() => !Texts(bChat).Contains("while you were away"), "the deletion through the sync");
        // The hub is still down, so both changes came through the sync.
        Assert.False((bool)Get(hub, "IsConnected")!);

        // Bob's second device, where he has looked alice up, gets the group through its sync.
        var other = await AppDevice.StartAsync(await TestServer.UrlAsync());
        // The second device logs in as Bob with the password SignedInAsync used.
        await other.LogInAsync((string)Get(b.Static("Terminus.Settings.Settings.UserSettings", "Instance")!, "CURRENT_USER_USERNAME")!, "secret-1");
        var users = other.Service("Terminus.BLL.Interfaces.IUserManager");
        await other.UiAsync(() => (Task)Call(users, "GetUserByUsernameAsync", Get(a.Static("Terminus.Settings.Settings.UserSettings", "Instance")!, "CURRENT_USER_USERNAME"))!);
        var otherList = await GroupListAsync(other);
        await other.Until(() => Count(otherList, "Chats") == 1, "the group on bob's second device");
    }

    [Fact]
    public async Task WithoutASubscriptionOnThisDeviceAddingAGroupOpensItsModalAndCreatesNothing()
    {
        var (a, _) = await SignedInAsync(await TestServer.UrlAsync(), "carol");
        var list = await GroupListAsync(a);

        // Unpaid: the subscription modal.
        await a.Tap(list, "OnAddChatClicked");
        await a.Until(() => a.CurrentPage.GetType().Name == "SubscriptionExpiredModal", "the subscription modal");
        await a.Tap(a.CurrentPage, "CloseModal");
        await a.Until(() => a.CurrentPage.GetType().Name == "GroupChatsPage", "the list again");

        // Paid, but on another device: the transfer modal.
        var user = a.Static("Terminus.Settings.Settings.UserSettings", "Instance")!;
        Set(user, "IS_ACTIVE_SUB", true);
        Set(user, "SUB_DEVICE_ID", "another-device");
        await a.Tap(list, "OnAddChatClicked");
        await a.Until(() => a.CurrentPage.GetType().Name == "TransferSubscriptionModal", "the transfer modal");

        // Neither modal created a group, either in the manager's store or on the page.
        Assert.Empty((IList)await UiResult(a, () => Call(a.Service("Terminus.BLL.Interfaces.IGroupChatManager"), "GetChatsAsync")!));
        Assert.Equal(0, await a.Ui(() => Count(list, "Chats")));
    }

    [Fact]
    public async Task ARejectedInviteLeavesTheInviteeOutside()
    {
        var url = await TestServer.UrlAsync();
        var (a, _) = await SignedInAsync(url, "dave");
        var (b, erin) = await SignedInAsync(url, "erin");
        Paid(a);
        var aList = await GroupListAsync(a);
        // The group is created and the invite sent straight through the hub's GroupChats part,
        // bypassing the pages.
        await a.UiAsync(() => (Task)Call(Hub(a, "GroupChats"), "CreateChat", "Club")!);
        await a.Until(() => Count(aList, "Chats") == 1, "the new group");
        var chatId = (Guid)(await a.Ui(() => Get(((IList)Get(aList, "Chats")!)[0]!, "Id")))!;
        await a.UiAsync(() => (Task)Call(Hub(a, "GroupChats"), "CreateChatInvite", chatId, erin)!);

        var bList = await GroupListAsync(b);
        await b.Until(() => Count(bList, "Invites") == 1, "the invite on erin's list");
        // Erin rejects through the invite card's Reject button.
        await b.Ui(() => Click(InviteCard(bList), "Reject"));
        await b.Until(() => Count(bList, "Invites") == 0, "the invite gone from erin's list");
        Assert.Equal(0, await b.Ui(() => Count(bList, "Chats")));

        // Alice hears of it, and erin's next syncs bring her no group.
        var invites = a.Service("Terminus.BLL.Interfaces.IGroupChatInvitesManager");
        // The inviter's invites manager is polled until one of its invites has the Rejected
        // status.
        await Eventually(async () => ((IList)await UiResult(a, () => Call(invites, "GetChatsInvitesAsync")!)).Cast<object>().Any(i => Get(i, "Status")!.ToString() == "Rejected"), "the rejection at alice");
        // A fixed five-second wait lets further syncs run before checking that Erin still has no
        // group.
        await Task.Delay(5000);
        Assert.Equal(0, await b.Ui(() => Count(bList, "Chats")));
    }

    // ---- helpers: the devices, driven through the pages ----

    // Alice (paid) creates a group on her list and invites bob, who accepts on his: both open it.
    static async Task<(AppDevice, object, AppDevice, object)> GroupOfTwoAsync()
    {
        var url = await TestServer.UrlAsync();
        var (a, _) = await SignedInAsync(url, "alice");
        var (b, bob) = await SignedInAsync(url, "bob");
        // Only the inviter is made paid, since adding a group needs a subscription on the device;
        // the invitee accepts unpaid.
        Paid(a);

        var aList = await GroupListAsync(a);
        await a.Tap(aList, "OnAddChatClicked");
        await a.Until(() => a.CurrentPage.GetType().Name == "CreateGroupChatModal", "the create-group modal");
        var modal = a.CurrentPage;
        await a.Enter(modal, "NameEntry", "Crew");
        await a.Tap(modal, "OnAddButtonClicked");
        await a.Until(() => Count(aList, "Chats") == 1, "the new group in the list");
        var aChat = await OpenAsync(a, aList);

        await a.Tap(aChat, "OnInviteClicked");
        await a.Until(() => a.CurrentPage.GetType().Name == "AddUserToGroupChatModal", "the invite modal");
        modal = a.CurrentPage;
        await a.Enter(modal, "UserNameEntry", bob);
        await a.Tap(modal, "OnAddButtonClicked");
        // The invite modal ends with a success alert that must be confirmed before the page is
        // used again.
        await CloseAlertAsync(a, "Successfully Sent");

        // Bob accepts through the invite card's own button.
        var bList = await GroupListAsync(b);
        await b.Until(() => Count(bList, "Invites") == 1, "the invite on bob's list");
        await b.Ui(() => Click(InviteCard(bList), "Accept"));
        // Accepting moves the entry from Invites to Chats.
        await b.Until(() => Count(bList, "Chats") == 1 && Count(bList, "Invites") == 0, "the group on bob's list");
        return (a, aChat, b, await OpenAsync(b, bList));
    }

    static async Task<(AppDevice, string)> SignedInAsync(string url, string name)
    {
        // A random suffix keeps names unique across tests that share the server.
        var user = name + "-" + Guid.NewGuid().ToString("N")[..8];
        var d = await AppDevice.StartAsync(url);
        await d.SignUpAsync(user, "secret-1");
        return (d, user);
    }

    // Test code alone makes a client paid: the server answers unpaid.
    static void Paid(AppDevice d)
    {
        var user = d.Static("Terminus.Settings.Settings.UserSettings", "Instance")!;
        Set(user, "IS_ACTIVE_SUB", true);
        // The subscription device is set to the device's own id, so this device counts as the paid
        // one.
        Set(user, "SUB_DEVICE_ID", Get(user, "DEVICE_ID"));
    }

    /// <summary>
    /// Returns a named part of the device's hub client, such as GroupChats or Removal.
    /// </summary>
    static object Hub(AppDevice d, string part) => Get(d.Service("Terminus.BLL.Interfaces.ICentralHubClient"), part)!;

    static async Task<object> GroupListAsync(AppDevice d)
    {
        var shell = d.Static("Microsoft.Maui.Controls.Shell", "Current")!;
        // Two slashes make the route absolute, switching to the group chats tab.
        await d.UiAsync(() => (Task)Call(shell, "GoToAsync", Activator.CreateInstance(d.Type("Microsoft.Maui.Controls.ShellNavigationState"), "//GroupChatsPage"))!);
        await d.Until(() => d.CurrentPage.GetType().Name == "GroupChatsPage", "the group chats tab");
        return d.CurrentPage;
    }

    static async Task<object> OpenAsync(AppDevice d, object list)
    {
        // A tap on the first row, as the list's XAML template builds it.
        await d.Ui(() =>
        {
            // The chat list is the first CollectionView in the page that is not the invites view.
            var view = Descendants(Get(list, "Content")!).First(v => v.GetType().Name == "CollectionView" && v != Get(list, "InvitesView"));
            var row = Call(Get(view, "ItemTemplate")!, "CreateContent")!;
            Set(row, "BindingContext", ((IList)Get(list, "Chats")!)[0]);
            // The first descendant with a gesture recognizer is the tappable area, and its first
            // recognizer receives the tap.
            var tappable = Descendants(row).First(v => ((IList)Get(v, "GestureRecognizers")!).Count > 0);
            return Call(((IList)Get(tappable, "GestureRecognizers")!)[0]!, "SendTapped", tappable, null);
        });
        await d.Until(() => d.CurrentPage.GetType().Name == "GroupChatPage", "the group chat page");
        var page = d.CurrentPage;
        // The page counts as open only once its Chat is loaded.
        await d.Until(() => Get(page, "Chat") != null, "the chat loaded");
        return page;
    }

    static async Task SendAsync(AppDevice d, object page, string text, string? file)
    {
        // A file is attached first through the platform's picked path; the visible preview shows
        // the attachment is ready before the text is sent.
        if (file != null)
        {
            d.Platform.GetProperty("PickedFilePath")!.SetValue(null, file);
            await d.Tap(page, "OnAttachFileClicked");
            await d.Until(() => (bool)Get(Get(page, "AttachmentPreview")!, "IsVisible")!, "the attachment preview");
        }
        await d.Enter(page, "MessageEntry", text);
        await d.Tap(page, "OnSendMessage");
    }

    static async Task<byte[]> ExchangeFileAsync(AppDevice from, object fromPage, AppDevice to, object toPage, string text)
    {
        // Each file gets its own folder but the same name, notes.txt, so files differ only by
        // content.
        var file = Path.Combine(from.DataDir, Guid.NewGuid().ToString("N"), "notes.txt");
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        // 16 GUID bytes followed by 3000 zeros make each file 3016 bytes and unique.
        var bytes = Guid.NewGuid().ToByteArray().Concat(new byte[3000]).ToArray();
        await File.WriteAllBytesAsync(file, bytes);
        await SendAsync(from, fromPage, text, file);
        // The wait needs a message with this text that also carries an attachment.
        await to.Until(() => Messages(toPage).Any(m => (string)Get(m, "Message")! == text && (bool)Get(m, "HasAttachment")!), "the file message at the other side");
        Assert.Equal(bytes, await File.ReadAllBytesAsync(await OpenAsync(to, toPage, text)));
        return bytes;
    }

    static async Task<string> OpenAsync(AppDevice to, object toPage, string text)
    {
        // The platform records each opened file path in Opened, and the count taken first shows
        // when a new one arrives.
        var opened = (IList)Get(to.Platform, "Opened")!;
        var before = opened.Count;
        await to.Ui(() =>
        {
            // A bare Grid bound to the message is passed as the sender, the way a row of the list
            // would be.
            var row = Activator.CreateInstance(to.Type("Microsoft.Maui.Controls.Grid"))!;
            Set(row, "BindingContext", Messages(toPage).First(m => (string)Get(m, "Message")! == text));
            return Call(toPage, "OnAttachmentTapped", row, EventArgs.Empty);
        });
        // The list is read under a lock on it, and Until is given 60 as its limit here.
        await to.Until(() => { lock (opened) return opened.Count > before; }, "the opened attachment", 60);
        // The newest entry is the path the app opened for this attachment.
        lock (opened) return (string)opened[^1]!;
    }

    static async Task CloseAlertAsync(AppDevice d, string title)
    {
        // Waits for an alert with the given title, then confirms it.
        await d.Until(() => d.CurrentPage.GetType().Name == "AlertModal" && (string)Get(Get(d.CurrentPage, "TitleLabel")!, "Text")! == title, "the alert " + title);
        await d.Tap(d.CurrentPage, "OnConfirmClicked");
    }

    // The invite card as the list's template builds it, bound to the first invite.
    static object InviteCard(object list)
    {
        var template = Get(Get(list, "InvitesView")!, "ItemTemplate")!;
        var card = Call(template, "CreateContent")!;
        Set(card, "BindingContext", ((IList)Get(list, "Invites")!)[0]);
        return card;
    }

    /// <summary>
    /// Finds the first button with this text among the view's descendants and fires its click.
    /// </summary>
    static object Click(object view, string text)
    {
        var button = Descendants(view).First(v => v.GetType().Name == "Button" && (string?)Get(v, "Text") == text);
        return Call(button, "SendClicked")!;
    }

    /// <summary>
    /// Yields the view and then, depth first, whatever its Content and Children properties hold;
    /// views reachable only through other properties are not visited.
    /// </summary>
    static IEnumerable<object> Descendants(object view)
    {
        yield return view;
        if (view.GetType().GetProperty("Content")?.GetValue(view) is { } content)
            foreach (var v in Descendants(content)) yield return v;
        if (view.GetType().GetProperty("Children")?.GetValue(view) is IEnumerable children)
            foreach (var child in children) foreach (var v in Descendants(child)) yield return v;
    }

    /// <summary>
    /// Polls the async condition every 200 ms and throws a TimeoutException naming what was awaited
    /// once 30 seconds have passed.
    /// </summary>
    static async Task Eventually(Func<Task<bool>> condition, string what)
    {
        for (var end = DateTime.UtcNow.AddSeconds(30); !await condition(); await Task.Delay(200))
            if (DateTime.UtcNow > end) throw new TimeoutException("Waited for: " + what);
    }

    /// <summary>
    /// Runs the function on the UI thread, expects a Task from it, awaits that task and returns its
    /// Result.
    /// </summary>
    static async Task<object> UiResult(AppDevice d, Func<object> f)
    {
        var task = (Task)await d.Ui(f);
        await task;
        return Get(task, "Result")!;
    }

    /// <summary>
    /// Gives the size of a named list property; Messages and Texts below read the page's message
    /// rows and their texts.
    /// </summary>
    static int Count(object page, string list) => ((IList)Get(page, list)!).Count;
    static List<object> Messages(object page) => ((IEnumerable)Get(page, "Messages")!).Cast<object>().ToList();
    static List<string> Texts(object page) => Messages(page).Select(m => (string)Get(m, "Message")!).ToList();
}
