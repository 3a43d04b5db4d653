/*
 * Writes one log call of an enriched logger by merging scope pairs and state pairs into one
 * property map. Enrichers then add to that map, and the result goes to the handler as a LogEntry.
 */
using Microsoft.Extensions.Logging;

namespace App.Logging {
    public sealed partial class EnrichingLoggerProvider {
        private sealed partial class EnrichedLogger {
            public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter) {
                if (!IsEnabled(logLevel)) {
                    return;
                }

                // Ordinal keys: keys that differ only in case stay separate. Scope pairs go in
                // first, so a state pair with the same key replaces them.
                var properties = new Dictionary<string, object>(StringComparer.Ordinal);
                var scopeState = new ScopeState(properties, new List<string>(), _options.IncludeScopes);
                _scopeProviderAccessor().ForEachScope(AppendScope, scopeState);
                if (state is IEnumerable<KeyValuePair<string, object>> pairs) {
                    foreach (var pair in pairs) {
                        // Null values are skipped, so a null state value never removes a scope
                        // value.
                        if (pair.Value != null) {
                            properties[pair.Key] = RedactSensitive(pair.Key, pair.Value);
                        }
                    }
                }

                if (scopeState.Scopes.Count > 0) {
                    // For example, a scope "outer" followed by a dictionary scope gives a text
                    // starting "outer => ".
                    properties["Scopes"] = string.Join(" => ", scopeState.Scopes);
                }

                // Enrichers run last and can overwrite any key set above, as TraceContext does
                // with TraceId and SpanId.
                foreach (var enricher in _enrichers) {
                    enricher.Track(properties);
                }

                // The formatter runs only here, after the level check, so disabled levels never
                // build their message.
                _handler.Handle(new LogEntry(DateTimeOffset.Now, logLevel, _categoryName, eventId, formatter(state, exception), exception, properties!));
            }
        }
    }
}
