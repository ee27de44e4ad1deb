/*
 * Uploads files dropped into a configured watch folder to the API, sending DICOM files and files
 * with long extensions through an external scrubbing tool first. A file-system watcher only
 * signals a background polling loop; the loop itself rescans the whole folder tree, handles every
 * file at once and deletes each file after a successful upload. Failed reads and server errors are
 * retried with growing delays. A file that runs out of retries more than ten times is moved to an
 * error folder. StartAsync must run before StopAsync, because StopAsync awaits the task that
 * StartAsync creates.
 */
using Microsoft.Extensions.Options;
using BriraRex.Analyzer.Service.Shared;
using BriraRex.Analyzer.Service.Shared.ApiModels;
using BriraRex.Analyzer.Service.Shared.Settings;

namespace BriraRex.Analyzer.Service.Workers
{
    public class FileWatcher : IHostedService
    {
        /// <summary>
        /// Pause between attempts to open a file exclusively while another process still holds it.
        /// </summary>
        const int _lockedFileCooldownTimeMS = 420;

        /// <summary>
        /// Longest time the loop sleeps without a signal, so the folder is rescanned at least this
        /// often even if no watcher event arrives.
        /// </summary>
        const int _pollingWaitTimeMS = 12000;

        /// <summary>
        /// Pause after every pass; events raised during a pass or this pause merge into one signal,
        /// so bursts of writes cause one extra pass and not one pass each.
        /// </summary>
        const int _pollingCooldownTimeMS = 2323;
        
        private readonly ILogger<FileWatcher> _logger;

        private readonly ApiClient _apiClient;

        private FileSystemWatcher _fileSystemWatcher;

        private IOptionsMonitor<AnalyzerSettings> _config;
        /// <summary>
        /// Read from the options monitor on each access, but the watcher and the scan use the path
        /// captured when the constructor ran.
        /// </summary>
        private string _watchPath => _config.CurrentValue.WatcherPath;

        private bool _polling = false;
        private Task _pollingTask;

        /// <summary>
        /// Created already signaled, so the first loop pass scans immediately instead of waiting up
        /// to the polling timeout.
        /// </summary>
        AutoResetEvent workToDo = new AutoResetEvent(true);
        /// <summary>
        /// Holds one entry per exhausted retry chain, so the count of a path tells how many times
        /// it has failed completely; it is shared by concurrent file tasks and guarded by a lock.
        /// </summary>
        List<string> _unprocessedPaths = new List<string>();
        public FileWatcher(ILogger<FileWatcher> logger, IOptionsMonitor<AnalyzerSettings> config, ApiClient apiClient, IConfiguration iConfig)
        {
            _logger = logger;
            _apiClient = apiClient;
            _config = config;

            // FileSystemWatcher needs its directory to exist when Path is set, so the folder is
            // created first.
            if (!Directory.Exists(_watchPath))
            {
                _logger.LogDebug($"Creating Watch Directory {_watchPath}");
                Directory.CreateDirectory(_watchPath);
            }

            // Events may fire from here on, but they do nothing until StartAsync attaches the
            // handlers.
            _fileSystemWatcher = new()
            {
                Path = _watchPath,
                EnableRaisingEvents = true,
                IncludeSubdirectories = true,
                NotifyFilter = NotifyFilters.LastWrite,

            };
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            _logger.LogInformation("File Watcher Started at: {time}", DateTimeOffset.Now);

            _logger.LogInformation($"Started Watching {_watchPath}");

            _fileSystemWatcher.Created += FileSystemWatcherEvent;
            _fileSystemWatcher.Changed += FileSystemWatcherEvent;

            _polling = true;
            workToDo.Set();
            // LongRunning gives the blocking loop a dedicated thread, since it blocks on WaitOne
            // and Wait rather than awaiting.
            _pollingTask = new Task(() => PollFolder(), TaskCreationOptions.LongRunning);
            _pollingTask.Start();

            return Task.CompletedTask;
        }

