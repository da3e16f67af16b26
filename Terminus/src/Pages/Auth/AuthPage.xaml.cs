/*
 * Signs a user in from a login form: it checks the fields, posts the credentials with a device
 * name and the Windows machine GUID to the auth endpoint, then decrypts the returned private key
 * and stores the session through the auth and user managers. The steps after login run in a fixed
 * order: save relogin data and identity, register the user with the decrypted key, hand the token
 * to the shell, load user data, and only then start the merge tasks. The page is its own binding
 * context, so the status line and spinner follow StatusBarTextValue and IsLoading.
 */
using System.ComponentModel;
using System.Reflection;
using Microsoft.Win32;
using System.Runtime.CompilerServices;
using Terminus.BLL.Interfaces;
using Terminus.DAL.Models.DataBaseModels;
using Terminus.DAL.Models.LocalModels.Authentication;
using Terminus.Helpers;

namespace Terminus.Pages.Auth;

[StaticPage]
public partial class AuthPage : ContentPage, INotifyPropertyChanged
{
    private readonly IApiService _apiService;
    private readonly IAuthManager _authManager;
    private readonly IUserManager _userManager;
    private readonly ISlackLogger _slackLogger;
    private readonly IMergeService _mergeService;
    private readonly INotificationEventService _notificationEventService;
    private readonly Terminus.BLL.Interfaces.Encryption.IEncryptionService _encryptionService;

    /// <summary>
    /// Backs the status label binding; the setter skips notification when the text is unchanged.
    /// </summary>
    private string _statusBarTextValue;
    public string StatusBarTextValue
    {
        get => _statusBarTextValue;
        set
        {
            if (_statusBarTextValue != value)
            {
                _statusBarTextValue = value;
                OnPropertyChanged(nameof(StatusBarTextValue));
            }
        }
    }

    /// <summary>
    /// Drives both IsRunning and IsVisible of the activity indicator, so every exit from login must
    /// set it back to false.
    /// </summary>
    private bool _isLoading;

    public bool IsLoading
    {
        get => _isLoading;
        set
        {
            if (_isLoading != value)
            {
                _isLoading = value;
                OnPropertyChanged();
            }
        }
    }

    /// <summary>
    /// Has no await, so it runs synchronously and just prefixes the text with "System status: ".
    /// </summary>
    async Task ChangeSystemStatus(object obj)
    {
        StatusBarTextValue = $"System status: {obj}";
    }

    /// <summary>
    /// Hides the inherited event, and the explicit INotifyPropertyChanged in the base list maps the
    /// interface to it, so the XAML bindings listen here.
    /// </summary>
    public new event PropertyChangedEventHandler PropertyChanged;

    public AuthPage(IApiService apiService,
        Terminus.BLL.Interfaces.Encryption.IEncryptionService encryptionService,
        IAuthManager authManager,
        IUserManager userManager,
        ISlackLogger slackLogger,
        IMergeService mergeService,
        INotificationEventService notificationEventService)
    {
        InitializeComponent();

        // Makes the Binding paths in the XAML resolve against this page's properties.
        BindingContext = this;
        IsLoading = false;

        _authManager = authManager;
        _notificationEventService = notificationEventService;
        _encryptionService = encryptionService;
        _apiService = apiService;
        _userManager = userManager;
        _slackLogger = slackLogger;
        _mergeService = mergeService;
        
        var assembly = Assembly.GetExecutingAssembly();
        // Falls back from the informational version to the assembly version, then to "unknown".
        var informationalVersion = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? assembly.GetName().Version?.ToString() ?? "unknown";
        // Keeps only the text before the first '+', dropping any build metadata; a value without
        // '+' stays whole.
        var displayVersion = informationalVersion.Split('+')[0];
        VersionLabel.Text = displayVersion;
        
        ChangeSystemStatus("Silent. Safe. Terminus.");
    }
        
    protected new virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
    
    /// <summary>
    /// Reads MachineGuid from HKLM; where there is no registry value, the id is /etc/machine-id.
    /// </summary>
    public static string GetMachineGuid()
    {
        using var key = Registry.LocalMachine?.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
        return key?.GetValue("MachineGuid")?.ToString() ?? File.ReadAllText("/etc/machine-id").Trim();
    }
    
