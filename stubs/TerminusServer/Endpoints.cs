// Stands in for the messenger's backend, which cannot be had: the REST endpoints the client
// calls. Bodies and replies are JSON in ASP.NET's web defaults (camelCase, enums as numbers).
// Settings: SERVER_URL = FILES_SERVER_URL = the root, API_AUTH = {root}/Auth/,
// API_USER_DATA = {root}/UserData/, API_LOGS = {root}/Logs/, API_MULTIDEVICE = {root}/MultiDevice/,
// SIGNAL_URL_CENTRAL = {root}/centralHub.
using System.Security.Claims;
using Terminus.DAL.Models.DataBaseModels.Chats.GroupChats;
using Terminus.DAL.Models.DataBaseModels.Chats.PrivateChat;
using Terminus.DAL.Models.DataBaseModels.Enums;
using Terminus.DAL.Models.DataBaseModels.RemovalEvent;
using Terminus.DAL.Models.LocalModels.Authentication;
using Terminus.DAL.Models.LocalModels.Calls;
using Terminus.DAL.Models.LocalModels.Chats.GroupChats;
using Terminus.DAL.Models.LocalModels.Chats.PrivateChat;
using Terminus.DAL.Models.LocalModels.Devices;
using Terminus.DAL.Models.LocalModels.Files;
using Terminus.DAL.Models.LocalModels.Logs;
using Terminus.DAL.Models.LocalModels.RemovalEvent;
using Terminus.DAL.Models.LocalModels.User;

namespace TerminusServer;

public static class Endpoints
{
    private static readonly Dictionary<string, RemovalEventType> Removals = new(StringComparer.OrdinalIgnoreCase)
    {
        ["DeletePrivateChatMessage"] = RemovalEventType.OnPrivateMessageDeleted,
        ["DeletePrivateChat"] = RemovalEventType.OnPrivateChatDeleted,
        ["DeletePrivateChatMessages"] = RemovalEventType.OnPrivateChatMessagesDeleted,
        ["DeleteGroupChatMessage"] = RemovalEventType.OnGroupChatMessageDeleted,
        ["DeleteGroupChat"] = RemovalEventType.OnGroupChatDeleted,
        ["DeleteGroupChatMessages"] = RemovalEventType.OnGroupChatMessagesDeleted,
    };

    private static Caller Me(ClaimsPrincipal user) => new(Guid.Parse(user.FindFirstValue("uid")!), user.FindFirstValue("device")!);

