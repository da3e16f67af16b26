using Microsoft.Maui.Controls;
using Terminus;
using Terminus.Stubs;

// The app's start through its own MauiProgram and AppShell, on the platform stand-in.
[Collection("Settings")]
public class AppStartTests
{
    [Fact]
    public async Task FirstStartWithoutAccountShowsIntroThenLoginPage()
    {
        MauiPlatform.Install(Directory.CreateTempSubdirectory("terminus-start").FullName);
        var window = await MauiPlatform.StartAsync(MauiProgram.CreateMauiApp);
        var shell = (AppShell)window.Page!;

        Assert.Equal("//IntroPage", await LocationAsync(shell, l => l == "//IntroPage"));
        await MauiPlatform.Dispatcher.DispatchAsync(shell.InitializeAfterIntro);
        Assert.Equal("//IntroPage/AuthPage", await LocationAsync(shell, l => l.EndsWith("/AuthPage")));
    }

    static async Task<string?> LocationAsync(Shell shell, Func<string, bool> reached)
    {
        string? location = null;
        for (var i = 0; i < 50 && (location == null || !reached(location)); i++)
        {
            await Task.Delay(100);
            location = await MauiPlatform.Dispatcher.DispatchAsync(() => shell.CurrentState?.Location.ToString());
        }
        return location;
    }
}
