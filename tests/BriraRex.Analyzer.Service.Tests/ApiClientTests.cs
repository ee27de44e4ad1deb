/*
 * Checks ApiClient's request signing and HttpLoggerProvider's batching against a local TestApi
 * endpoint.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json.Linq;
using BriraRex.Analyzer.Service.Shared;
using BriraRex.Analyzer.Service.Shared.Logging;
using Xunit;

namespace BriraRex.Analyzer.Service.Tests;

public class ApiClientTests
{
    [Fact]
    public async Task RequestsCarryTheSignatureOfTheirHeadersAndUrl()
    {
        using var api = new TestApi();
        var settings = api.Settings();

        // An empty log batch still produces exactly one signed POST.
        var response = await new ApiClient(NullLogger<ApiClient>.Instance, settings).SendLogs([]);

        Assert.True(response.Success);
        var request = Assert.Single(api.Requests);
        Assert.Equal("/v1/analyze/logs/bulk", request.Url.AbsolutePath);
        Assert.Equal(TestApi.ClientId, request.Headers["client-uid"]);
        Assert.Equal(settings.CurrentValue.Authentication.DeviceId, request.Headers["device-uid"]);
        var signed = $"METHOD POST:DATE {request.Headers["zap-sig-date"]}:CLIENT {TestApi.ClientId}"
            + $":DEVICE {request.Headers["device-uid"]}:SERVICE {request.Url.ToString().Replace("http://", "https://").ToLower()}";
        var expected = Convert.ToBase64String(HMACSHA256.HashData(Encoding.UTF8.GetBytes(TestApi.Secret), Encoding.UTF8.GetBytes(signed)));
        Assert.Equal("ZAP-HMAC-SHA256 " + expected, request.Headers["Authorization"]);
    }

    [Fact]
    public async Task FlushPostsQueuedEntriesAtOrAboveTheLogLevel()
    {
        using var api = new TestApi();
        // With level Information, the Debug entry is dropped and only the Warning is queued.
        var provider = new HttpLoggerProvider(api.Settings(("LogLevel", "Information")));
        var logger = provider.CreateLogger("test");

        logger.LogDebug("left out");
        logger.LogWarning("disk {name} is full", "C:");
        // Logging only queues entries; nothing is posted until Flush.
        Assert.Empty(api.Requests);
        await provider.Flush();

        var request = Assert.Single(api.Requests);
        Assert.Equal("/v1/analyze/logs/bulk", request.Url.AbsolutePath);
        var item = Assert.Single(JArray.Parse(request.Text));
        // The message arrives with its template filled in, and the level arrives as the enum
        // number, 3 for Warning.
        Assert.Equal("disk C: is full", (string)item["message"]);
        Assert.Equal((int)LogLevel.Warning, (int)item["level"]);
        // Flush empties the queue after posting.
        Assert.Empty(provider.LogItems);
    }
}
