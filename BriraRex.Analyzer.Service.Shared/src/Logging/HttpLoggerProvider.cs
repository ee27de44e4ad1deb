/*
 * Queues log records from HttpLogger instances and sends them in batches through
 * ApiClient.SendLogs. Each Log call enqueues a record and then flushes synchronously when the
 * queue exceeds 50 items, when an exception is attached, or when a heartbeat interval has passed
 * since the last successful send. A failed send puts the batch back in the queue and adds an error
 * record about the failure. Dispose also performs a final flush.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using BriraRex.Analyzer.Service.Shared.ApiModels;
using BriraRex.Analyzer.Service.Shared.Settings;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;

namespace BriraRex.Analyzer.Service.Shared.Logging;

[ProviderAlias("HttpLogger")]
public class HttpLoggerProvider : ILoggerProvider
{
    public readonly IOptionsMonitor<AnalyzerSettings> Options;

    public readonly ConcurrentQueue<LogItemPayload> LogItems = new();
    public readonly ApiClient ApiClient;

    /// <summary>
    /// Updated only after a successful send, so after a failed send every later Log call flushes
    /// again.
    /// </summary>
    private DateTime _lastSent = DateTime.Now;
    public HttpLoggerProvider(IOptionsMonitor<AnalyzerSettings> options)
    {
        Options = options;
        ApiClient       = new ApiClient(null, options);
    }
        
    public ILogger CreateLogger(string categoryName)
    {
        return new HttpLogger(this);
    }

    internal void Log(int level,string eventId, string msg, Exception exception)
    {
        LogItems.Enqueue(new LogItemPayload
        {
            Source       = "Analyze Agent",
            Level        = level,
            EventUid     = eventId,
            CreatedAt    = DateTimeOffset.UtcNow,
            Message      = msg,
            Payload      = MakePayload(exception)
        });
        // For example, with HeartbeatMinutes = 5 and the last send six minutes ago, any Log call
        // flushes even if the queue is short.
        if (LogItems.Count > 50 || exception != null ||_lastSent.AddMinutes(Options.CurrentValue.HeartbeatMinutes) < DateTime.Now)
        {
            Flush().Wait();
        }
    }

    public async Task Flush()
    {
        try
        {
            // The count is taken first so the drain stops at that many items. Records enqueued
            // during the drain wait for the next flush.
            var count = LogItems.Count;
            var items = new List<LogItemPayload>();

            while (count > 0 && LogItems.TryDequeue(out var item))
            {
                items.Add(item);
                count--;
            }

            var response = await ApiClient.SendLogs(items.ToArray());
            // On failure the items go back at the tail of the queue, behind any newer records. The
            // throw then sends control to the catch below.
            if (!response.Success)
            {
                //Keep the batch for the next flush
                items.ForEach(LogItems.Enqueue);
                throw new HttpRequestException($"{response.StatusCode} {response.Message}");
            }
            _lastSent = DateTime.Now;
        }
        catch (Exception e)
        {
            // Errors from the send itself land here too, and the record is queued for a later
            // flush rather than rethrown.
            LogItems.Enqueue(new LogItemPayload
            {
                Source       = "Analyze Agent",
                Level        = (int)LogLevel.Error,
                EventUid     = "9069",
                CreatedAt    = DateTimeOffset.UtcNow,
                Message      = "Error Sending Logs!",
                Payload      = MakePayload(e),
            });
        }
    }

    /// <summary>
    /// Returns JSON shaped as {"Error":{Message,StackTrace,Exception}}, or null when there is no
    /// exception.
    /// </summary>
    private string MakePayload(Exception exception)
    {
        if (exception != null)
        {
               return JsonConvert.SerializeObject(new
               {
                   Error = new
                   {
                       Message    = exception.Message,
                       StackTrace = exception.StackTrace,
                       Exception  = exception.ToString(),
                   }
               });
        }

        return null;
    }

    public void Dispose()
    {
        Flush().Wait();
    }
}
