// The replacement server, started once for the test run on a free loopback port.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;

namespace Terminus.Tests;

public static class TestServer
{
    static readonly Lazy<Task<string>> Started = new(async () =>
    {
        var app = TerminusServer.Program.Build(["--urls", "http://127.0.0.1:0"]);
        await app.StartAsync();
        return app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
    });

    /// <summary>The server's base URL, such as http://127.0.0.1:41234.</summary>
    public static Task<string> UrlAsync() => Started.Value;
}
