using System.Diagnostics;
using App.Formatting;

namespace App.Logging;

/// <summary>
/// Writes each entry, formatted and sanitized, to a FileLogger named after the profile.
/// </summary>
public sealed class FileEventHandler : IEventHandler, IDisposable
{
    private readonly IMessageFormatter _formatter;
    private readonly FileLogger _fileLogger;

    public FileEventHandler(IMessageFormatter formatter, LoggingOptions options)
    {
        _formatter = formatter;
        _fileLogger = new FileLogger(options.ProfileName, options.LogDirectory);
    }

    public void Handle(LogEntry entry)
    {
        _fileLogger.Record(
            MessageFormatter.GetLevelName(entry.Level),
            MessageFormatter.SanitizeText(_formatter.Format(entry, Severity.Normal)));
    }

    public void Dispose() => _fileLogger.Dispose();
}

/// <summary>
/// Writes each entry to the debug output under the profile's name.
/// </summary>
public sealed class DebugEventHandler : IEventHandler
{
    private readonly IMessageFormatter _formatter;
    private readonly LoggingOptions _options;

    public DebugEventHandler(IMessageFormatter formatter, LoggingOptions options)
    {
        _formatter = formatter;
        _options = options;
    }

    public void Handle(LogEntry entry) => Debug.WriteLine(_formatter.Format(entry, Severity.Normal), _options.ProfileName);
}

/// <summary>
/// Hands each entry to every handler in order; disposing it disposes those that are disposable.
/// </summary>
public sealed class CompositeEventHandler : IEventHandler, IDisposable
{
    private readonly IReadOnlyList<IEventHandler> _handlers;

    public CompositeEventHandler(IReadOnlyList<IEventHandler> handlers)
    {
        _handlers = handlers;
    }

    public void Handle(LogEntry entry)
    {
        foreach (var handler in _handlers)
        {
            handler.Handle(entry);
        }
    }

    public void Dispose()
    {
        foreach (var handler in _handlers.OfType<IDisposable>())
        {
            handler.Dispose();
        }
    }
}
