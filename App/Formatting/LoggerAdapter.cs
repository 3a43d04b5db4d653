using App.Logging;
using App.Resources;
using Microsoft.Extensions.Logging;

namespace App.Formatting;

/// <summary>
/// Writes final application-facing messages and unhandled errors through a logger factory.
/// </summary>
public sealed class LoggerAdapter : IErrorLogger
{
    private readonly ILogger<LoggerAdapter> logger;

    /// <summary>
    /// Initializes a new instance of the <see cref="LoggerAdapter"/> class.
    /// </summary>
    public LoggerAdapter(ILogger<LoggerAdapter> logger)
    {
        this.logger = logger;
    }

    /// <summary>
    /// Writes an informational message.
    /// </summary>
    public void Info(string message)
    {
        // The message is passed as a template argument rather than as the template, so braces in
        // it are not parsed as placeholders.
        logger.LogInformation(StringTable.StringEntry76(), message);
    }

    /// <summary>
    /// Writes a warning message.
    /// </summary>
    public void Warn(string message)
    {
        logger.LogWarning(StringTable.StringEntry76(), message);
    }

    /// <summary>
    /// Writes an error log entry.
    /// </summary>
    public void Error(string message, Exception? exception = null)
    {
        // A null exception is accepted and produces an error entry with no exception attached.
        logger.LogError(exception, StringTable.StringEntry76(), message);
    }
}
