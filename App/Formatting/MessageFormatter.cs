using App.Logging;
using App.Resources;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace App.Formatting {
    /// <summary>
    /// Standard console message formatter with log entry formatting.
    /// Supports standard and detailed formats.
    /// Provides Unicode to ASCII character sanitization.
    /// </summary>
    public sealed class MessageFormatter : IMessageFormatter {
        // ===== FORMATTING IMPLEMENTATION =====

        /// <summary>
        /// Format a log entry for console output using the specified option.
        /// </summary>
        /// <param name="entry">Log entry to format.</param>
        /// <param name="severity">Format option.</param>
        /// <returns>Formatted string representation with sanitized characters.</returns>
        public string Format(LogEntry entry, Severity severity) {
            // A null or blank Category is replaced by a fixed fallback label inside
            // GetShortCategory.
            var shortCategory = GetShortCategory(entry.Category);
            var sanitizedMessage = SanitizeText(entry.Message);
            string message;
            // Critical chooses a compact layout with a single-letter level code; other values use
            // the full level name.
            if (severity == Severity.Critical) {
                message = $"{StringTable.StringEntry66()}{entry.Timestamp.ToString(StringTable.StringEntry140())}{StringTable.StringEntry67()}{GetLevelCode(entry.Level)}{StringTable.StringEntry77()}{shortCategory}{StringTable.StringEntry141()}{sanitizedMessage}";
            } else {
                message = $"{StringTable.StringEntry66()}{entry.Timestamp.ToString(StringTable.StringEntry142())}{StringTable.StringEntry143()}{GetLevelName(entry.Level)}{StringTable.StringEntry143()}{shortCategory}{StringTable.StringEntry67()}{sanitizedMessage}";
            }

            // Add scope information for detailed format - also sanitized
            if (severity == Severity.Normal) {
                var scopeParts = new List<string>();
                
                // An event Id of 0 is treated as no event and omitted.
                if (entry.EventId.Id != 0) {
                    scopeParts.Add($"{StringTable.StringEntry144()}{entry.EventId.Id}");
                }

                if (!string.IsNullOrWhiteSpace(entry.EventId.Name)) {
                    scopeParts.Add(StringTable.StringEntry145() + FormatValue(entry.EventId.Name));
                }

                // Add properties if any exist - sanitized
                if (entry.Properties != null) {
                    // Properties are ordered by key with ordinal comparison, so output stays
                    // stable whatever order the dictionary returns.
                    var sanitizedProperties = entry.Properties
                        .Where(kvp => kvp.Value != null) // Filter null values BEFORE ordering
                        .OrderBy(kvp => kvp.Key, StringComparer.Ordinal)
                        .Select(kvp => kvp.Key + StringTable.StringEntry184() + FormatValue(SafeToString(kvp.Value)));
                    scopeParts.AddRange(sanitizedProperties);
                }

                if (scopeParts.Count > 0) {
                    // Scope parts are added only when at least one exists, so no separator is left
                    // hanging on a bare message.
                    message += StringTable.StringEntry141() + string.Join(StringTable.StringEntry77(), scopeParts);
                }
            }

            // Include exceptions in formatted output
            if (entry.Exception != null) {
                // The exception text goes through the same ASCII sanitizing but keeps its line
                // breaks, so stack traces still span several lines.
                message += Environment.NewLine + SanitizeText(entry.Exception.ToString());
            }

            return message;
        }

        // ===== HELPER METHODS =====

        /// <summary>
        /// Get short string representation for LogLevel.
        /// </summary>
        public static string GetLevelName(LogLevel level) {
            return level switch {
                LogLevel.Trace => StringTable.StringEntry146(),
                LogLevel.Debug => StringTable.StringEntry147(),
                LogLevel.Information => StringTable.StringEntry148(),
                LogLevel.Warning => StringTable.StringEntry149(),
                LogLevel.Error => StringTable.StringEntry150(),
                LogLevel.Critical => StringTable.StringEntry151(),
                _ => StringTable.StringEntry152()
            };
        }

        /// <summary>
        /// Get single letter representation for LogLevel (T, D, I, W, E, C).
        /// </summary>
        public static char GetLevelCode(LogLevel level) {
            return level switch {
                LogLevel.Trace => 'T',
                LogLevel.Debug => 'D',
                LogLevel.Information => 'I',
                LogLevel.Warning => 'W',
                LogLevel.Error => 'E',
                LogLevel.Critical => 'C',
                _ => 'N'
            };
        }

        /// <summary>
        /// Get class name from full category name.
        /// </summary>
        public static string GetShortCategory(string category) {
            if (string.IsNullOrWhiteSpace(category)) {
                return StringTable.StringEntry40();
            }

            var lastDot = category.LastIndexOf('.');
            // A trailing dot returns the whole string: "A.B." stays "A.B.", while "A.B" gives "B".
            return lastDot >= 0 && lastDot < category.Length - 1
                ? category.Substring(lastDot + 1)
                : category;
        }

        // ===== CHARACTER SANITIZATION METHODS =====

        /// <summary>
        /// Sanitizes a string to printable ASCII.
        /// Keeps tabs, line breaks and printable ASCII characters; other characters become '?'.
        /// </summary>
        /// <param name="input">Input string that may contain Unicode characters</param>
        /// <returns>Sanitized string</returns>
        public static string SanitizeText(string input) {
            if (string.IsNullOrEmpty(input)) {
                return string.Empty;
            }

            var result = new StringBuilder(input.Length);

            for (var i = 0; i < input.Length; i++) {
                var c = input[i];

                // Special case for the Unicode right arrow - replace with ASCII equivalent
                if (c == '\u2192') {
                    result.Append(StringTable.StringEntry153());
                    continue;
                }

                // Only tab, LF, CR and 0x20 to 0x7E pass through. Every other UTF-16 unit becomes
                // '?', so a surrogate pair yields "??".
                if (c == '\t' || c == '\n' || c == '\r' || (c >= ' ' && c <= '~')) {
                    result.Append(c);
                    continue;
                }

                // Replace non-ASCII with ? (allowed in log file)
                result.Append('?');
            }

            return result.ToString();
        }

        /// <summary>
        /// Sanitizes text and escapes special sequences for clean log output.
        /// </summary>
        public static string EscapeMessage(string input) => SanitizeText(input).Replace(StringTable.StringEntry154(), StringTable.StringEntry155())
            .Replace(StringTable.StringEntry95(), StringTable.StringEntry156())
            .Replace(StringTable.StringEntry157(), StringTable.StringEntry158());

        /// <summary>
        /// Safely converts objects to string.
        /// </summary>
        private static string SafeToString(object? value) {
            if (value == null) {
                return string.Empty;
            }

            try {
                // A ToString that throws is caught, and the type name is written instead, so one
                // faulty property cannot stop the whole line.
                return value.ToString() ?? string.Empty;
            } catch {
                return StringTable.StringEntry115() + value.GetType().Name + StringTable.StringEntry159();
            }
        }

        /// <summary>
        /// Format property for display, quoting values with whitespace or '='.
        /// </summary>
        private static string FormatValue(string s) {
            var escaped = EscapeMessage(s);
            // The value is quoted when it has whitespace or '=', since otherwise it could not be
            // told apart from the key=value separators.
            return escaped.Any(char.IsWhiteSpace) || escaped.Contains('=')
                ? StringTable.StringEntry160() + escaped.Replace(StringTable.StringEntry161(), StringTable.StringEntry162()).Replace(StringTable.StringEntry160(), StringTable.StringEntry163()) + StringTable.StringEntry160()
                : escaped;
        }
    }
}
