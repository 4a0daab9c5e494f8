// Stand-in for TelriLin's local service, another program of the product that is not in this
// repository. It reports its startup phases on standard error, listens on 127.0.0.1 at --port and
// answers the two control requests for the session given as --session.
using System.Net;
using SyriVioCore.Common;

static void Phase(string phase, string outcome = "Begin") => Console.Error.WriteLine($"TA-GAMES-SERVICE/1/{phase}/{outcome}");

Phase("Arguments");
if (args is not ["--port", var portText, "--session", var session]
    || !ushort.TryParse(portText, out var port) || port == 0 || session.Length == 0)
{
    Phase("Arguments", "ConfigurationInvalid");
    return 2;
}

Phase("Listener");
var builder = WebApplication.CreateSlimBuilder();
builder.WebHost.UseKestrel(options => options.Listen(IPAddress.Loopback, port));
var app = builder.Build();

bool Authorized(HttpRequest request) =>
    request.Headers[GameProfileHost.AdapterSessionHeaderName] == session;

app.MapPost("/control/activate", (HttpRequest request) =>
    Authorized(request) ? Results.Ok() : Results.StatusCode(StatusCodes.Status403Forbidden));
app.MapPost("/control/shutdown", (HttpRequest request, IHostApplicationLifetime lifetime) =>
{
    if (!Authorized(request))
    {
        return Results.StatusCode(StatusCodes.Status403Forbidden);
    }
    // The response still completes: stopping waits for requests in flight.
    lifetime.StopApplication();
    return Results.Ok();
});

Phase("Server");
await app.StartAsync();
Phase("Ready");
await app.WaitForShutdownAsync();
return 0;
