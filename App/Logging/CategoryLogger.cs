using Microsoft.Extensions.Logging;

namespace App.Logging;

/// <summary>
/// The ILogger&lt;T&gt; put in place by ReplaceMicrosoftLogger: a logger of an EnrichingLoggerProvider
/// built from the registered handler, options, enrichers and category registrations.
/// </summary>
public sealed class CategoryLogger<T> : ILogger<T>
{
    private readonly ILogger _logger;

    public CategoryLogger(IEventHandler handler, LoggingOptions options, IEnumerable<IPropertySink> enrichers, IEnumerable<ICategoryRegistration> categoryRegistrations)
    {
        _logger = new EnrichingLoggerProvider(handler, options, enrichers, categoryRegistrations)
            .CreateLogger(typeof(T).FullName!.Replace('+', '.'));
    }

    public IDisposable? BeginScope<TState>(TState state) where TState : notnull => _logger.BeginScope(state);

    public bool IsEnabled(LogLevel logLevel) => _logger.IsEnabled(logLevel);

    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        => _logger.Log(logLevel, eventId, state, exception, formatter);
}
