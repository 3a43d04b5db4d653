/*
 * Builds a one-off crash reporter from an application name and optional key, then records a single
 * exception with it. Each call makes fresh options, a tagged context builder and a new log buffer,
 * so nothing is shared between calls.
 */
using System;
using System.Collections.Generic;
using App.Formatting;
using App.Resources;

namespace App.Logging
{
    /// <summary>
    /// Lets callers record crash reports without injected dependencies.
    /// </summary>
    public static class CrashReportFactory
    {
        /// <summary>
        /// Records a crash report for the given application and exception.
        /// </summary>
        public static Outcome Create(
            string appName,
            Exception exception,
            string source,
            string? encryptionKey = null,
            IReadOnlyDictionary<string, object?>? inputs = null)
        {
            ReporterOptions options = new ReporterOptions
            {
                ApplicationName = appName
            };

            // A null, empty or whitespace-only key is never passed on, so the options stay as
            // first built.
            if (!string.IsNullOrWhiteSpace(encryptionKey))
            {
                options.Encrypt(encryptionKey);
            }

            ContextBuilder contextBuilder = new ContextBuilder(options);
            contextBuilder.SetTag(StringTable.StringEntry21(), StringTable.StringEntry24());

            CrashReporter reporter = new CrashReporter(
                options,
                contextBuilder,
                new RecentLogBuffer(500));

            // No application state is supplied, so the report's state comes only from the session
            // the context builder returns.
            return reporter.Record(
                exception,
                source,
                inputs,
                applicationState: null);
        }
    }
}
