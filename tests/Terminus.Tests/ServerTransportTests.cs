/*
 * Runs the real client transport against the replacement server, which is built and started
 * in-process for each test and disposed afterward. InitializeAsync points GlobalSettings at the
 * server's bound address and creates an ApiService whose unauthorized handler counts its calls.
 * The tests register users and keep the JWT in SecureStorage under "auth", which the WithJWT calls
 * use. They then check login, refusals, the central hub, a private chat message sent through
 * PrivateChatsApi, and an encrypted file upload. Settings and secure storage are shared by the
 * whole process, so the class runs in the non-parallel Settings collection.
 */
using System.Net;
using System.Net.Http.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.Maui.Storage;
using Teldevik.Infrastructure;
using Terminus.BLL.Interfaces;
using Terminus.BLL.Managers;
using Terminus.BLL.Services.Api;
using Terminus.BLL.Services.ChatsHubService;
using Terminus.BLL.Services.ConnectionServices.Central;
using Terminus.BLL.Services.ConnectionServices.MultiSend;
using Terminus.BLL.Services.ConnectionServices.Support.Chat;
using Terminus.BLL.Services.Encryption;
using Terminus.BLL.Services.KeysManagerService;
using Terminus.BLL.Services.NotificationEventService;
using Terminus.BLL.Services.SessionManagerService;
using Terminus.BLL.Services.SupportServices;
using Terminus.DAL;
using Terminus.DAL.Models.DataBaseModels;
using Terminus.DAL.Models.DataBaseModels.Chats.PrivateChat;
using Terminus.DAL.Models.DataBaseModels.Enums;
using Terminus.DAL.Models.LocalModels.Authentication;
using Terminus.DAL.Models.LocalModels.Chats.PrivateChat;
using Terminus.DAL.Models.LocalModels.Devices;
using Terminus.DAL.Models.LocalModels.Files;
using Terminus.DAL.Models.LocalModels.User;
using Terminus.Settings.Settings;
using Terminus.Stubs;

namespace Terminus.Tests;

// Secure storage and the settings of the test process are process-wide: the tests that use them
// (and not an AppDevice of their own) share this collection and run alone.
[CollectionDefinition("Settings", DisableParallelization = true)]
public class SettingsCollection;

// The client's transport (ApiService, MultiServiceSend, PrivateChatsApi) against the replacement
// server, started in-process on a free loopback port.
[Collection("Settings")]
public class ServerTransportTests : IAsyncLifetime
{
    /// <summary>
    /// Set in InitializeAsync, which xUnit runs before each test on a new instance of the class.
    /// </summary>
    private WebApplication _server = null!;
    private string _url = null!;
    /// <summary>
    /// A new handler comes with each instance, so Calls counts only the current test.
    /// </summary>
    private readonly RecordingUnauthorizedHandler _unauthorized = new();
    private ApiService _api = null!;

    public async Task InitializeAsync()
    {
        // A fresh temporary directory backs the platform storage before any SecureStorage call in
        // the tests.
        MauiPlatform.Install(Directory.CreateTempSubdirectory("terminus-server").FullName);
        // Port 0 lets the system pick a free port, and logging is limited to warnings.
        _server = TerminusServer.Program.Build(["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning"]);
        await _server.StartAsync();
        // The actual bound address is known only after StartAsync.
        _url = _server.Urls.First();
        var settings = GlobalSettings.Instance;
        // Every API address is derived from the one bound URL, so all calls reach this test's
        // server.
        settings.SERVER_URL = settings.FILES_SERVER_URL = _url;
        settings.API_AUTH = _url + "/Auth/";
        settings.API_USER_DATA = _url + "/UserData/";
        settings.API_LOGS = _url + "/Logs/";
        settings.ENCRYPTION_KEY = "test-key";
        _api = new ApiService(_unauthorized, new EncryptionService());
    }

    public async Task DisposeAsync() => await _server.DisposeAsync();

    /// <summary>
    /// Each user gets the password "secret", an upper-cased full name and the device id "device-"
    /// plus the name. The login and hub calls below reuse that device id.
    /// </summary>
    private Task<AuthData> RegisterAsync(string name, string publicKey = "public", string encryptedPrivateKey = "sealed") =>
        _api.SendRequestAsync<RegisterModel, AuthData>(GlobalSettings.Instance.API_AUTH + "Register", new RegisterModel
        {
            UserName = name, Password = "secret", FullName = name.ToUpperInvariant(), PublicKey = publicKey,
            PrivateKey = encryptedPrivateKey, DeviceId = "device-" + name, DevicePlatform = "windows"
        });

