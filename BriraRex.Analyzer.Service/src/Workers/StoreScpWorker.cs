/*
 * Starts storescp.exe from WorkingDir/Utils as a child process and kills it when the host stops.
 * The child accepts DICOM stores under AETitle on StorePort and writes each object into
 * WatcherPath. Its stdout and stderr are redirected and logged only when LogStoreOutput or
 * LogStoreErrorOutput is set; otherwise the child writes to the service's own console.
 */
using System.Diagnostics;
using Microsoft.Extensions.Options;
using BriraRex.Analyzer.Service.Shared.Settings;

namespace BriraRex.Analyzer.Service.Workers
{
    /// <summary>
    /// Runs a DICOM C-STORE SCP (DCMTK's storescp in Utils) that writes each received object into
    /// WatcherPath, where FileWatcher scrubs and uploads it.
    /// </summary>
    public class StoreScpWorker : IHostedService
    {
        private readonly ILogger<StoreScpWorker> _logger;

        private IOptionsMonitor<AnalyzerSettings> _config;

        private Process _storeScpProcess;

        public StoreScpWorker(ILogger<StoreScpWorker> logger, IOptionsMonitor<AnalyzerSettings> config)
        {
            _logger = logger;
            _config = config;
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            var settings = _config.CurrentValue;
            // Creates the folder the SCP writes into; an existing folder is left as it is.
            Directory.CreateDirectory(settings.WatcherPath);

            _storeScpProcess = new Process();
            _storeScpProcess.StartInfo.UseShellExecute = false;
            _storeScpProcess.StartInfo.RedirectStandardOutput = settings.LogStoreOutput;
            _storeScpProcess.StartInfo.RedirectStandardError = settings.LogStoreErrorOutput;
            _storeScpProcess.StartInfo.FileName = Path.Combine(AnalyzerSettings.WorkingDir, "Utils", "storescp.exe");
            _storeScpProcess.StartInfo.ArgumentList.Add("-aet");
            _storeScpProcess.StartInfo.ArgumentList.Add(settings.AETitle);
            _storeScpProcess.StartInfo.ArgumentList.Add("-od");
            _storeScpProcess.StartInfo.ArgumentList.Add(settings.WatcherPath);
            // The port is the last, positional argument, after the option pairs -aet and -od.
            _storeScpProcess.StartInfo.ArgumentList.Add(settings.StorePort.ToString());
            _storeScpProcess.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;

            // Handlers are attached only for redirected streams, since a stream that is not
            // redirected raises no events.
            if (settings.LogStoreOutput)
            {
                _storeScpProcess.OutputDataReceived += StoreScpProcess_OutputDataReceived;
            }

            if (settings.LogStoreErrorOutput)
            {
                _storeScpProcess.ErrorDataReceived += StoreScpProcess_ErrorDataReceived;
            }

            // A missing executable makes Start throw, which fails host startup.
            _storeScpProcess.Start();

            // Asynchronous reading may begin only after Start. It keeps each redirected pipe
            // drained, so the child does not block on a full buffer.
            if (settings.LogStoreOutput) { _storeScpProcess.BeginOutputReadLine(); }
            if (settings.LogStoreErrorOutput) { _storeScpProcess.BeginErrorReadLine(); }

            _logger.LogInformation("Store SCP Started at: {time} as {aeTitle} on port {port}", DateTimeOffset.Now, settings.AETitle, settings.StorePort);

            return Task.CompletedTask;
        }

        public async Task StopAsync(CancellationToken cancellationToken)
        {
            _logger.LogWarning("Stopping Store SCP...");

            if (!_storeScpProcess.HasExited)
            {
                // Kill(true) ends the whole process tree; the host's shutdown token can cut the
                // wait short.
                _storeScpProcess.Kill(true);
                await _storeScpProcess.WaitForExitAsync(cancellationToken);
            }

            _logger.LogInformation("Store SCP Stopped at: {time}", DateTimeOffset.Now);
        }

        private void StoreScpProcess_ErrorDataReceived(object sender, DataReceivedEventArgs e)
        {
            // Data is null when the stream closes, and blank lines are skipped as well.
            if (!string.IsNullOrWhiteSpace(e?.Data))
            {
                _logger.LogError("STORE SCP ERROR: {data}", e.Data);
            }
        }

        private void StoreScpProcess_OutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            if (!string.IsNullOrWhiteSpace(e?.Data))
            {
                _logger.LogInformation("STORE SCP DATA: {data}", e.Data);
            }
        }
    }
}
