// The app's Shell, the window's page: the splash, the intro, the tabs that the pages' own bottom
// bars switch between, the flyout that their menu buttons open (profile, devices, logout) and the
// routes that they navigate to. At start it opens the chats tab when a session is stored, else the
// intro, whose last slide leads to the login page.
using Terminus.BLL.Interfaces;
using Terminus.Pages.Auth;
using Terminus.Pages.Chat;
using Terminus.Pages.GroupChats;
using Terminus.Pages.Call;
using Terminus.Pages.Main;
using Terminus.Pages.Support;
using Terminus.Settings.Settings;

namespace Terminus;

public class AppShell : Shell
{
    private readonly IAuthManager _authManager;
    private readonly IUserManager _userManager;
    private readonly IMergeService _mergeService;
    private readonly Label _userNameLabel = new() { TextColor = Colors.White, FontSize = 18 };
    private readonly Image _avatarImage = new() { HeightRequest = 64, WidthRequest = 64, Source = "person.png" };

    public AppShell(IAuthManager authManager, IUserManager userManager, IMergeService mergeService)
    {
        _authManager = authManager;
        _userManager = userManager;
        _mergeService = mergeService;

        SetNavBarIsVisible(this, false);
        SetTabBarIsVisible(this, false);
        FlyoutHeader = new VerticalStackLayout { Padding = 20, Spacing = 10, Children = { _avatarImage, _userNameLabel } };

        Items.Add(Content<MainPage>("MainPage", null));
        Items.Add(Content<IntroPage>("IntroPage", null));
        Items.Add(new TabBar
        {
            Items =
            {
                Content<ChatsPage>("ChatsPage", "Chats"),
                Content<GroupChatsPage>("GroupChatsPage", "Group chats"),
                Content<MailsPage>("MailsPage", "Mail"),
                Content<CallsPage>("CallsPage", "Calls"),
                Content<GroupCallsPage>("GroupCallsPage", "Group calls"),
            }
        });
        Items.Add(Content<Profile>("Profile", "Profile"));
        Items.Add(Content<DeviceSettingsPage>("DeviceSettingsPage", "Device settings"));
        Items.Add(new MenuItem { Text = "My devices", Command = new Command(async () => await GoToAsync(nameof(MyDevicesPage))) });
        Items.Add(new MenuItem { Text = "Logout", Command = new Command(async () => await OnLogout()) });

        Routing.RegisterRoute(nameof(AuthPage), typeof(AuthPage));
        Routing.RegisterRoute(nameof(RegPage), typeof(RegPage));
        Routing.RegisterRoute(nameof(PrivateChatDevicesPage), typeof(PrivateChatDevicesPage));
        Routing.RegisterRoute(nameof(MyDevicesPage), typeof(MyDevicesPage));
        Routing.RegisterRoute(nameof(ChatPage), typeof(ChatPage));
        Routing.RegisterRoute(nameof(GroupChatPage), typeof(GroupChatPage));
        Routing.RegisterRoute(nameof(CallPage), typeof(CallPage));

        Dispatcher.Dispatch(async () => await InitializeAsync());
    }

    private static ShellContent Content<TPage>(string route, string? title) where TPage : Page => new()
    {
        Route = route,
        Title = title ?? route,
        FlyoutItemIsVisible = title != null,
        ContentTemplate = new DataTemplate(typeof(TPage)),
    };

    private async Task InitializeAsync()
    {
        if (await _authManager.IsAuthenticatedAsync())
        {
            await GoToAsync("//ChatsPage", false);
            await LoadUserData();
            _mergeService.StartTasks();
        }
        else
        {
            await GoToAsync("//IntroPage", false);
        }
    }

    // A 401, the hub's "User not found" and the start's failed user data can all send the user to
    // the login page at once: it opens once.
    protected override void OnNavigating(ShellNavigatingEventArgs args)
    {
        base.OnNavigating(args);
        if (CurrentPage is AuthPage && args.Target.Location.OriginalString.EndsWith("/AuthPage"))
            args.Cancel();
    }

    public async Task InitializeAfterIntro()
    {
        await GoToAsync("/AuthPage", false);
    }

    public async Task OnUserAuthenticated(string token)
    {
        await _authManager.SetAuthTokenAsync(token);
        await GoToAsync("//ChatsPage", false);
    }

    // The flyout header: the signed-in user's name and avatar.
    public async Task LoadUserData()
    {
        var profile = await _userManager.LoadProfileAsync();
        _userNameLabel.Text = profile?.FullName ?? UserSettings.Instance.CURRENT_USER_USERNAME;
        _avatarImage.Source = string.IsNullOrEmpty(profile?.AvatarBase64)
            ? "person.png"
            : ImageSource.FromStream(() => new MemoryStream(Convert.FromBase64String(profile.AvatarBase64)));
    }

    public async Task OnLogout()
    {
        FlyoutIsPresented = false;
        await _mergeService.StopTasks();
        await _authManager.ClearAuthTokenAsync();
    }

    public async Task ProcessIncomingCallIntent(string route)
    {
        await GoToAsync(route);
    }
}
