namespace App.Logging;

/// <summary>
/// Records each breadcrumb as an event of the trace session, so a crash report lists it.
/// </summary>
public sealed class BreadcrumbSink : IBreadcrumbSink
{
    private readonly TraceContext _trace;

    public BreadcrumbSink(TraceContext trace)
    {
        _trace = trace;
    }

    public void AddCrumb(string message) => _trace.AddEvent(message);
    public void AddBreadcrumb(string message) => _trace.AddEvent(message);
    public void Mark(string message) => _trace.AddEvent(message);
    public void Note(string message) => _trace.AddEvent(message);
    public void Trace(string message) => _trace.AddEvent(message);
}
