/*
 * Runs the workers end to end. StoreScpWorker is tested with the storescu tool, HeartbeatWorker
 * against TestApi in two update modes, and the built service as a separate dotnet process. Each
 * test stops what it started once its wait is over.
 */
using System.Diagnostics;
using Microsoft.Extensions.Logging.Abstractions;
using BriraRex.Analyzer.Service.Shared;
using BriraRex.Analyzer.Service.Shared.Settings;
using BriraRex.Analyzer.Service.Workers;
using Xunit;

namespace BriraRex.Analyzer.Service.Tests;

public class WorkerTests
{
    [Fact]
    public async Task StoreScpWritesReceivedObjectsIntoWatcherPath()
    {
        using var api = new TestApi();
        var watcherPath = Directory.CreateTempSubdirectory().FullName;
        // The SCP gets its own free port, apart from the HTTP one.
        var port = TestApi.FreePort();
        var worker = new StoreScpWorker(NullLogger<StoreScpWorker>.Instance, api.Settings(
            ("AETitle", "TESTSCP"), ("StorePort", port.ToString()), ("WatcherPath", watcherPath)));

        await worker.StartAsync(CancellationToken.None);
        try
        {
            var sent = false;
            // The SCP may not be listening yet right after start, so storescu is tried up to 20
            // times, 250 ms apart. Exit code 0 means the store was accepted.
            for (var tries = 0; !sent && tries < 20; tries++, await Task.Delay(250))
            {
                using var storescu = Process.Start("storescu",
                    ["-aec", "TESTSCP", "127.0.0.1", port.ToString(), Path.Combine(AppContext.BaseDirectory, "data", "sample.dcm")]);
                await storescu.WaitForExitAsync();
                sent = storescu.ExitCode == 0;
            }

            Assert.True(sent);
            // Exactly one object must arrive, and it must pass the Part 10 header check.
            var received = Assert.Single(Directory.GetFiles(watcherPath));
            Assert.True(FileHelper.IsDicomFile(received));
        }
        finally
        {
            await worker.StopAsync(CancellationToken.None);
        }
    }

    [Theory]
    [InlineData("Auto", true)]
    [InlineData("None", false)]
    public async Task HeartbeatStoresLastHealthCheckAndStartsTheUpdaterOnlyInAutoMode(string updateMode, bool startsUpdater)
    {
        using var api = new TestApi();
        var downloadUrl = api.BaseUrl + "downloads/9.9.9.9.zip";
        api.Answer = _ => (200, $$"""{ "newVersion": "9.9.9.9", "downloadUrl": "{{downloadUrl}}" }""");
        var settings = api.Settings(("UpdateMode", updateMode));
        var updaterCalls = Path.Combine(AnalyzerSettings.WorkingDir, "updater-calls.txt");
        File.Delete(updaterCalls);
        // Set one second early to allow for clock resolution when comparing LastHealthCheck.
        var started = DateTimeOffset.Now.AddSeconds(-1);

        var worker = new HeartbeatWorker(NullLogger<HeartbeatWorker>.Instance, settings,
            new ApiClient(NullLogger<ApiClient>.Instance, settings));
        await worker.StartAsync(CancellationToken.None);
        await TestApi.Until(() => !api.Requests.IsEmpty);
        await worker.StopAsync(CancellationToken.None);

        // Single relies on the first heartbeat going out at once and StopAsync cancelling the wait
        // before a second one.
        var request = Assert.Single(api.Requests);
        Assert.Equal("/v1/analyze/clients", request.Url.AbsolutePath);
        Assert.Contains($"\"clientVersion\":\"{AnalyzerSettings.Version}\"", request.Text);
        Assert.True(settings.CurrentValue.LastHealthCheck >= started);
        if (startsUpdater)
        {
            await TestApi.Until(() => File.Exists(updaterCalls));
            // In Auto mode exactly one updater call is recorded, carrying the old and new versions
            // and the download URL.
            Assert.Equal([$"D True False {AnalyzerSettings.Version} 9.9.9.9 {downloadUrl}"], File.ReadAllLines(updaterCalls));
        }
        else
        {
            // Gives a wrongly started updater half a second to show up.
            await Task.Delay(500);
            Assert.False(File.Exists(updaterCalls));
        }
    }

    [Fact]
    public async Task ServiceStartsItsThreeWorkersWithTheShippedSettings()
    {
        var output = new System.Collections.Concurrent.ConcurrentQueue<string>();
        using var service = new Process
        {
            StartInfo = new ProcessStartInfo("dotnet", ["BriraRex.Analyzer.Service.dll"])
            {
                WorkingDirectory = AppContext.BaseDirectory,
                RedirectStandardOutput = true,
            }
        };
        service.OutputDataReceived += (_, e) => output.Enqueue(e.Data);
        service.Start();
        service.BeginOutputReadLine();
        // The first three lines come from the workers' StartAsync, and the last from the host once
        // all of them have started.
        string[] started = ["Store SCP Started at:", "File Watcher Started at:", "Heartbeat Started at:", "Application started."];
        try
        {
            // Waits up to 30 seconds, ending early if the process exits.
            await TestApi.Until(() => service.HasExited || started.All(line => output.Any(o => o?.Contains(line) == true)), 30);
            Assert.All(started, line => Assert.Contains(output, o => o?.Contains(line) == true));
            Assert.False(service.HasExited);
        }
        finally
        {
            // Kills the whole tree, so the storescp child started by the service goes as well.
            service.Kill(entireProcessTree: true);
            await service.WaitForExitAsync();
        }
    }
}
