/*
 * Reports the client's health to the API on a timer and reacts when the API offers a different
 * version. StartAsync runs RunHeartbeat on the thread pool. The loop sends at once, then waits
 * HeartbeatMinutes, read fresh each round, until StopAsync cancels _stopping and awaits the loop.
 * SendHeartbeat posts HealthPayload.Current through ApiClient and records the time on the current
 * settings object. In Auto mode it then starts the updater to download the offered version.
 */
using Microsoft.Extensions.Options;
using BriraRex.Analyzer.Service.Shared;
using BriraRex.Analyzer.Service.Shared.ApiModels;
using BriraRex.Analyzer.Service.Shared.Models;
using BriraRex.Analyzer.Service.Shared.Settings;

namespace BriraRex.Analyzer.Service.Workers
{
    /// <summary>
    /// Sends the health payload every HeartbeatMinutes, stores LastHealthCheck after a good answer
    /// and, when the API offers another version, starts the updater as UpdateMode says.
    /// </summary>
    public class HeartbeatWorker : IHostedService
    {
        private readonly ILogger<HeartbeatWorker> _logger;

        private readonly ApiClient _apiClient;

        private IOptionsMonitor<AnalyzerSettings> _config;

        /// <summary>
        /// Owned here rather than taken from the host, so only StopAsync ends the loop; the token
        /// passed to StartAsync is not used.
        /// </summary>
        private readonly CancellationTokenSource _stopping = new CancellationTokenSource();
        private Task _heartbeatTask;

        public HeartbeatWorker(ILogger<HeartbeatWorker> logger, IOptionsMonitor<AnalyzerSettings> config, ApiClient apiClient)
        {
            _logger = logger;
            _config = config;
            _apiClient = apiClient;
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            _logger.LogInformation("Heartbeat Started at: {time}", DateTimeOffset.Now);

            // Not awaited, so host startup goes on while the first heartbeat is in flight.
            _heartbeatTask = Task.Run(() => RunHeartbeat(_stopping.Token));

            return Task.CompletedTask;
        }

        public async Task StopAsync(CancellationToken cancellationToken)
        {
            _logger.LogWarning("Stopping Heartbeat...");

            _stopping.Cancel();
            await _heartbeatTask;

            _logger.LogInformation("Heartbeat Stopped at: {time}", DateTimeOffset.Now);
        }

        private async Task RunHeartbeat(CancellationToken stoppingToken)
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    await SendHeartbeat();
                }
                catch (Exception ex)
                {
                    // Any exception, from the network or elsewhere, is logged, and the loop goes
                    // on to the next wait.
                    _logger.LogError(ex, "Heartbeat failed! {error}", ex.Message);
                }

                try
                {
                    // A zero interval gives no pause between heartbeats. On cancellation the
                    // exception is swallowed, and the while condition then ends the loop.
                    await Task.Delay(TimeSpan.FromMinutes(_config.CurrentValue.HeartbeatMinutes), stoppingToken);
                }
                catch (OperationCanceledException)
                {
                    // Stopped with the host.
                }
            }
        }

        private async Task SendHeartbeat()
        {
            var response = await _apiClient.SendHealthCheck(HealthPayload.Current());
            if (!response.Success)
            {
                _logger.LogWarning("Health Check failed! {statusCode} {message}", response.StatusCode, response.Message);
                return;
            }

            var settings = _config.CurrentValue;
            // Set in memory on the options instance, and only after a successful answer; it is not
            // written to the settings file here.
            settings.LastHealthCheck = DateTimeOffset.Now;

            var newVersion = response.Data?.NewVersion;
            if (string.IsNullOrWhiteSpace(newVersion) || newVersion == AnalyzerSettings.Version)
            {
                return;
            }

            // Prompt only logs, and any other mode, such as None, does nothing.
            switch (settings.UpdateMode)
            {
                case UpdateMode.Auto:
                    _logger.LogInformation("Starting the updater for version {newVersion}", newVersion);
                    // A missing or relative DownloadUrl makes new Uri throw, which RunHeartbeat
                    // logs; the updater is then not started.
                    ProcessManager.StartUpdater(new UpdaterArguments
                    {
                        Mode = UpdaterMode.Download,
                        StartService = true,
                        OldVersion = AnalyzerSettings.Version,
                        NewVersion = newVersion,
                        DownloadUrl = new Uri(response.Data.DownloadUrl)
                    });
                    break;
                case UpdateMode.Prompt:
                    _logger.LogInformation("Version {newVersion} is available and waits for the user to update", newVersion);
                    break;
            }
        }
    }
}
