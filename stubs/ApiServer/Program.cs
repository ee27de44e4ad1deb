// Stand-in for the BriraRex cloud API, which cannot be had here: a minimal API on 127.0.0.1 that
// serves the three calls ApiClient makes and checks each request's ZAP-HMAC-SHA256 signature.
// Start: dotnet run --project stubs/ApiServer -- --urls http://127.0.0.1:5080 --ClientId ID
//        --Secret SECRET --Version OFFERED_VERSION --DownloadUrl URL [--DataDir ApiServerData]
// Uploads land in DataDir/uploads; health payloads and log items are appended to
// DataDir/clients.jsonl and DataDir/logs.jsonl.
using System.Text.Json;
using Microsoft.AspNetCore.Http.Extensions;
using BriraRex.Analyzer.Service.Shared;

var app = WebApplication.CreateBuilder(args).Build();
var config = app.Configuration;
var dataDir = Path.GetFullPath(config["DataDir"] ?? "ApiServerData");
Directory.CreateDirectory(Path.Combine(dataDir, "uploads"));

// Recomputes the signature from the same string that ApiClient.Post signs.
bool IsSigned(HttpRequest request)
{
    var date = request.Headers["zap-sig-date"].ToString();
    var client = request.Headers["client-uid"].ToString();
    var device = request.Headers["device-uid"].ToString();
    if (date == "" || device == "" || client != config["ClientId"])
        return false;

    var service = request.GetDisplayUrl().Replace("http://", "https://").ToLower();
    var signature = CryptoManager.HmacSHA256($"METHOD POST:DATE {date}:CLIENT {client}:DEVICE {device}:SERVICE {service}", config["Secret"]);
    return request.Headers.Authorization.ToString() == $"ZAP-HMAC-SHA256 {signature}";
}

app.Use(async (context, next) =>
{
    if (IsSigned(context.Request))
        await next();
    else
        context.Response.StatusCode = StatusCodes.Status401Unauthorized;
});

app.MapPost("v1/analyze/clients", async (HttpRequest request) =>
{
    using var health = await JsonDocument.ParseAsync(request.Body);
    await File.AppendAllTextAsync(Path.Combine(dataDir, "clients.jsonl"), health.RootElement.GetRawText() + "\n");
    var offered = config["Version"];
    return health.RootElement.GetProperty("clientVersion").GetString() != offered
        ? Results.Ok(new { newVersion = offered, downloadUrl = config["DownloadUrl"] })
        : Results.Ok(new { });
});

app.MapPost("v1/analyze/uploads", async (HttpRequest request) =>
{
    var file = (await request.ReadFormAsync()).Files["file"];
    if (file is null)
        return Results.BadRequest("No file in the field \"file\".");

    using var stream = File.Create(Path.Combine(dataDir, "uploads", Path.GetFileName(file.FileName)));
    await file.CopyToAsync(stream);
    return Results.Ok();
});

app.MapPost("v1/analyze/logs/bulk", async (HttpRequest request) =>
{
    using var logs = await JsonDocument.ParseAsync(request.Body);
    await File.AppendAllLinesAsync(Path.Combine(dataDir, "logs.jsonl"), logs.RootElement.EnumerateArray().Select(item => item.GetRawText()));
    return Results.Ok();
});

app.Run();
