namespace Terminus.Tests;

// Sign up, log in and log out through the pages, as the started app joins them.
public class AccountTests
{
    [Fact]
    public async Task FirstStartReachesTheLoginPage()
    {
        var device = await AppDevice.StartAsync(await TestServer.UrlAsync());
        await device.Until(() => device.CurrentPage.GetType().Name == "IntroPage", "the intro");
        var shell = device.Static("Microsoft.Maui.Controls.Shell", "Current")!;
        await device.UiAsync(() => (Task)AppDevice.Call(shell, "InitializeAfterIntro")!);
        await device.Until(() => device.CurrentPage.GetType().Name == "AuthPage", "the login page");
    }
}
