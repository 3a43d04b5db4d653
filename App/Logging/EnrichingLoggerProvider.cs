/*
 * Bridges Microsoft.Extensions.Logging to one shared IEventHandler. The constructor builds a
 * category-renaming map from registrations, and CreateLogger uses it to pick each logger's name,
 * caching one EnrichedLogger per resolved name. Every logger shares the provider's handler,
 * options and enrichers. Loggers reach the scope provider through a delegate, so a provider set
 * later through SetScopeProvider also reaches loggers already created.
 */
using App.Formatting;
using App.Resources;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace App.Logging {
    /// <summary>
    /// Logger provider that routes Microsoft.Extensions.Logging calls to the event handler.
    /// Supports category remapping, category exclusion and external scopes.
    /// </summary>
    public sealed partial class EnrichingLoggerProvider : ILoggerProvider, ISupportExternalScope {
        private readonly IEventHandler _handler;
        private readonly IPropertySink[] _enrichers;
        private readonly LoggingOptions _options;
        private readonly IReadOnlyDictionary<string, string> _categoryMap;
        /// <summary>
        /// Keyed by the resolved name, so two categories mapped to the same name get the same
        /// logger instance.
        /// </summary>
        private readonly ConcurrentDictionary<string, EnrichedLogger> _loggers = new ConcurrentDictionary<string, EnrichedLogger>();
        /// <summary>
        /// Starts as a local provider so BeginScope works even if SetScopeProvider is never called.
        /// </summary>
        private IExternalScopeProvider _scopeProvider = new LoggerExternalScopeProvider();

        public EnrichingLoggerProvider(IEventHandler handler, LoggingOptions options, IEnumerable<IPropertySink>? enrichers = null, IEnumerable<ICategoryRegistration>? categoryRegistrations = null) {
            _handler = handler;
            _options = options;
            // A null enricher sequence becomes an empty array, so loggers never see null.
            _enrichers = enrichers?.ToArray() ?? Array.Empty<IPropertySink>();

            // Map full type names to registered category names; the last registration wins
            _categoryMap = (categoryRegistrations ?? Array.Empty<ICategoryRegistration>())
                .Where(registration => !string.IsNullOrWhiteSpace(registration.CategoryType.FullName))
                .GroupBy(registration => registration.CategoryType.FullName!.Replace('+', '.'), StringComparer.Ordinal)
                .ToDictionary(group => group.Key, group => group.Last().CategoryName, StringComparer.Ordinal);
        }

        public ILogger CreateLogger(string categoryName) {
            // Unmapped categories keep their own name; for a nested type the map key uses '.',
            // e.g. "Outer+Inner" is stored as "Outer.Inner".
            var name = _categoryMap.TryGetValue(categoryName, out var mapped) ? mapped : categoryName;
            return _loggers.GetOrAdd(name, CreateEnrichedLogger);
        }

        public void SetScopeProvider(IExternalScopeProvider scopeProvider) {
            _scopeProvider = scopeProvider;
        }

        /// <summary>
        /// The provider disposes the handler it was given, if that handler is disposable.
        /// </summary>
        public void Dispose() {
            (_handler as IDisposable)?.Dispose();
        }

        private EnrichedLogger CreateEnrichedLogger(string categoryName) {
            return new EnrichedLogger(categoryName, _handler, _options, _enrichers, GetScopeProvider);
        }

        /// <summary>
        /// Reads the field on each call rather than capturing its value, which is what lets a
        /// replaced provider take effect.
        /// </summary>
        private IExternalScopeProvider GetScopeProvider() {
            return _scopeProvider;
        }

        /// <summary>
        /// Logger for a single category.
        /// </summary>
        private sealed partial class EnrichedLogger : ILogger {
            private readonly string _categoryName;
            private readonly IEventHandler _handler;
            private readonly LoggingOptions _options;
            private readonly IPropertySink[] _enrichers;
            private readonly Func<IExternalScopeProvider> _scopeProviderAccessor;

            public EnrichedLogger(string categoryName, IEventHandler handler, LoggingOptions options, IPropertySink[] enrichers, Func<IExternalScopeProvider> scopeProviderAccessor) {
                _categoryName = categoryName;
                _handler = handler;
                _options = options;
                _enrichers = enrichers;
                _scopeProviderAccessor = scopeProviderAccessor;
            }

            public IDisposable? BeginScope<TState>(TState state) where TState : notnull {
                return _scopeProviderAccessor().Push(state);
            }

            public bool IsEnabled(LogLevel logLevel) {
                // The minimum level is inclusive: with MinimumLevel Information, Warning passes
                // and Debug does not; None is rejected outright.
                return logLevel != LogLevel.None && logLevel >= _options.MinimumLevel && !IsExcludedCategory(_categoryName);
            }

            /// <summary>
            /// A category is excluded when it starts with an excluded prefix or its short name matches one.
            /// </summary>
            private bool IsExcludedCategory(string categoryName) {
                var shortName = MessageFormatter.GetShortCategory(categoryName);
                // Example: category "A.B.Foo" is excluded by "A.B" through the prefix test or by
                // "Foo" through the short-name test; comparisons are case-sensitive.
                return _options.ExcludedCategories.Any(excluded => categoryName.StartsWith(excluded, StringComparison.Ordinal) || shortName.Equals(excluded, StringComparison.Ordinal));
            }

            /// <summary>
            /// Replaces the value of sensitive properties with a masking placeholder.
            /// </summary>
            private static object RedactSensitive(string name, object value) {
                // Matching is a case-insensitive substring test against five name fragments; any
                // single match masks the value.
                if (!name.Contains(StringTable.StringEntry108(), StringComparison.OrdinalIgnoreCase)
                    && !name.Contains(StringTable.StringEntry109(), StringComparison.OrdinalIgnoreCase)
                    && !name.Contains(StringTable.StringEntry110(), StringComparison.OrdinalIgnoreCase)
                    && !name.Contains(StringTable.StringEntry111(), StringComparison.OrdinalIgnoreCase)
                    && !name.Contains(StringTable.StringEntry112(), StringComparison.OrdinalIgnoreCase)) {
                    return value;
                }

                return StringTable.StringEntry107();
            }

            /// <summary>
            /// Collects scope properties and, when enabled, scope descriptions.
            /// </summary>
            private static void AppendScope(object? scope, ScopeState state) {
                // Only key/value scopes add properties; other scope objects contribute at most
                // their text below.
                if (scope is IEnumerable<KeyValuePair<string, object>> pairs) {
                    foreach (var pair in pairs) {
                        if (pair.Value != null) {
                            // Null values are skipped, and a later pair with the same key
                            // overwrites the earlier value in the shared dictionary.
                            state.Properties[pair.Key] = RedactSensitive(pair.Key, pair.Value);
                        }
                    }
                }

                if (state.IncludeScopes) {
                    // A null scope is recorded as an empty string, keeping one entry per scope
                    // visited.
                    state.Scopes.Add(scope?.ToString() ?? string.Empty);
                }
            }

            /// <summary>
            /// Accumulator passed to AppendScope for each scope, holding the collected properties,
            /// the scope texts and whether texts are collected.
            /// </summary>
            private sealed record ScopeState(IDictionary<string, object> Properties, List<string> Scopes, bool IncludeScopes);
        }
    }
}
