// Stand-in for the ValsaRo licence server that NorneTra talks to (LicenseOptions.ApiBaseUrl):
// GET ping, POST activate / checkin / deactivate under /api/v1. No serial is registered here, so
// every serial is refused the way the server refuses an unknown one; it never issues a licence.
// Run:   dotnet run --project stubs/LicenseServer -- [port]        (default 5080, 127.0.0.1 only)
// Then:  SELRENIA_LICENSE_URL=http://127.0.0.1:5080/api/v1 for the program.
using System.Text.Json.Nodes;

int port = args.Length > 0 ? int.Parse(args[0]) : 5080;
var app = WebApplication.Create();
var api = app.MapGroup("/api/v1");

// The client sends its API key in X-Client-Key; a request without one is turned away.
api.MapGet("/ping", (HttpRequest req) =>
    req.Headers.ContainsKey("X-Client-Key") ? Results.Ok() : Results.Unauthorized());

foreach (var action in new[] { "activate", "checkin", "deactivate" })
    api.MapPost("/" + action, Refuse);

app.Run($"http://127.0.0.1:{port}");

static async Task<IResult> Refuse(HttpRequest req)
{
    if (!req.Headers.ContainsKey("X-Client-Key")) return Results.Unauthorized();
    var body = await JsonNode.ParseAsync(req.Body) as JsonObject;
    var serial = body?["serial"]?.GetValue<string>();
    if (string.IsNullOrWhiteSpace(serial) || body?["product_slug"] is null || body["hardware_id"] is null)
        return Results.BadRequest(new { ok = false, error = "serial, product_slug and hardware_id are required." });
    return Results.Json(new { ok = false, result = "InvalidSerial", error = $"Serial {serial} is not registered." });
}