    public static void Map(WebApplication app)
    {
        // Open to all: the ping, the call page (a plain page: its script, which a browser engine
        // runs, is outside code and not rebuilt), the news file, the client's logs, sign-in and
        // the encrypted files.
        app.MapGet("/", () => Results.Ok("Terminus replacement server"));
        app.MapGet("/components/callWindows.html", () => Results.Content("<!DOCTYPE html><html><head><title>Terminus call</title></head><body></body></html>", "text/html"));
        app.MapGet("/terminus.json", () => Results.File(Path.Combine(AppContext.BaseDirectory, "terminus.json"), "application/json"));
        app.MapPost("/Logs/Create", (AppLogDTO log, ClaimsPrincipal user, ILoggerFactory logs) =>
        {
            logs.CreateLogger("ClientLog").LogInformation("{User} {Level}/{Place}: {Message}", user.FindFirstValue("uid") ?? "anonymous", log.Level, log.Place, log.Message);
            return log;
        });
        app.MapPost("/Auth/Register", (RegisterModel model, Store store) => store.Register(model));
        app.MapPost("/Auth/Login", (LoginModel model, Store store) => store.Login(model));
        app.MapGet("/Files/{id}", (string id, Store store) =>
            store.File(id) is { } bytes ? Results.Bytes(bytes, "application/octet-stream") : Results.NotFound());

        var api = app.MapGroup("").RequireAuthorization();

        api.MapPost("/Auth/Logout", (LogoutModel model, ClaimsPrincipal user, Store store) => store.Logout(user.FindFirstValue("token")!));
        api.MapPost("/UserData/GetUserData", (UserDataDTO model, ClaimsPrincipal user, Store store) => store.GetUserData(Me(user)));
        api.MapPost("/UserData/UpdateSubscription", (UserDataDTO model, ClaimsPrincipal user, Store store) => store.MoveSubscription(Me(user), model));
        api.MapPost("/UserData/GetUsersAvatars", (List<UserIdOnlyDTO> ids, Store store) => store.Avatars(ids));
        api.MapPost("/UserData/UpdateUserAvatar", (UserProfileDTO model, ClaimsPrincipal user, Store store) => store.UpdateProfile(Me(user), model));
        api.MapPost("/Users/FindUserByUsername", (SearchBy<string> query, Store store) => Results.Json(store.FindUser(query.Search)));

        api.MapGet("/Device/GetAll", (ClaimsPrincipal user, Store store) => store.Devices(Me(user)));
        api.MapPost("/Device/DeleteDevice", (UserDeletedDeviceDTO model, ClaimsPrincipal user, Store store) => store.DeleteDevice(Me(user), model));
        api.MapPost("/MultiDevice/GetCurrentChatVariations", (ChatVariationsRequest model, ClaimsPrincipal user, Store store) => store.Variations(Me(user), model));

        api.MapPost("/PrivateChats/CreateChat", (PrivateChat model, ClaimsPrincipal user, Store store) => store.CreateChat(Me(user), model));
        api.MapPost("/PrivateChats/AcceptChat", (AcceptChat model, ClaimsPrincipal user, Store store) => store.AcceptChat(Me(user), model));
        // The route's "С" is Cyrillic (U+0421), as the client spells it.
        api.MapPost("/PrivateChats/ChangeСhatStatus", (ChangeСhatStatus model, ClaimsPrincipal user, Store store) => store.ChangeChatStatus(Me(user), model));
        api.MapPost("/PrivateChats/GetAllChatsStatuses", (List<PrivateChatDTO> chats, ClaimsPrincipal user, Store store) => store.PrivateStatuses(Me(user), chats));
        api.MapPost("/PrivateChats/FindChatById", (SearchBy<Guid> query, ClaimsPrincipal user, Store store) => store.FindPrivate(Me(user), query.Search));
        api.MapPost("/PrivateChats/FindChatWithMessagesAfterById", (FindChatWithMessagesAfterById query, ClaimsPrincipal user, Store store) =>
            store.FindPrivate(Me(user), query.ChatId, query.MeasageId));
        api.MapPost("/PrivateChats/SendMessage", async (PrivateMessageDTO message, ClaimsPrincipal user, Store store) =>
            (await store.SendPrivate(Me(user), [message], false))[0]);
        api.MapPost("/PrivateChats/SendMessages", (List<PrivateMessageDTO> messages, ClaimsPrincipal user, Store store) => store.SendPrivate(Me(user), messages, true));

        api.MapPost("/MultiUserChats/CreateChat", (GroupChat model, ClaimsPrincipal user, Store store) => store.CreateGroup(Me(user), model));
        api.MapPost("/MultiUserChats/CreateInvite", (GroupChatInvite model, ClaimsPrincipal user, Store store) => store.CreateInvite(Me(user), model));
        api.MapPost("/MultiUserChats/AcceptInvite", (AcceptInvite model, ClaimsPrincipal user, Store store) => store.AnswerInvite(Me(user), model, true));
        api.MapPost("/MultiUserChats/RejectInvite", (AcceptInvite model, ClaimsPrincipal user, Store store) => store.AnswerInvite(Me(user), model, false));
        api.MapPost("/MultiUserChats/GetAllChatsStatuses", (List<GroupChatDTO> chats, ClaimsPrincipal user, Store store) => store.GroupStatuses(Me(user), chats));
        api.MapPost("/MultiUserChats/FindChatById", (SearchBy<Guid> query, ClaimsPrincipal user, Store store) => store.FindGroup(Me(user), query.Search));
        api.MapPost("/MultiUserChats/FindChatWithMessagesAfterById", (FindChatWithMessagesAfterById query, ClaimsPrincipal user, Store store) =>
            store.FindGroup(Me(user), query.ChatId, query.MeasageId));
        api.MapPost("/MultiUserChats/GetAllChatsInvites", (List<GroupChatInvite> invites, ClaimsPrincipal user, Store store) => store.AllInvites(Me(user), invites));
        api.MapPost("/MultiUserChats/FindChatInviteById", (SearchBy<Guid> query, ClaimsPrincipal user, Store store) => store.FindInvite(Me(user), query.Search));
        api.MapPost("/MultiUserChats/SendMessage", async (GroupChatMessageDTO message, ClaimsPrincipal user, Store store) =>
            (await store.SendGroup(Me(user), [message], false))[0]);
        api.MapPost("/MultiUserChats/SendMessages", (List<GroupChatMessageDTO> messages, ClaimsPrincipal user, Store store) => store.SendGroup(Me(user), messages, true));

        // Multipart: the "file" part holds the ciphertext, kept byte for byte; the "meta" part is
        // sealed with the app's key and is not opened here.
        api.MapPost("/Files/Upload", async (HttpRequest request, Store store) =>
        {
            var form = await request.ReadFormAsync();
            var file = form.Files["file"] ?? form.Files.FirstOrDefault() ?? throw new Fault(400, "No file part");
            using var bytes = new MemoryStream();
            await file.CopyToAsync(bytes);
            return new FileUploadResponse { SecureUrl = store.SaveFile(bytes.ToArray()) };
        });

        api.MapPost("/Removal/Sync", (RemovalEventDTO model, ClaimsPrincipal user, Store store) => store.SyncRemovals(Me(user), model));
        api.MapPost("/Removal/{action}", (string action, RemovalEvent model, ClaimsPrincipal user, Store store) =>
            Removals.TryGetValue(action, out var type) ? store.Remove(Me(user), type, model) : throw new Fault(404, "No such removal"));

        api.MapPost("/PrivateCalls/Create", (CreateCall model, ClaimsPrincipal user, Store store) =>
            store.CreateCall(Me(user), model.TargetUsername, model.CallerCallId, model.SessionKey));
        api.MapPost("/PrivateCalls/AcceptCall", (AcceptCall model, ClaimsPrincipal user, Store store) =>
            store.AcceptCall(Me(user), model.CallId, model.TargetCallId, null));
        api.MapPost("/PrivateCalls/UpdateStatus", (ChangeCallStatus model, ClaimsPrincipal user, Store store) =>
            store.ChangeCall(Me(user), model.CallId, model.Status, model.IsVisited, null));
        api.MapPost("/PrivateCalls/GetCurrentCall", (CurrentCall model, ClaimsPrincipal user, Store store) => store.CurrentCall(Me(user), model));
        api.MapGet("/PrivateCalls/FindActiveCalls", (ClaimsPrincipal user, Store store) => Results.Json(store.ActiveCall(Me(user))));
    }
}
