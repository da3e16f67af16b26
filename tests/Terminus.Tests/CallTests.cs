/*
 * Makes calls between users signed up on separate started devices against a shared test server.
 * The caller taps a call button on the Calls tab and both sides open CallPage; tests then accept,
 * reject, cancel or hang up and wait for the pages to close back to CallsPage. TwoUsersAsync and
 * CallAsync set up most cases. The page's private state, such as _pageState, _ringPlayer and the
 * session key, is read by reflection. The push case instead sends a PushIntentMessage through the
 * app's default messenger.
 */
namespace Terminus.Tests;

// Calls between two users, each on a started app, through the Calls tab, the call page and the hub.
public class CallTests
{
    [Fact]
    public async Task AcceptedCallGoesActiveAndHangingUpClosesTheOtherSide()
    {
        var (a, b, bName) = await TwoUsersAsync();
        // The video handler, so the caller's page records the video media type.
        var callerPage = await CallAsync(a, b, bName, "OnVideoCallUserTapped");
        var calleePage = b.CurrentPage;
        Assert.Equal("video", AppDevice.Get(callerPage, "CallMediaType"));
        // Both sides ring, from the app's own sound files, until the call is accepted.
        await a.Until(() => AppDevice.Get(callerPage, "_ringPlayer") is { } ring && (bool)AppDevice.Get(ring, "IsPlaying")!, "the caller's ring");
        await b.Until(() => AppDevice.Get(calleePage, "_ringPlayer") is { } ring && (bool)AppDevice.Get(ring, "IsPlaying")!, "the callee's ring");

        await b.Tap(calleePage, "AcceptIncomingCall");
        // Active state alone is not enough; the waiting overlay must also be hidden.
        await a.Until(() => AppDevice.Get(callerPage, "_pageState")!.ToString() == "Active"
            && !(bool)AppDevice.Get(AppDevice.Get(callerPage, "WaitingOverlay")!, "IsVisible")!, "the caller's page goes active");
        // Accepting clears both ring players to null.
        Assert.Null(AppDevice.Get(callerPage, "_ringPlayer"));
        Assert.Null(AppDevice.Get(calleePage, "_ringPlayer"));

        // The caller's media key reaches the callee's page through the server, and back on accept.
        Assert.NotNull(AppDevice.Get(calleePage, "SessionKey"));
        // Equal key and nonce on both pages show that the caller's values reached the callee
        // through the server.
        Assert.Equal(AppDevice.Get(calleePage, "SessionKey"), AppDevice.Get(callerPage, "SessionKey"));
        Assert.Equal(AppDevice.Get(calleePage, "SessionNonce"), AppDevice.Get(callerPage, "SessionNonce"));

        await a.Tap(callerPage, "ToggleMicClick");
        // Read with no wait after the tap, so the mic toggle updates IsAudioActive within the
        // handler.
        Assert.False((bool)AppDevice.Get(callerPage, "IsAudioActive")!);
        // No browser engine lists devices here: the sheet opens empty after its wait and closes.
        var sheet = AppDevice.Get(callerPage, "DeviceSheetOverlay")!;
        await a.Tap(callerPage, "OpenDeviceSheetClicked");
        // An exact Opacity of 1 means the sheet's opening animation has finished, not just
        // started.
        await a.Until(() => (bool)AppDevice.Get(sheet, "IsVisible")! && (double)AppDevice.Get(sheet, "Opacity")! == 1, "the device sheet");
        await a.Tap(callerPage, "CancelDeviceSheetClicked");
        await a.Until(() => !(bool)AppDevice.Get(sheet, "IsVisible")!, "the device sheet closes");

        await a.Tap(callerPage, "EndCallClick");
        await a.Until(() => a.CurrentPage.GetType().Name == "CallsPage", "the caller's page closes");
        // One hang-up closes both pages, the callee's through the server.
        await b.Until(() => b.CurrentPage.GetType().Name == "CallsPage", "the callee's page closes");
    }

    [Fact]
    public async Task RejectedCallClosesTheCallersPage()
    {
        var (a, b, bName) = await TwoUsersAsync();
        await CallAsync(a, b, bName, "OnCallUserTapped");

        // After CallAsync, B's current page is the incoming CallPage.
        await b.Tap(b.CurrentPage, "RejectIncomingCall");
        await b.Until(() => b.CurrentPage.GetType().Name == "CallsPage", "the callee's page closes");
        await a.Until(() => a.CurrentPage.GetType().Name == "CallsPage", "the caller's page closes");
    }

    [Fact]
    public async Task CancelledCallClosesTheCalleesPage()
    {
        var (a, b, bName) = await TwoUsersAsync();
        var callerPage = await CallAsync(a, b, bName, "OnCallUserTapped");

        await a.Tap(callerPage, "CancelOutgoingCall");
        await a.Until(() => a.CurrentPage.GetType().Name == "CallsPage", "the caller's page closes");
        await b.Until(() => b.CurrentPage.GetType().Name == "CallsPage", "the callee's page closes");
    }

    [Fact]
    public async Task AcceptingOnOneDeviceClosesTheRingOnTheOther()
    {
        var (a, b, bName) = await TwoUsersAsync();
        // A second device logs in as B, so two devices ring for the same call.
        var b2 = await AppDevice.StartAsync(await TestServer.UrlAsync());
        await b2.LogInAsync(bName, "secret");
        await ShowCallsAsync(b2);
        await CallAsync(a, b, bName, "OnCallUserTapped");
        await b2.Until(() => b2.CurrentPage.GetType().Name == "CallPage", "the ring on the other device");

        await b.Tap(b.CurrentPage, "AcceptIncomingCall");
        await b2.Until(() => b2.CurrentPage.GetType().Name == "CallsPage", "the other device's ring closes");
        // B's page is read on its UI thread and is still the call page after accepting.
        Assert.Equal("CallPage", (await b.Ui(() => b.CurrentPage)).GetType().Name);
    }

