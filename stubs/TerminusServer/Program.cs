// Stands in for the messenger's backend, which cannot be had: an ASP.NET Core app with the REST
// endpoints and the SignalR hub the client calls, its state held in memory. Start it with
// `dotnet run --project stubs/TerminusServer -- --urls http://127.0.0.1:5080`.
using System.Security.Claims;
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Options;

namespace TerminusServer;

public class Program
{
    public static void Main(string[] args) => Build(args).Run();

    /// <summary>Builds the server; the tests start it on 127.0.0.1:0 through this.</summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Services.AddSingleton<Store>().AddSingleton<Relay>();
        builder.Services.AddAuthentication(TokenAuth.Scheme).AddScheme<AuthenticationSchemeOptions, TokenAuth>(TokenAuth.Scheme, null);
        builder.Services.AddAuthorization();
        // The client allows itself 10 MB a message (CentralHubClient); so does the server.
        builder.Services.AddSignalR(o => o.MaximumReceiveMessageSize = 10 * 1024 * 1024);

        var app = builder.Build();
        app.Use(async (context, next) =>
        {
            try { await next(); }
            catch (Fault fault)
            {
                context.Response.StatusCode = fault.Status;
                await context.Response.WriteAsync(fault.Message);
            }
        });
        app.UseAuthentication();
        app.UseAuthorization();
        Endpoints.Map(app);
        app.MapHub<CentralHub>("/centralHub");
        return app;
    }
}

/// <summary>
/// Reads the token the server handed out at login, as "Authorization: Bearer" or, for the hub's
/// WebSocket, as the access_token query value, and finds the user and device it is bound to.
/// </summary>
public sealed class TokenAuth(IOptionsMonitor<AuthenticationSchemeOptions> options, ILoggerFactory logger, UrlEncoder encoder, Store store)
    : AuthenticationHandler<AuthenticationSchemeOptions>(options, logger, encoder)
{
    public const string Scheme = "Token";

    protected override Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        string header = Request.Headers.Authorization.ToString();
        var token = header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header[7..].Trim() : Request.Query["access_token"].ToString();
        if (store.Resolve(token) is not { } caller)
            return Task.FromResult(AuthenticateResult.NoResult());

        var identity = new ClaimsIdentity([new Claim("uid", caller.UserId.ToString()), new Claim("device", caller.DeviceId), new Claim("token", token)], Scheme);
        return Task.FromResult(AuthenticateResult.Success(new AuthenticationTicket(new ClaimsPrincipal(identity), Scheme)));
    }
}