        public async Task StopAsync(CancellationToken cancellationToken)
        {
            _logger.LogWarning("Stopping File Watcher...");

            _fileSystemWatcher.Created -= FileSystemWatcherEvent;

            // Clearing the flag and then signaling wakes the loop from WaitOne; it finishes its
            // current pass and cooldown and then leaves, which is what the await waits for.
            _polling = false;
            workToDo.Set();
            await _pollingTask;

            _logger.LogInformation("File Watcher Stopped at: {time}", DateTimeOffset.Now);
        }

        private void PollFolder()
        {
            while (_polling)
            {
                // Returns on a watcher signal or after the timeout; the result is ignored because
                // both cases lead to a full rescan.
                workToDo.WaitOne(_pollingWaitTimeMS);
                try
                {

                    RunFileProcess();
                }
                catch (Exception ex)
                {
                    _logger.LogError("Error Polling {path}: {error}", _watchPath, ex.Message);
                }
                finally
                {
                    // Runs after both success and failure, so an error that repeats can trigger at
                    // most one pass per cooldown.
                    Task.Delay(_pollingCooldownTimeMS).Wait();

                }
            }

        }

        private void FileSystemWatcherEvent(object sender, FileSystemEventArgs e)
        {
            _logger.LogDebug($"File Watcher Event at: {DateTimeOffset.Now} {e.ChangeType} {e.FullPath}");
            workToDo.Set();
        }

        private void RunFileProcess()
        {
            _logger.LogTrace($"Event at: {DateTimeOffset.Now} Running File Process");
            // Lists every file in all subfolders on each pass, including files that earlier passes
            // are still handling if a pass ends early.
            string[] files = Directory.GetFiles(_fileSystemWatcher.Path, "*.*", SearchOption.AllDirectories);

            if (!files.Any())
            {
                _logger.LogTrace("0 files to process.");
                return;
            }

            _logger.LogDebug("Preparing to Process {count} files.", files.Count());
            // Starts one task per file, so all files are handled concurrently and run up to their
            // first await together.
            Task[] tasks = files.Select(f => ProcessFile(f)).ToArray();

            try
            {
                // Throws an AggregateException if any task faults; the catch below then reports
                // only the faulted tasks.
                Task.WaitAll(tasks);
                var successProcessed = tasks.Count(t => t.Status == TaskStatus.RanToCompletion);

                _logger.LogTrace($"Event at: {DateTimeOffset.Now} File Process {successProcessed} of {tasks.Count()} Completed Successfully. ");
            }
            catch (Exception)
            {
                var faulted = tasks.Where(t => t.Status == TaskStatus.Faulted);

                if (faulted.Any())
                {
                    _logger.LogWarning(
                        "Processing faulted for {faultedCount} of {total} files. Errors: {errors}",
                        faulted.Count(), tasks.Count(), string.Join('\n', faulted.Select(e => e.Exception.Message)));
                }
            }
        }

