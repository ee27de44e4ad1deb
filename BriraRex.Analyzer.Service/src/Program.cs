/*
 * Hosts the analyzer as a Windows service or a console app. Settings come from
 * AnalyzerSettings.SettingsFile and are bound to AnalyzerSettings through the options system, so
 * edits picked up by reloadOnChange reach the workers through IOptionsMonitor. Three hosted
 * services share one ApiClient: the store SCP, the file watcher and the heartbeat. Log entries go
 * to the console, EventSource, HttpLoggerProvider and, on Windows, the event log.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging.Console;
using Microsoft.Extensions.Logging.EventLog;
using Microsoft.Extensions.Logging.EventSource;
using BriraRex.Analyzer.Service.Shared;
using BriraRex.Analyzer.Service.Shared.Logging;
using BriraRex.Analyzer.Service.Shared.Settings;
using BriraRex.Analyzer.Service.Workers;

namespace BriraRex.Analyzer.Service
{
    public class Program
    {
        public static async Task Main(string[] args)
        {
            // Built before the try, so a missing settings file (optional: false) throws out of
            // Main without either handler's message.
            var configuration = new ConfigurationBuilder()
                .AddJsonFile(AnalyzerSettings.SettingsFile, optional: false, reloadOnChange: true)
                .Build();

            try
            {
                await Host.CreateDefaultBuilder(args)
                    .ConfigureServices((hostContext, services) =>
                    {
                        //Configure Sub Classes of Settings
                        services.Configure<AnalyzerSettings>(configuration.GetSection(AnalyzerSettings.SectionName));
                        // The event log provider is added only on Windows below, but these
                        // settings are registered on every platform.
                        services.Configure<EventLogSettings>(settings =>
                        {
                            settings.LogName = AnalyzerSettings.EventLogName;
                            settings.SourceName = "Analyze Service";
                        });
                        services.AddSingleton<ApiClient>();
                        services.AddSingleton<HttpLoggerProvider>();
                        //Hosted Services (Our Work)
                        services.AddHostedService<StoreScpWorker>();
                        // Hosted services start in registration order and stop in reverse, so
                        // StoreScpWorker has already created WatcherPath when FileWatcher starts.
                        services.AddHostedService<FileWatcher>();
                        services.AddHostedService<HeartbeatWorker>();
                    })
                    .ConfigureLogging(logging =>
                    {
                        // Log level filters are read from the same settings file.
                        logging.AddConfiguration(configuration);
                        // Registers HttpLoggerProvider as an ILoggerProvider, so the logging
                        // factory hands it every entry that passes the configured filters.
                        logging.Services.Add(Microsoft.Extensions.DependencyInjection.ServiceDescriptor.Singleton<Microsoft.Extensions.Logging.ILoggerProvider, HttpLoggerProvider>());
                        logging.AddConsole();
                        logging.AddEventSourceLogger();
                        if (OperatingSystem.IsWindows()) logging.AddEventLog();
                    })
                    .UseWindowsService()
                    .Build()
                    .RunAsync();
            }
            catch (DirectoryNotFoundException ex)
            {
                // This exception is only printed and not rethrown, so Main returns normally; any
                // other exception is printed and rethrown below.
                Console.WriteLine($"Directory Not Found! {ex.Message} ");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"File Watcher Crashed! {ex.Message} ");
                throw;
            }
        }


    }
}
