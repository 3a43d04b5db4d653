/*
 * Runs one trace per instance. It keeps a chain of spans linked to their parents, a tag map and an
 * ordered event list, all under one lock. Starting a span makes it current and records a "started"
 * event. Ending the current span moves current back to that span's parent and records the end
 * state. CurrentSession takes a snapshot of all of this, and Track copies the trace id and span id
 * into log properties.
 */
using System.Diagnostics;

namespace App.Logging;

/// <summary>
/// One trace: nested spans, tags and session events, and the trace and span ids for log entries.
/// </summary>
public class TraceContext : ITraceProvider, IPropertySink
{
    private readonly object _gate = new();
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private readonly Dictionary<string, object?> _tags = new(StringComparer.Ordinal);
    private readonly List<SessionEvent> _events = new();
    /// <summary>
    /// The innermost open span; following Parent from it leads back to a root.
    /// </summary>
    private Span? _current;
    /// <summary>
    /// Incremented under the lock, so SequenceId values start at 1 and rise in the order events are
    /// recorded.
    /// </summary>
    private long _sequence;

    public string CurrentId { get; } = Guid.NewGuid().ToString("N");

    /// <summary>
    /// StartRootSpan gives the new span no parent, but it still becomes current.
    /// </summary>
    public ITraceSpan StartSpan(string source, IReadOnlyDictionary<string, object>? inputs = null) => Begin(source, inputs, _current);

    public ITraceSpan StartRootSpan(string source, IReadOnlyDictionary<string, object>? inputs = null) => Begin(source, inputs, null);

    public void SetTag(string key, object value)
    {
        lock (_gate)
        {
            _tags[key] = value;
        }
    }

    public Session CurrentSession()
    {
        lock (_gate)
        {
            // Tags and events are copied, so the snapshot doesn't change afterwards. ParentSpanId
            // is null for a root span or when no span is open.
            return new Session(CurrentId, _current?.Id, _current?.Parent?.Id, _clock.ElapsedMilliseconds,
                new Dictionary<string, object?>(_tags), _events.ToArray());
        }
    }

    public void Track(IDictionary<string, object> properties)
    {
        properties["TraceId"] = CurrentId;
        // Read once into a local, so the null check and the use see the same span.
        var current = _current;
        if (current != null)
        {
            properties["SpanId"] = current.Id;
        }
    }

    /// <summary>
    /// Records one event of the session.
    /// </summary>
    public void AddEvent(string source, IReadOnlyDictionary<string, object>? properties = null)
    {
        lock (_gate)
        {
            _events.Add(new SessionEvent(++_sequence, DateTimeOffset.UtcNow, source, null, null, null,
                Environment.ProcessId, Environment.UserName,
                properties?.ToDictionary(pair => pair.Key, pair => (object?)pair.Value) ?? new Dictionary<string, object?>()));
        }
    }

    private Span Begin(string source, IReadOnlyDictionary<string, object>? inputs, Span? parent)
    {
        var span = new Span(this, source, parent);
        lock (_gate)
        {
            _current = span;
        }
        // The inputs become the properties of this "started" event.
        AddEvent(source + " started", inputs);
        return span;
    }

    private void End(Span span, string state, IReadOnlyDictionary<string, object>? properties)
    {
        lock (_gate)
        {
            // Only the current span moves _current. If an outer span ends while an inner one is
            // open, _current stays on the inner span, but the end event is still recorded.
            if (_current == span)
            {
                _current = span.Parent;
            }
        }
        // For example "outer closed", "outer failed" or "outer disposed".
        AddEvent(span.Name + " " + state, properties);
    }

    private sealed class Span : ITraceSpan
    {
        private readonly TraceContext _owner;
        private readonly Stopwatch _watch = Stopwatch.StartNew();
        private int _ended;

        public Span(TraceContext owner, string name, Span? parent)
        {
            _owner = owner;
            Name = name;
            Parent = parent;
        }

        /// <summary>
        /// The first 16 characters of a GUID written without dashes.
        /// </summary>
        public string Id { get; } = Guid.NewGuid().ToString("N").Substring(0, 16);
        public string Name { get; }
        public Span? Parent { get; }
        public long Duration => _watch.ElapsedMilliseconds;

        public void Close(IReadOnlyDictionary<string, object>? outputs = null) => End("closed", outputs);

        public void Fail(Exception exception, IReadOnlyDictionary<string, object>? state = null)
        {
            // The state is copied, so the caller's dictionary stays unchanged. An "Exception" key
            // in the state is overwritten.
            var properties = state?.ToDictionary(pair => pair.Key, pair => pair.Value) ?? new Dictionary<string, object>();
            properties["Exception"] = exception;
            End("failed", properties);
        }

        public void Dispose() => End("disposed", null);

        private void End(string state, IReadOnlyDictionary<string, object>? properties)
        {
            // Only the first of Close, Fail or Dispose stops the watch and records an event; later
            // calls do nothing.
            if (Interlocked.Exchange(ref _ended, 1) == 0)
            {
                _watch.Stop();
                _owner.End(this, state, properties);
            }
        }
    }
}

/// <summary>
/// The trace that CrashReportFactory builds for one report, tagged with the application's name.
/// </summary>
public sealed class ContextBuilder : TraceContext
{
    public ContextBuilder(ReporterOptions options)
    {
        // The tag key is the literal "ApplicationName".
        SetTag(nameof(ReporterOptions.ApplicationName), options.ApplicationName);
    }
}
