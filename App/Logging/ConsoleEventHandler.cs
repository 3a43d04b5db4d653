namespace App.Logging;

/// <summary>
/// An IEventHandler built around one IMessageFormatter given at construction; it writes each
/// entry to the console.
/// </summary>
public sealed class ConsoleEventHandler : IEventHandler
{
    private readonly IMessageFormatter _formatter;

    public ConsoleEventHandler(IMessageFormatter formatter)
    {
        _formatter = formatter;
    }

    public void Handle(LogEntry entry)
    {
        Console.WriteLine(_formatter.Format(entry, Severity.Normal));
    }
}
