/*
 * Signs a new user up, with AuthPage's conventions: it checks the fields, creates the user's RSA
 * key pair, keeps the private key encrypted as login later decrypts it, registers with the device
 * and then continues as a login does: identity and key stored, token handed to the shell, user
 * data loaded, merge tasks started. A taken user name or a refused request registers nothing and
 * shows a message.
 */
using System.ComponentModel;
using System.Net;
using System.Runtime.CompilerServices;
using Terminus.BLL.Interfaces;
using Terminus.DAL.Models.DataBaseModels;
using Terminus.DAL.Models.LocalModels.Authentication;
using Terminus.Helpers;

namespace Terminus.Pages.Auth;

[StaticPage]
public partial class RegPage : ContentPage, INotifyPropertyChanged
{
    /// <summary>
    /// Handed in through DI; RegPage is a [StaticPage], so one instance and these services serve
    /// every visit.
    /// </summary>
    private readonly IApiService _apiService;
    private readonly IAuthManager _authManager;
    private readonly IUserManager _userManager;
    private readonly IKeysManager _keysManager;
    private readonly ISlackLogger _slackLogger;
    private readonly IMergeService _mergeService;
    private readonly Terminus.BLL.Interfaces.Encryption.IEncryptionService _encryptionService;

    private string _statusBarTextValue = "System status: Silent. Safe. Terminus.";
    public string StatusBarTextValue
    {
        get => _statusBarTextValue;
        set { _statusBarTextValue = value; OnPropertyChanged(); }
    }

    private bool _isLoading;
    public bool IsLoading
    {
        get => _isLoading;
        set { _isLoading = value; OnPropertyChanged(); }
    }

    /// <summary>
    /// Hides the base event; because the class lists INotifyPropertyChanged again, bindings that
    /// subscribe through that interface get this event, which OnPropertyChanged raises.
    /// </summary>
    public new event PropertyChangedEventHandler? PropertyChanged;

    public RegPage(IApiService apiService,
        Terminus.BLL.Interfaces.Encryption.IEncryptionService encryptionService,
        IAuthManager authManager,
        IUserManager userManager,
        IKeysManager keysManager,
        ISlackLogger slackLogger,
        IMergeService mergeService)
    {
        InitializeComponent();
        BindingContext = this;

        _apiService = apiService;
        _encryptionService = encryptionService;
        _authManager = authManager;
        _userManager = userManager;
        _keysManager = keysManager;
        _slackLogger = slackLogger;
        _mergeService = mergeService;
    }

    protected new virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Always sets the message, but shows it only when the entry is null, empty or whitespace;
    /// returns true when the field has text.
    /// </summary>
    private static bool Required(Entry entry, Label errorLabel, string message)
    {
        errorLabel.Text = message;
        errorLabel.IsVisible = string.IsNullOrEmpty(entry.Text?.Trim());
        return !errorLabel.IsVisible;
    }

    private async void OnRegisterClicked(object sender, EventArgs e)
    {
        // Drops a second click while a registration is running, so no second key pair or request
        // is made.
        if (IsLoading) return;
        RegErrorLabel.IsVisible = false;
        // The non-short-circuit & runs all three checks, so every empty field shows its error at
        // once; && would stop at the first failure.
        if (!(Required(UsernameEntry, UsernameErrorLabel, "Username is required.")
              & Required(FullNameEntry, FullNameErrorLabel, "Full name is required.")
              & Required(PasswordEntry, PasswordErrorLabel, "Password is required.")))
            return;

        IsLoading = true;
        try
        {
            (var publicKey, var privateKey) = await _keysManager.GenerateKeysAsync();
            var model = new RegisterModel
            {
                UserName = UsernameEntry.Text.Trim(),
                FullName = FullNameEntry.Text.Trim(),
                Password = PasswordEntry.Text.Trim(),
                PublicKey = publicKey,
                PrivateKey = _encryptionService.Encrypt(privateKey),
                DeviceId = AuthPage.GetMachineGuid(),
                FCMToken = null,
                FCMPlatform = "fcmv1",
                VoIPToken = null,
                DevicePlatform = "windows",
                DeviceName = $"{Environment.UserName}@{Environment.MachineName}",
                APNsToken = null
            };

            AuthData response;
            try
            {
                // Non-success statuses arrive as HttpRequestException, which the catch below
                // handles.
                response = await _apiService.SendRequestAsync<RegisterModel, AuthData>(
                    Settings.Settings.GlobalSettings.Instance.API_AUTH + "Register", model);
            }
            catch (HttpRequestException ex)
            {
                // Only 409 Conflict is read as a taken user name; any other status gets the
                // generic text. The return skips all local saving, and finally still clears
                // IsLoading.
                RegErrorLabel.Text = ex.StatusCode == HttpStatusCode.Conflict ? "This username is already taken." : "Registration failed.";
                RegErrorLabel.IsVisible = true;
                return;
            }

            // Identity and key are stored before OnUserAuthenticated, which saves the token and
            // switches to the chats tab.
            await _authManager.SaveDataForReloginAfterRegistrationAsync(model);
            await _authManager.SaveUserId(response.User.Id);
            await _authManager.SaveUserUserName(response.User.UserName);
            await _userManager.AddUserAsync(response.User, privateKey);

            AppShell appShell = (AppShell)Shell.Current;
            await appShell.OnUserAuthenticated(response.Token);
            // Fills the flyout header once the token is stored; merge tasks start last, as on a
            // stored-session start.
            await appShell.LoadUserData();
            await _authManager.GetUserData();
            _mergeService.StartTasks();
        }
        catch (Exception ex)
        {
            // Any other failure, such as key generation, local saving or navigation, shows its
            // message here and is sent to the logger.
            RegErrorLabel.Text = $"Error: {ex.Message}";
            RegErrorLabel.IsVisible = true;
            await _slackLogger.LogAsync($"Error on registration: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    private async void TapToLogin(object sender, EventArgs e)
    {
        // ".." pops back to the page this one was pushed from.
        await Shell.Current.GoToAsync("..");
    }
}
