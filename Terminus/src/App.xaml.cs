/*
 * Connects the app's lifecycle to its services. The constructor subscribes to push-intent messages
 * and sets up the action that opens the subscription-transfer modal. OnStart records the device
 * identity, starts network monitoring and, for an authenticated user, reloads user data. If that
 * reload fails, the app navigates to the auth page. OnResume and OnSleep start and stop the merge
 * tasks and report the state change to the app state tracker, while CreateWindow hosts the
 * AppShell taken from the service provider.
 */
using System.Runtime.ConstrainedExecution;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.DependencyInjection;
using Terminus.BLL.Interfaces;
using Terminus.BLL.Services;
using Terminus.Helpers;
using Terminus.Pages.Modals;
using Terminus.Settings;
using Terminus.Settings.Settings;

namespace Terminus;

public partial class App : Application
{
    private readonly IServiceProvider _serviceProvider;
    private readonly IMergeService _mergeService;
    private readonly IAuthManager _authManagerService;

    public App(IServiceProvider serviceProvider, IMergeService mergeService, IAuthManager authManagerService)
    {
        InitializeComponent();

        _mergeService = mergeService;
        _serviceProvider = serviceProvider;
        _authManagerService = authManagerService;

        // The handler acts only when the current shell is an AppShell. It waits one second before
        // passing the intent on, and any exception is written to the console rather than
        // propagated.
        WeakReferenceMessenger.Default.Register<PushIntentMessage>(this, async (r, message) =>
        {
            if (Shell.Current is AppShell shell)
            {
                try
                {
                    await Task.Delay(1000);
                    await shell.ProcessIncomingCallIntent(message.Value);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex);
                }
            }
        });

                UIActions.ShowTransferSubscriptionModalAsync = async () =>
                {
                    // The modal gets a callback that refreshes the subscription through the auth
                    // manager, and it is pushed without animation.
                    await Application.Current.MainPage.Navigation.PushModalAsync(new TransferSubscriptionModal(async () => { await _authManagerService.UpdateSubscription(); }), false);
                };
    }

    public static string? GetMachineGuid()
    {
        using var key = Microsoft.Win32.Registry.LocalMachine?.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
        // When the registry key or its value yields null, the identifier is read from
        // /etc/machine-id instead, with surrounding whitespace trimmed.
        return key?.GetValue("MachineGuid")?.ToString() ?? File.ReadAllText("/etc/machine-id").Trim();
    }

    public async Task CheckSettings()
    {
        // The name is the user and machine joined by "@", so user "ana" on machine "PC1" gives
        // "ana@PC1". The method contains no awaits, so it completes synchronously.
        var deviceName = Environment.UserName + "@" + Environment.MachineName;
        var deviceId = GetMachineGuid();

        UserSettings.Instance.DEVICE_ID = deviceId;
        UserSettings.Instance.DEVICE_NAME = deviceName;
    }

    protected override async void OnStart()
    {
        base.OnStart();

        Settings.Settings.AppStateTracker.Instance.OnAppResumed();

        await CheckSettings();
        await _serviceProvider.GetRequiredService<INetworkMonitor>().StartMonitoring();

        if (await _authManagerService.IsAuthenticatedAsync())
        {
            try
            {
                await _authManagerService.GetUserData();
            }
            catch (Exception ex)
            {
                try
                {
                    await Shell.Current.GoToAsync("/AuthPage");
                }
                catch (Exception e)
                {
                    Console.WriteLine(e);
                    throw;
                }
            }
        }
    }

    protected override async void OnResume()
    {
        base.OnResume();
        // Restarts the merge tasks that OnSleep stopped.
        _mergeService.StartTasks();
        Settings.Settings.AppStateTracker.Instance.OnAppResumed();

        if (await _authManagerService.IsAuthenticatedAsync())
        {
            try
            {
                await _authManagerService.GetUserData();
            }
            catch (Exception ex)
            {
                try
                {
                    await Shell.Current.GoToAsync("/AuthPage");
                }
                catch (Exception e)
                {
                    Console.WriteLine(e);
                    throw;
                }
            }
        }
    }

    protected override async void OnSleep()
    {
        base.OnSleep();
        _mergeService.StopTasks();

        // Reset on every sleep, so the flag never stays set across a pause.
        ShouldSkipInitialNavigation = false;

        Settings.Settings.AppStateTracker.Instance.OnAppPaused();
    }

    protected override Window CreateWindow(IActivationState? activationState)
    {
        var window = new Window(_serviceProvider.GetRequiredService<AppShell>())
        {
            MinimumWidth = 350,
            MinimumHeight = 650,
        };

        return window;
    }

    public bool ShouldSkipInitialNavigation { get; set; }
}