    [Fact]
    public async Task WhileTheHubIsDownPollingFindsTheIncomingCall()
    {
        var (a, b, bName) = await TwoUsersAsync();
        var hub = b.Service("Terminus.BLL.Interfaces.ICentralHubClient");
        // The hub is marked as closed manually before its connection stops, so it stays down while
        // the call is made.
        await b.UiAsync(async () =>
        {
            await (Task)AppDevice.Call(hub, "ClosedManuallyAsync", true)!;
            await (Task)AppDevice.Call(AppDevice.Get(hub, "Connection")!, "StopAsync", CancellationToken.None)!;
        });
        Assert.False((bool)AppDevice.Get(hub, "IsConnected")!);

        // CallAsync still waits for B's incoming page, which must now come from polling.
        await CallAsync(a, b, bName, "OnCallUserTapped");
    }

    [Fact]
    public async Task AnIncomingCallFromAPushRingsForItsRemainingSecondsThenCloses()
    {
        var b = await AppDevice.StartAsync(await TestServer.UrlAsync());
        await b.SignUpAsync("bob-" + Guid.NewGuid().ToString("N")[..8], "secret");
        await ShowCallsAsync(b);
        // With secondsRemaining=1 the ring should end after about a second, closing the page.
        var route = "/CallPage?type=incoming&username=caller&name=Caller&uniqueCallId=" + Guid.NewGuid() + "_audio&secondsRemaining=1&privateCallId=" + Guid.NewGuid();
        var message = Activator.CreateInstance(b.Type("Terminus.Helpers.PushIntentMessage"), route)!;
        var messenger = b.Static("CommunityToolkit.Mvvm.Messaging.WeakReferenceMessenger", "Default")!;
        // Picks the Send extension overload with one type parameter and two parameters (messenger
        // and message), closed over the message's own type so recipients of PushIntentMessage
        // receive it.
        var send = b.Type("CommunityToolkit.Mvvm.Messaging.IMessengerExtensions").GetMethods()
            .Single(m => m.Name == "Send" && m.GetGenericArguments().Length == 1 && m.GetParameters().Length == 2).MakeGenericMethod(message.GetType());
        // Sent on the UI thread, as a push handler would deliver it.
        await b.Ui(() => send.Invoke(null, [messenger, message]));

        await b.Until(() => b.CurrentPage.GetType().Name == "CallPage" && AppDevice.Get(b.CurrentPage, "IncomingCall") as string == "true", "the incoming call");
        await b.Until(() => b.CurrentPage.GetType().Name == "CallsPage", "the ring's end");
    }

    // A finds B among the contacts of the Calls tab and taps a call button; B's app shows the
    // incoming call. Returns A's call page.
    static async Task<object> CallAsync(AppDevice a, AppDevice b, string bName, string handler)
    {
        var users = a.Service("Terminus.BLL.Interfaces.IUserManager");
        // Looks B up by name first; the lookup's result is unused, and the Calls tab's list is
        // rebuilt right after it.
        await (Task)AppDevice.Call(users, "GetUserByUsernameAsync", bName)!;
        var calls = a.CurrentPage;
        await a.UiAsync(() => (Task)AppDevice.Call(calls, "UpdateUsersList")!);
        // Single throws unless B appears exactly once in the list.
        var user = ((System.Collections.IEnumerable)AppDevice.Get(calls, "Users")!).Cast<object>().Single(u => (string)AppDevice.Get(u, "UserName")! == bName);
        var button = await a.Ui(() => Activator.CreateInstance(a.Type("Microsoft.Maui.Controls.ImageButton"))!);
        // The handler gets the tapped user from the sender's CommandParameter, so a button
        // carrying B stands in for the tap.
        AppDevice.Set(button, "CommandParameter", user);

        await a.Tap(calls, handler, button);
        // The caller's page counts as outgoing only once _callRequestSent is true.
        await a.Until(() => a.CurrentPage.GetType().Name == "CallPage" && AppDevice.Get(a.CurrentPage, "_callRequestSent") is true, "the outgoing call");
        await b.Until(() => b.CurrentPage.GetType().Name == "CallPage" && AppDevice.Get(b.CurrentPage, "IncomingCall") as string == "true", "the incoming call");
        return a.CurrentPage;
    }

    // Two users, each signed up on a started app that shows the Calls tab.
    static async Task<(AppDevice, AppDevice, string)> TwoUsersAsync()
    {
        var url = await TestServer.UrlAsync();
        var a = await AppDevice.StartAsync(url);
        var b = await AppDevice.StartAsync(url);
        var bName = "bob-" + Guid.NewGuid().ToString("N")[..8];
        // Both sign-ups run at once; each waits for its own chats tab and hub connection.
        await Task.WhenAll(a.SignUpAsync("alice-" + Guid.NewGuid().ToString("N")[..8], "secret"), b.SignUpAsync(bName, "secret"));
        await Task.WhenAll(ShowCallsAsync(a), ShowCallsAsync(b));
        return (a, b, bName);
    }

    static async Task ShowCallsAsync(AppDevice device)
    {
        // Called on the current page, the chats tab after sign-up, to switch to the Calls tab.
        await device.Tap(device.CurrentPage, "OnCallTapped");
        await device.Until(() => device.CurrentPage.GetType().Name == "CallsPage", "the Calls tab");
    }
}