    private async void OnLoginClicked(object sender, EventArgs e)
    {
        try
        {
            IsLoading = true;
            
            // Clears errors from an earlier attempt before the fields are checked again.
            UsernameErrorLabel.IsVisible = false;
            PasswordErrorLabel.IsVisible = false;
            AuthErrorLabel.IsVisible = false;
        
            // A null Text gives null here, which IsNullOrEmpty then rejects the same way as an
            // empty field.
            string userName = UsernameEntry.Text?.Trim();
            string userPassword = PasswordEntry.Text?.Trim();

            // The username is checked first and returns early, so at most one field error shows.
            if (string.IsNullOrEmpty(userName))
            {
                UsernameErrorLabel.Text = "Username is required.";
                UsernameErrorLabel.IsVisible = true;
                IsLoading = false;
                return;
            }

            if (string.IsNullOrEmpty(userPassword))
            {
                PasswordErrorLabel.Text = "Password is required.";
                PasswordErrorLabel.IsVisible = true;
                IsLoading = false;
                return;
            }
            
            try
            {
                // 1) Формируем удобное имя устройства
                string deviceName = $"{Environment.UserName}@{Environment.MachineName}";

                // 2) Получаем стабильный ID (только для всего, что использует один ключ)
                string deviceId = GetMachineGuid(); 
                
                // No push or VoIP tokens exist on this platform, so those stay null while the
                // platform is fixed to "windows".
                var loginData = new LoginModel{
                    Username = userName,
                    Password = userPassword,
                    DeviceId = deviceId,
                    FCMToken = null, 
                    FCMPlatform = "fcmv1", 
                    VoIPToken = null, 
                    DevicePlatform = "windows",
                    DeviceName = deviceName,
                    APNsToken = null
                };
                
                try
                {
                    var response = await _apiService.SendRequestAsync<LoginModel,AuthData>(
                        Settings.Settings.GlobalSettings.Instance.API_AUTH + "Login",
                        loginData);
                
                    var user = response.User;
                    var token = response.Token;
                    // The key arrives encrypted and is decrypted before AddUserAsync, which
                    // receives the plain key.
                    string privateKey = _encryptionService.Decrypt<string>(user.PrivateKey);
                    await _authManager.SaveDataForReloginAsync(loginData);
                    await _authManager.SaveUserId(user.Id);
                    await _authManager.SaveUserUserName(user.UserName);
                    await _userManager.AddUserAsync(user, privateKey);
                
                    // If Shell.Current is not an AppShell, the cast throws and the catch below
                    // handles it.
                    AppShell appShell = (AppShell)Shell.Current;
                    await appShell.OnUserAuthenticated(token);
                    await appShell.LoadUserData();
                    await _authManager.GetUserData();
                
                    // Starts only after the token and the user data are in place.
                    _mergeService.StartTasks();
                    IsLoading = false;
                }
                catch(Exception ex)
                {
                    Console.WriteLine($"Authorization error: {ex}");
                    AuthErrorLabel.Text = "UserName or Password is incorrect.";
                    AuthErrorLabel.IsVisible = true;
                    IsLoading = false;
                    await _slackLogger.LogAsync($"Error on login: {ex.Message}");
                }
            }
            catch (Exception ex)
            {
                AuthErrorLabel.Text = $"Error: {ex.Message}";
                AuthErrorLabel.IsVisible = true;
                IsLoading = false;
            }
        }
        catch (Exception ex)
        {
            await _slackLogger.LogAsync($"Error on login: {ex.Message}");
        }
    }
    
    private async void TapToReg(object sender, EventArgs e)
    {
        // Navigate back to the registration page
        await Shell.Current.GoToAsync("/RegPage");
    }
    
    /// <summary>
    /// Returning true suppresses the default back action and routes to the registration page
    /// instead, without animation.
    /// </summary>
    protected override bool OnBackButtonPressed()
    {
        MainThread.BeginInvokeOnMainThread(async () =>
        {
            await Shell.Current.GoToAsync("/RegPage", false);
        });

        return true;
    }
    
    protected override async void OnAppearing()
    {
        base.OnAppearing();

        // Messages published under "events_auth_page" are written to the status line.
        _notificationEventService.Subscribe("events_auth_page", async (obj) =>
        {
            await ChangeSystemStatus(obj);
        });
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        _notificationEventService.Unsubscribe("events_auth_page");
    }
}