        /// <summary>
        /// Waits until the file can be opened exclusively, then scrubs, uploads and deletes it.
        /// trys counts down through recursive calls made from Retry, starting at 5.
        /// </summary>
        private async Task ProcessFile(string fullPath, int trys = 5)
        {
            bool fileLocked = false;
            do
            {
                try
                {
                    // FileShare.None fails while any other handle is open, which signals that a
                    // writer is not finished; the lock loop has no attempt limit.
                    using (File.Open(fullPath, FileMode.Open, FileAccess.Read, FileShare.None))
                    {
                        fileLocked = false;
                        break;

                    }
                }
                catch (FileNotFoundException ex)
                {
                    _logger.LogTrace($"Lock Check: FileNotFoundException: {ex.Message}");
                    return;
                }
                catch (Exception ex)
                {
                    // Any open failure other than a missing file counts as a lock and is retried
                    // after the cooldown.
                    fileLocked = true;
                    _logger.LogTrace($"Lock Check: {fullPath} is locked.\n\n {ex.Message}");
                    //Delay before checking for the lock again
                    await Task.Delay(_lockedFileCooldownTimeMS);
                }
            } while (fileLocked);

            _logger.LogInformation("Processing {fullPath}", fullPath);
            string newfullPath = null;
            try
            {
                if (!Path.HasExtension(fullPath))
                {
                    //Skip the files that may be in process up stream.
                    return;
                }

                string filename = Path.GetFileName(fullPath);
                if (!File.Exists(fullPath))
                {
                    _logger.LogDebug("{filename} no longer exists, has already been processed", filename);
                    return;
                }

                // Returns either the original path or a new scrubbed copy; an IOException from a
                // missing output is retried below.
                newfullPath = await ScrubPHI(fullPath);

                filename = Path.GetFileName(newfullPath);
                _logger.LogDebug("Uploading {filename}", filename);

                var payload = new DicomObjectPayload
                {
                    FileName = filename,
                    FileContent = File.ReadAllBytes(newfullPath)
                };

                var apiResponse = await _apiClient.SendDicomObject(payload);
                if (!apiResponse.Success)
                {
                    // The status code is carried in the exception so the catch can choose between
                    // retrying and giving up.
                    throw new HttpRequestException($"Error uploading file! {apiResponse.StatusCode} {apiResponse.Message}", null, apiResponse.StatusCode);
                }

                _logger.LogInformation($"Uploaded {filename} successfully. {apiResponse.StatusCode} {apiResponse.Message}");

                _logger.LogDebug($"Deleting {filename}");
                // Deleted only after a successful upload, so a failed upload leaves the source
                // file for the next pass.
                File.Delete(newfullPath);

                if (fullPath != newfullPath)
                    File.Delete(fullPath);

            }
            catch (FileNotFoundException fx)
            {
                _logger.LogDebug($"FileNotFoundException: {fx.Message}");
            }
            catch (IOException ex)
            {
                // Example: the first IOException with trys 5 retries at once; the next, at trys 4,
                // waits 250 ms.
                await Retry(trys, fullPath, 250, ex);

            }
            catch (HttpRequestException ex)
            {
                //Only retry 500 errors
                if ((int)ex.StatusCode >= 500)
                {
                    // Status 500 and above is treated as a temporary server error and retried with
                    // a backoff of 1000 ms per step.
                    await Retry(trys, fullPath, 1000, ex);
                }
                else //Skip retry anything other than 500
                {
                    _logger.LogError($"Error Processing {fullPath} \n\n {ex}");
                }

            }
            catch (Exception ex)
            {
                _logger.LogError($"Error Processing {fullPath} \n\n {ex}");
            }
            finally
            {
                //The scrubbed copy is made again on the next try
                if (newfullPath != null && newfullPath != fullPath)
                    File.Delete(newfullPath);
            }
        }

        /// <summary>
        /// Decides whether a file needs scrubbing and, if so, runs the external tool and returns
        /// the path of its output.
        /// </summary>
        private async Task<string> ScrubPHI(string path)
        {
            var extension = Path.GetExtension(path).ToLower();
            // The extension includes the dot, so ".txt" has length 4 and is passed through unless
            // the helper reports DICOM; an extension of seven or more characters is always
            // scrubbed.
            if (!FileHelper.IsDicomFile(path)
                && extension.Length <= 6)
            {
                return path;
            }

            // A new GUID name per call keeps concurrent scrubs from writing to the same output
            // file.
            var output = Path.Combine(AnalyzerSettings.WorkingDir, "DICOMAnonymizer", Guid.NewGuid().ToString() + ".dcm");

            try
            {
                _logger.LogDebug("Starting Scrub PHI Process");
                // Start a new process to execute the external executable
                using System.Diagnostics.Process process = new System.Diagnostics.Process();
                process.StartInfo.UseShellExecute = false;
                // Output is redirected only when it will be logged, which matches the BeginRead
                // calls after Start.
                process.StartInfo.RedirectStandardOutput = _config.CurrentValue.LogStoreOutput;
                process.StartInfo.RedirectStandardError = _config.CurrentValue.LogStoreErrorOutput;
                process.StartInfo.FileName = Path.Combine(AnalyzerSettings.WorkingDir, "Utils", "DICOMAnonymizer.exe");
                BuildScrubPHIArgs(process.StartInfo.ArgumentList, path, output);
                process.StartInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
                process.EnableRaisingEvents = true;

                if (_config.CurrentValue.LogStoreOutput)
                {
                    process.OutputDataReceived += ScrubPHIProcess_OutputDataReceived;
                }

                if (_config.CurrentValue.LogStoreErrorOutput)
                {
                    process.ErrorDataReceived += ScrubPHIProcess_ErrorDataReceived;

                }

                process.Start();

                // Asynchronous reading must start after Start; redirected streams that are never
                // read could fill and stall the child.
                if (_config.CurrentValue.LogStoreOutput) { process.BeginOutputReadLine(); }
                if (_config.CurrentValue.LogStoreErrorOutput) { process.BeginErrorReadLine(); }



                await process.WaitForExitAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError("Error in Scrub PHI Process {error}", ex.Message);
            }

            // Success is judged only by whether the output file exists, because failures from
            // starting or running the tool are logged and swallowed above.
            if (!File.Exists(output))
            {
                _logger.LogWarning("ScrubPHI failed! {filename} does not exists", output);
                throw new IOException($"ScrubPHI did not produce an output for {path}");
            }

            return output;
        }

