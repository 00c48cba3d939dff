// Stand-in server (see Program.cs): builds the program, on 127.0.0.1 and the port from the command
// line, and maps each stand-in's endpoints. Tests start it in-process through Create.
using System.Text.Json;
using Privabex.Stubs.Account;
using Privabex.Stubs.Sync;

namespace Privabex.Stubs;

public static class StubServer
{
    public static WebApplication Create(string[] args)
    {
        var port = args.Length > 0 && int.TryParse(args[0], out var p) ? p : 0;
        var builder = WebApplication.CreateBuilder(args.Skip(1).ToArray());
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower);
        builder.Services.AddSingleton<AccountState>();
        builder.Services.AddSingleton<SyncState>();
        var app = builder.Build();
        app.MapAccount();
        app.MapSync();
        return app;
    }
}
