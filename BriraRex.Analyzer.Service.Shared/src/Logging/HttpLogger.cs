/*
 * Logger that filters by the provider's configured LogLevel and passes formatted messages to the
 * provider's Log method.
 */
using Microsoft.Extensions.Logging;
using System;

namespace BriraRex.Analyzer.Service.Shared.Logging;

public class HttpLogger : ILogger
{
    protected readonly HttpLoggerProvider _provider;

    public HttpLogger(HttpLoggerProvider provider)
    {
        _provider = provider;
    }
    public IDisposable BeginScope<TState>(TState state)
    {
        // Scopes are not supported, so callers receive null.
        return null;
    }

    public bool IsEnabled(LogLevel logLevel)
    {
        // Reads CurrentValue on every call, so option changes take effect at once; None turns
        // logging off, and with Warning as the level, Information is dropped.
        if (_provider.Options.CurrentValue.LogLevel == LogLevel.None
            || logLevel < _provider.Options.CurrentValue.LogLevel)
        {
            return false;
        }

        return true;
    }

    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
    {
        if (!IsEnabled(logLevel))
            return;

        var message = formatter(state, exception);
        // The level is passed as its integer value and the event id as its string form.
        _provider.Log((int)logLevel, eventId.ToString(), message, exception);
    }
}
