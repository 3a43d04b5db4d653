namespace App.Logging;

/// <summary>
/// An IEventHandler built around one IMessageFormatter given at construction.
/// </summary>
public sealed class ThreadSnapshotHandler : IEventHandler
{
    private readonly IMessageFormatter _formatter;

    public ThreadSnapshotHandler(IMessageFormatter formatter)
    {
        _formatter = formatter;
    }

    public void Handle(LogEntry entry)
    {
    }
}
