using Microsoft.Extensions.Logging;

namespace App.Logging;

/// <summary>
/// One log line as it travels from a logger to the event handlers.
/// </summary>
public sealed record LogEntry(
    DateTimeOffset Timestamp,
    LogLevel Level,
    string Category,
    EventId EventId,
    string Message,
    Exception? Exception,
    IReadOnlyDictionary<string, object?> Properties);