        private void ScrubPHIProcess_ErrorDataReceived(object sender, System.Diagnostics.DataReceivedEventArgs e)
        {
            // Null or blank lines, including the null sent when the stream closes, are not logged.
            if (!string.IsNullOrWhiteSpace(e?.Data))
            {
                _logger.LogError($"SCRUB PHI ERROR: {e.Data}");
            }
        }

        private void ScrubPHIProcess_OutputDataReceived(object sender, System.Diagnostics.DataReceivedEventArgs e)
        {
            if (!string.IsNullOrWhiteSpace(e?.Data))
            {
                _logger.LogInformation($"SCRUB PHI DATA: {e.Data}");
            }
        }

        private void BuildScrubPHIArgs(ICollection<string> arguments, string path, string output)
        {
            var configPath = Path.Combine(AnalyzerSettings.WorkingDir, "Utils", "configuration.json");
            // Passes input, output and a configuration file from the Utils folder as separate
            // arguments, so paths with spaces need no quoting.
            arguments.Add("-i");
            arguments.Add(path);
            arguments.Add("-o");
            arguments.Add(output);
            arguments.Add("-c");
            arguments.Add(configPath);
        }

        private async Task Retry(int trys, string fullPath, int backoffTime, Exception ex)
        {
           
            // Reached when the count has hit zero after five retries; the rethrow leaves every
            // enclosing ProcessFile, so the top-level task faults.
            if (trys <= 0)
            {
                _logger.LogError(ex, $"Error Processing {fullPath}.\n\n {ex}");
                await LogUnProcessable(fullPath);

                //Try 5 did not work, re-throw the exception to end the process
                throw ex;
            }


            _logger.LogDebug($"Error Processing {fullPath}. Retrying \n\n {ex}");
            // Delay grows with each retry: trys 5 gives 0, trys 4 gives one backoff, down to trys
            // 1 with four backoffs.
            await Task.Delay(Math.Abs(trys - 5) * backoffTime);
            await ProcessFile(fullPath, trys - 1);
        }

        /// <summary>
        /// Records a path whose retries ran out; on the eleventh such record it moves the file to
        /// the Errors folder under the working directory.
        /// </summary>
        private Task LogUnProcessable(string fullPath)
        {
            //move filepath to error folder.
            lock (_unprocessedPaths)
            try
            {
                _unprocessedPaths.Add(fullPath);
                // Counts earlier failures of this same path, so each path has its own threshold.
                var loggedTimes = _unprocessedPaths.Count(f=>f == fullPath);
                //If we've logged the same files errors.. 
                if (loggedTimes > 10)
                {
                    var errorPath = Path.Combine(AnalyzerSettings.WorkingDir, "Errors");

                    if (!Directory.Exists(errorPath))
                    {
                      
                        _logger.LogDebug("Creating Error Directory {errorPath}", errorPath);
                        Directory.CreateDirectory(errorPath);
                    }

                    string filename = Path.GetFileName(fullPath);

                    // Overwrites a file of the same name already in the Errors folder, then clears
                    // the count so a new file at that path starts from zero.
                    File.Move(fullPath, Path.Combine(errorPath, filename), true);
                    _unprocessedPaths.RemoveAll(f => f == fullPath);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("Error Logging Unprocessable file {path}: {error}", fullPath, ex.Message);
             

            }

            return Task.CompletedTask;
        }

    }
}
