using Microsoft.Extensions.Logging;

namespace App.Logging;

/// <summary>
/// Hands each reported exception as an error entry to the registered event handler.
/// </summary>
public sealed class ExceptionReporter : IExceptionReporter
{
    private readonly IEventHandler _handler;

    public ExceptionReporter(IEventHandler handler)
    {
        _handler = handler;
    }

    public void Report(Exception exception, string message, IReadOnlyDictionary<string, string>? properties = null)
    {
        var map = properties?.ToDictionary(pair => pair.Key, pair => (object?)pair.Value) ?? new Dictionary<string, object?>();
        _handler.Handle(new LogEntry(DateTimeOffset.Now, LogLevel.Error, typeof(ExceptionReporter).FullName!, default, message, exception, map));
    }
}
