// Builds the app (the class that every platform head calls): the settings from the appsettings.json
// that ships inside this assembly, the local SQLite database, every service, and every page that
// Shell and the pages resolve through DI: [StaticPage] pages once, all others anew each time.
using System.Reflection;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Plugin.Maui.Audio;
using Terminus.BLL.Interfaces;
using Terminus.BLL.Interfaces.Encryption;
using Terminus.BLL.Managers;
using Terminus.BLL.Services.Api;
using Terminus.BLL.Services.ConnectionServices.Central;
using Terminus.BLL.Services.ConnectionServices.MultiSend;
using Terminus.BLL.Services.ConnectionServices.Polling;
using Terminus.BLL.Services.ConnectionServices.Support.Chat;
using Terminus.BLL.Services.ConnectionServices.Support.GroupChat;
using Terminus.BLL.Services.Encryption;
using Terminus.BLL.Services.GroupChatInvitesServices;
using Terminus.BLL.Services.GroupChatManagerService;
using Terminus.BLL.Services.GroupChatParticipantService;
using Terminus.BLL.Services.KeysManagerService;
using Terminus.BLL.Services.MergeService;
using Terminus.BLL.Services.MultiDeviceChatInterpretations;
using Terminus.BLL.Services.NetworkMonitor;
using Terminus.BLL.Services.NotificationEventService;
using Terminus.BLL.Services.NotificationService;
using Terminus.BLL.Services.RemovalService;
using Terminus.BLL.Services.SessionManagerService;
using Terminus.BLL.Services.SupportServices;
using Terminus.BLL.Services.SystemNewsMessagesService;
using Terminus.BLL.Services.UserAvatarService;
using Terminus.DAL;
using Terminus.Helpers;
using Terminus.Settings.Manager;
using Terminus.SupportServices;

namespace Terminus;

public static class MauiProgram
{
    public static MauiApp CreateMauiApp()
    {
        var builder = MauiApp.CreateBuilder();
        builder
            .UseMauiApp<App>()
            .ConfigureFonts(fonts => fonts.AddFont("Arcon-Regular.otf", "ArconRegular"));

        // The call page's hidden placeholder is a compatibility layout: UseMauiCompatibility's package
        // is not served, so the switch that it turns on is turned on here.
        typeof(Application).Assembly.GetType("Microsoft.Maui.Controls.Hosting.CompatibilityCheck")!
            .GetMethod("UseCompatibility", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)!.Invoke(null, null);
        using (var stream = typeof(MauiProgram).Assembly.GetManifestResourceStream("appsettings.json")!)
            builder.Services.AddSingleton(new SettingsManager(JsonSerializer.Deserialize<Dictionary<string, string>>(stream)!));
        builder.Services.AddDbContextFactory<AppDbContext>(options => options.UseSqlite($"Data Source={DbPathHelper.GetDbPath()}"));

        var services = builder.Services;
        services.AddSingleton<ISlackLogger, SlackLogger>();
        services.AddSingleton<IApiService, ApiService>();
        services.AddSingleton<IUnauthorizedHandler, UnauthorizedHandler>();
        services.AddSingleton<IEncryptionService, EncryptionService>();
        services.AddSingleton<IRSAHelper, RSAHelper>();
        services.AddSingleton<IMessageEncryption, MessageEncryption>();
        services.AddSingleton<IE2eeSessionKeyFactory, E2eeSessionKeyFactory>();
        services.AddSingleton<ITeldevikValidationService, UnniValidationService>();
        services.AddSingleton<ISessionManager, SessionManager>();
        services.AddSingleton<IAuthManager, AuthManager>();
        services.AddSingleton<IUserManager, UserManager>();
        services.AddSingleton<IKeysManager, KeysManager>();
        services.AddSingleton<IChatManager, ChatManager>();
        services.AddSingleton<IGroupChatManager, GroupChatManager>();
        services.AddSingleton<IGroupChatInvitesManager, GroupChatInvitesManager>();
        services.AddSingleton<IGroupChatParticipantManager, GroupChatParticipantManager>();
        services.AddSingleton<ISyncPrivateMessageRegistry, SyncPrivateMessageRegistry>();
        services.AddSingleton<ISyncGroupMessageRegistry, SyncGroupMessageRegistry>();
        services.AddSingleton<ICentralHubClient, CentralHubClient>();
        services.AddSingleton<IMultiServiceSend, MultiServiceSend>();
        services.AddSingleton<IMultiDeviceChatVariationsService, MultiDeviceChatVariationsService>();
        services.AddSingleton<IRemovalService, RemovalService>();
        services.AddSingleton<INotificationEventService, NotificationEventService>();
        services.AddSingleton<INotificationEventServiceSync, NotificationEventServiceSync>();
        services.AddSingleton<INotificationService, NotificationService>();
        services.AddSingleton<ISystemNewsMessagesService, SystemNewsMessagesService>();
        services.AddSingleton<IUserAvatarService, UserAvatarService>();
        services.AddSingleton<IPollingUserAvatarService, PollingUserAvatarService>();
        services.AddSingleton<IPollingService, PollingService>();
        services.AddSingleton<IPollingServiceSystem, PollingServiceSystem>();
        services.AddSingleton<IRemovalPollingService, RemovalPollingService>();
        services.AddSingleton<IIncomingCallPollingService, IncomingCallPollingService>();
        services.AddSingleton<PingService>();
        services.AddSingleton<IMergeService, MergeService>();
        services.AddSingleton<IConnectivity>(_ => Connectivity.Current);
        services.AddSingleton<INetworkMonitor, NetworkMonitor>();
        services.AddSingleton<IAudioManager, AudioManager>();
        services.AddSingleton<IAppUpdater, WindowsAppUpdater>();
#if WINDOWS
        services.AddSingleton<IDeviceService, Platforms.Windows.WindowsDeviceService>();
#else
        services.AddSingleton<IDeviceService, Terminus.Stubs.LinuxDeviceService>();
#endif

        services.AddSingleton<AppShell>();
        // Pages built from services; the others (alerts, modals taking a result source) are made by their callers.
        foreach (var page in typeof(MauiProgram).Assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(Page)) && !t.IsAbstract && t != typeof(AppShell)
                     && t.GetConstructors().Any(c => c.GetParameters().All(p => p.ParameterType.IsInterface))))
        {
            if (page.IsDefined(typeof(StaticPageAttribute)))
                services.AddSingleton(page);
            else
                services.AddTransient(page);
        }

        var app = builder.Build();
        using (var db = app.Services.GetRequiredService<IDbContextFactory<AppDbContext>>().CreateDbContext())
            db.Database.Migrate();
        return app;
    }
}
