/*
 * Gives the tests a loopback HTTP endpoint and matching settings. TestApi listens on a free port,
 * records each request in Requests and answers from Answer. Settings binds an in-memory Analyze
 * section that points ApiBaseUrl at the endpoint with fixed client credentials, and Until polls a
 * condition. Parallel test runs are turned off for the assembly, since tests share WorkingDir, its
 * files and the device storage.
 */
using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using BriraRex.Analyzer.Service.Shared.Settings;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace BriraRex.Analyzer.Service.Tests;

public record RecordedRequest(Uri Url, NameValueCollection Headers, byte[] Body)
{
    /// <summary>
    /// Decodes the whole body as UTF-8, so tests can search multipart uploads for file names and
    /// content.
    /// </summary>
    public string Text => Encoding.UTF8.GetString(Body);
}

/// <summary>
/// A local HTTP endpoint for the tests: records every request and answers with what Answer gives.
/// </summary>
public sealed class TestApi : IDisposable
{
    public const string ClientId = "test-client";
    public const string Secret = "test-secret";

    private readonly HttpListener _listener = new();

    public ConcurrentQueue<RecordedRequest> Requests { get; } = new();
    public Func<RecordedRequest, (int Status, string Body)> Answer { get; set; } = _ => (200, "");
    /// <summary>
    /// HttpListener prefixes must end with a slash.
    /// </summary>
    public string BaseUrl { get; } = $"http://127.0.0.1:{FreePort()}/";

    public TestApi()
    {
        _listener.Prefixes.Add(BaseUrl);
        _listener.Start();
        _ = Task.Run(Serve);
    }

    /// <summary>
    /// Binds port 0 so the OS picks a free port, then releases it for the caller.
    /// </summary>
    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// The settings bound from an "Analyze" section as Program binds them, pointed at this endpoint.
    /// </summary>
    public IOptionsMonitor<AnalyzerSettings> Settings(params (string Key, string Value)[] values)
    {
        var section = new Dictionary<string, string>
        {
            ["Analyze:ApiBaseUrl"] = BaseUrl,
            ["Analyze:Authentication:ClientId"] = ClientId,
            ["Analyze:Authentication:Secret"] = Secret,
        };
        // Extra pairs add or override keys under Analyze:, e.g. ("WatcherPath", path) sets
        // Analyze:WatcherPath.
        foreach (var (key, value) in values)
            section["Analyze:" + key] = value;

        var configuration = new ConfigurationBuilder().AddInMemoryCollection(section).Build();
        // Each call builds its own service provider, so monitors from separate calls share no
        // options instance. An in-memory source never reloads, so CurrentValue keeps returning the
        // same object.
        return new ServiceCollection()
            .Configure<AnalyzerSettings>(configuration.GetSection(AnalyzerSettings.SectionName))
            .BuildServiceProvider()
            .GetRequiredService<IOptionsMonitor<AnalyzerSettings>>();
    }

    public static async Task Until(Func<bool> condition, int seconds = 15)
    {
        // Checks every 100 ms, at most seconds * 10 times (150 times for 15 seconds), and returns
        // without failing if the condition never holds.
        for (var waited = 0; !condition() && waited < seconds * 10; waited++)
            await Task.Delay(100);
    }

    private async Task Serve()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            // Closing the listener in Dispose makes this throw, which ends the loop.
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }

            using var body = new MemoryStream();
            await context.Request.InputStream.CopyToAsync(body);
            var request = new RecordedRequest(context.Request.Url, context.Request.Headers, body.ToArray());
            // Recorded before the answer is sent, so a test can see the request while its response
            // is still pending.
            Requests.Enqueue(request);

            var (status, text) = Answer(request);
            context.Response.StatusCode = status;
            await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(text));
            context.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}
