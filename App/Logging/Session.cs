namespace App.Logging;

/// <summary>
/// A snapshot of the trace: its id, the current span, its tags and the events recorded so far.
/// </summary>
public sealed record Session(
    string Id,
    string? SpanId,
    string? ParentSpanId,
    long ElapsedMilliseconds,
    IReadOnlyDictionary<string, object?> Tags,
    IReadOnlyList<SessionEvent> Events);

/// <summary>
/// One event of the trace. The console's locations and size are not known to the library and
/// stay null.
/// </summary>
public sealed record SessionEvent(
    long SequenceId,
    DateTimeOffset Timestamp,
    string Source,
    string? ConsoleStartLocation,
    string? ConsoleEndLocation,
    string? ConsoleSize,
    int ProcessId,
    string UserName,
    IReadOnlyDictionary<string, object?> Properties);