    [Fact]
    public async Task UserRegistersAndLogsInAndGetsAnUnpaidAccount()
    {
        await RegisterAsync("ann", "ann-public", "ann-sealed-private");
        // "Ann" differs from "ann" only in case and is still refused as a second registration.
        await Assert.ThrowsAsync<HttpRequestException>(() => RegisterAsync("Ann"));

        var login = new LoginModel { Username = "ann", Password = "wrong", DeviceId = "device-ann" };
        await Assert.ThrowsAsync<HttpRequestException>(() =>
            _api.SendRequestAsync<LoginModel, AuthData>(GlobalSettings.Instance.API_AUTH + "Login", login));

        login.Password = "secret";
        var auth = await _api.SendRequestAsync<LoginModel, AuthData>(GlobalSettings.Instance.API_AUTH + "Login", login);
        // Login returns the private key exactly as it was stored at registration.
        Assert.Equal("ann-sealed-private", auth.User.PrivateKey);

        // The token saved under "auth" is what the WithJWT calls send.
        await SecureStorage.SetAsync("auth", auth.Token);
        var user = await _api.SendRequestAsyncWithJWT<UserDataDTO, UserDTO>(GlobalSettings.Instance.API_USER_DATA + "GetUserData", new UserDataDTO());
        Assert.Equal(auth.User.Id, user.Id);
        Assert.Equal("ann-public", user.PublicKey);
        // A new account has an inactive subscription.
        Assert.Equal(SubStatus.Inactive, user.Subscription.SubStatus);

        var moved = await _api.SendRequestAsyncWithJWT<UserDataDTO, UserDTO>(GlobalSettings.Instance.API_USER_DATA + "UpdateSubscription", new UserDataDTO { DeviceId = "other" });
        // Moving the subscription to the device "other" leaves it inactive.
        Assert.Equal(("other", SubStatus.Inactive), (moved.Subscription.DeviceId, moved.Subscription.SubStatus));
    }

    [Fact]
    public async Task RequestsWithoutAValidTokenAreRefused()
    {
        var auth = await RegisterAsync("bea");
        // Without a stored token the call gets 401, and the handler is called exactly once.
        SecureStorage.Remove("auth");
        var refused = await Assert.ThrowsAsync<HttpRequestException>(() =>
            _api.SendGetRequestAsyncWithJWT<List<UserDevice>>(GlobalSettings.Instance.SERVER_URL + "/Device/GetAll"));
        Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);
        Assert.Equal(1, _unauthorized.Calls);

        // Logging out drops the token; the hub then answers the client's "User not found".
        await SecureStorage.SetAsync("auth", auth.Token);
        // The only device so far is the one from registration.
        Assert.Single(await _api.SendGetRequestAsyncWithJWT<List<UserDevice>>(GlobalSettings.Instance.SERVER_URL + "/Device/GetAll"));
        Assert.True((await _api.SendRequestAsyncWithJWT<LogoutModel, TeldevikResult>(GlobalSettings.Instance.API_AUTH + "Logout", new LogoutModel())).Success);
        // The token saved before logout is refused afterwards.
        await Assert.ThrowsAsync<HttpRequestException>(() =>
            _api.SendGetRequestAsyncWithJWT<List<UserDevice>>(GlobalSettings.Instance.SERVER_URL + "/Device/GetAll"));

