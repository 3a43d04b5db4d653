/*
 * Turns a log entry into text at a given severity.
 */
#pragma warning disable

namespace App.Logging
{
    public interface IMessageFormatter
    {
        string Format(LogEntry entry, Severity level);
    }
    public enum Severity
    {
        Normal,
        Critical
    }
}