        await using var hub = new HubConnectionBuilder().WithUrl(_url + "/centralHub").Build();
        await hub.StartAsync();
        // The hub connection itself carries no token. The old token is passed as an argument, and
        // the hub rejects it.
        var result = await hub.InvokeAsync<TeldevikResult>("AddUserV2", auth.Token, "device-bea", "fcmv1", null, "bea@host", null, "windows", null);
        Assert.Equal(["User not found"], result.Errors);
    }

    [Fact]
    public async Task PrivateMessageSentThroughPrivateChatsApiReachesTheOtherUsersHub()
    {
        var keys = new KeysManager();
        var encryption = new MessageEncryption(new RSAHelper());
        var sender = await RegisterAsync("cid");
        var recipient = await RegisterAsync("dot");

        // The recipient listens on its own hub connection, registered with its token.
        var invited = new TaskCompletionSource<PrivateChat>();
        var received = new TaskCompletionSource<PrivateMessage>();
        await using var hub = new HubConnectionBuilder()
            .WithUrl(_url + "/centralHub", o => o.AccessTokenProvider = () => Task.FromResult<string?>(recipient.Token)).Build();
        hub.On<TeldevikResult<PrivateChat>>("NewPrivateChatInvite", r => invited.TrySetResult(r.Data!));
        hub.On<TeldevikResult<PrivateMessage>>("PrivateMessageReceived", r => received.TrySetResult(r.Data!));
        await hub.StartAsync();
        // The recipient's device is registered on the hub before the sender acts.
        Assert.True((await hub.InvokeAsync<TeldevikResult>("AddUserV2", recipient.Token, "device-dot", "fcmv1", null, "dot@host", null, "windows", null)).Success);

        // The sender's side: its local database, session and PrivateChatsApi as the app joins them.
        using var connection = new SqliteConnection("Data Source=:memory:");
        connection.Open();
        var options = new DbContextOptionsBuilder<AppDbContext>().UseSqlite(connection).Options;
        using (var db = new AppDbContext(options))
        {
            // Migrate builds the schema, and the sender's user row is added before ChatManager
            // uses it.
            db.Database.Migrate();
            db.Users.Add(new UserModel { Id = sender.User.Id, UserName = "cid" });
            db.SaveChanges();
        }
        // The sender's user id and token make the calls below run as the sender.
        UserSettings.Instance.CURRENT_USER_ID = sender.User.Id;
        await SecureStorage.SetAsync("auth", sender.Token);
        var logger = new SlackLogger(_api);
        var validation = new UnniValidationService();
        var sessions = new SessionManager(_api, logger, validation);
        var events = new NotificationEventService(logger);
        var registry = new SyncPrivateMessageRegistry();
        var send = new MultiServiceSend(new CentralHubClient(logger, sessions, null!, events), _api, logger);
        var chats = new PrivateChatsApi(send, null!, encryption, new EncryptionService(), logger, keys, validation,
            new ChatManager(new PooledDbContextFactory<AppDbContext>(options), keys, logger, encryption, registry),
            sessions, events, new NotificationEventServiceSync(logger), registry, _api);

        // The chat is created by user name. The server then pushes the invite to the recipient's
        // hub.
        Assert.True((await chats.CreateChat("dot")).Success);
        var chat = await invited.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(sender.User.Id, chat.RealInitiatorId);

        // The recipient's key pair is generated locally, and only the public key is sent with the
        // accept.
        var (recipientPublic, recipientPrivate) = await keys.GenerateKeysAsync();
        using var http = new HttpClient();
        http.DefaultRequestHeaders.Authorization = new("Bearer", recipient.Token);
        // The accept goes as raw HTTP with the recipient's bearer token, taking the place of a
        // second client.
        var accepted = await http.PostAsJsonAsync(_url + "/PrivateChats/AcceptChat",
            new AcceptChat { ChatId = chat.Id, RecipientId = recipient.User.Id, RecipientPublicKey = recipientPublic, InteractionDeviceId = "device-dot" });
        accepted.EnsureSuccessStatusCode();

        // The message is encrypted with the recipient's public key from the accept.
        Assert.True((await chats.SendMessage("hello, Dot", chat.Id, recipientPublic, null!, null, null, null)).Success);
        var message = await received.Task.WaitAsync(TimeSpan.FromSeconds(10));
        // The plain Message field arrives empty, and the sender's private key is not included.
        Assert.Equal((chat.Id, sender.User.Id, ""), (message.ChatId!.Value, message.Sender!.Id, message.Message));
        Assert.Null(message.Sender.PrivateKey);
        // Only the recipient's private key recovers the original text.
        Assert.Equal("hello, Dot", await encryption.DecryptMessageWithPrivateKey(recipientPrivate, message.EncryptedMessage));
    }

    [Fact]
    public async Task UploadedEncryptedFileComesBackByteForByte()
    {
        var auth = await RegisterAsync("eve");
        await SecureStorage.SetAsync("auth", auth.Token);
        var file = Path.GetTempFileName();
        // The content is 70,000 bytes of (i × 7) mod 256. For example, i = 37 gives 259, which is
        // stored as 3.
        await File.WriteAllBytesAsync(file, Enumerable.Range(0, 70_000).Select(i => (byte)(i * 7)).ToArray());
        var encryption = new EncryptionService();
        // A new AES key and IV are created per upload and used for both the local encryption and
        // the decryption below.
        var (key, iv) = (encryption.GenerateAesKey(), encryption.GenerateIV());

        var upload = await _api.UploadEncryptedFileWithEncryptedMetaAsync<FileUploadResponse>(GlobalSettings.Instance.SERVER_URL + "/Files/Upload",
            Guid.NewGuid(), file, "photo.bin", "application/octet-stream", key, iv, "private", auth.User.Id);

        using var http = new HttpClient();
        // The returned SecureUrl is appended to the files server address and fetched without a
        // token.
        var served = await http.GetByteArrayAsync(GlobalSettings.Instance.FILES_SERVER_URL + upload.SecureUrl);
        using var expected = new MemoryStream();
        await using (var input = File.OpenRead(file))
            await encryption.EncryptFileAsync(input, expected, key, iv);
        // Encrypting the same file locally with the same key and IV must give exactly the served
        // bytes.
        Assert.Equal(expected.ToArray(), served);

        using var plain = new MemoryStream();
        // Decrypting the served bytes must give back the original file.
        await encryption.DecryptFileAsync(new MemoryStream(served), plain, key, iv);
        Assert.Equal(await File.ReadAllBytesAsync(file), plain.ToArray());
    }

    /// <summary>
    /// Counts calls instead of acting on them, so a test can assert how many 401 responses reached
    /// it.
    /// </summary>
    private sealed class RecordingUnauthorizedHandler : IUnauthorizedHandler
    {
        public int Calls { get; private set; }

        public Task HandleUnauthorizedAsync(string reason = null)
        {
            Calls++;
            return Task.CompletedTask;
        }
    }
}
