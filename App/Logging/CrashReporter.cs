/*
 * Records an exception as a JSON crash report file, gathering session, thread, process, runtime,
 * assembly, event and recent-log details into one object. Record checks its arguments and calls
 * CaptureCrash; if that throws, CaptureFallback writes a shorter plain-text report naming both the
 * original exception and the failure. Both paths choose the directory from the options path or a
 * per-application folder under application data. Both encrypt the text with AES-GCM when a key is
 * set. Both return an Outcome with the report id, trace id, file path and any error. Dictionary
 * values pass through ConvertToStringDictionary, which masks keys matching fixed markers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using App.Resources;

namespace App.Logging
{
    /// <summary>
    /// A crash report writer that emits machine-readable JSON, optionally encrypted,
    /// and a plain-text report when the JSON report cannot be produced.
    /// </summary>
    public sealed class CrashReporter : IFailureRecorder
    {
        /// <summary>
        /// Supplies the enabled flag, output path, application name and encryption key read by both
        /// capture paths.
        /// </summary>
        private readonly ReporterOptions _options;
        /// <summary>
        /// Gives the whole current session for full reports, but only its current id for fallback
        /// reports.
        /// </summary>
        private readonly ITraceProvider _traceProvider;
        /// <summary>
        /// Source of recent log entries; only the first 100 it yields are copied into a report.
        /// </summary>
        private readonly IEventBatch _eventBatch;

        /// <summary>
        /// Initializes a new instance of the <see cref="CrashReporter"/> class.
        /// </summary>
        public CrashReporter(ReporterOptions options, ITraceProvider traceProvider, IEventBatch eventBatch)
        {
            _options = options;
            _traceProvider = traceProvider;
            _eventBatch = eventBatch;
        }

        /// <inheritdoc />
        public Outcome Record(
             Exception exception,
             string source,
             IReadOnlyDictionary<string, object?>? inputs = null,
             IReadOnlyDictionary<string, object?>? applicationState = null)
        {
            // These checks sit outside the try, so a null exception or blank source throws to the
            // caller instead of producing a fallback report.
            ArgumentNullException.ThrowIfNull(exception, StringTable.StringEntry78());
            ArgumentException.ThrowIfNullOrWhiteSpace(source, StringTable.StringEntry79());

            try
            {
                return CaptureCrash(exception, source, inputs, applicationState);
            }
            catch (Exception ex)
            {
                // Reached for exceptions thrown before CaptureCrash's own persistence try, such as
                // while reading the session or building the report object; persistence failures
                // become an unsuccessful Outcome inside CaptureCrash instead.
                return CaptureFallback(exception, source, ex);
            }
        }

        /// <summary>
        /// Core logging logic. Caller is responsible for exception isolation.
        /// </summary>
        private Outcome CaptureCrash(
            Exception exception,
            string source,
            IReadOnlyDictionary<string, object?>? inputs,
            IReadOnlyDictionary<string, object?>? applicationState)
        {
            // The id joins a prefix, a UTC timestamp, a separator and a formatted new Guid, then
            // keeps only the first 31 characters; CaptureFallback builds its id the same way.
            string reportId = (StringTable.StringEntry80()
                + DateTimeOffset.UtcNow.ToString(StringTable.StringEntry81())
                + StringTable.StringEntry82()
                + Guid.NewGuid().ToString(StringTable.StringEntry83())).Substring(0, 31);
            // Read once; supplies the trace id, span ids, elapsed time, tags and events for the
            // report.
            Session session = _traceProvider.CurrentSession();

            // Property names become the JSON field names. Events and RecentLogs are lazy Select
            // queries, so they are enumerated and their values converted only when the object is
            // serialized inside the persistence try below. Timestamp is a separate UtcNow read
            // from the one in the id.
            var report = new
            {
                SchemaVersion = 1,
                ReportId = reportId,
                TraceId = session.Id,
                Timestamp = DateTimeOffset.UtcNow,
                Source = source,
                SpanId = session.SpanId,
                ParentSpanId = session.ParentSpanId,
                ElapsedMilliseconds = session.ElapsedMilliseconds,
                Inputs = ConvertToStringDictionary(inputs),
                ApplicationState = MergeApplicationState(session.Tags, applicationState),
                Exception = SerializeException(exception, new HashSet<Exception>(ReferenceEqualityComparer.Instance)),
                Thread = new
                {
                    Id = Environment.CurrentManagedThreadId,
                    Name = Thread.CurrentThread.Name,
                    IsThreadPoolThread = Thread.CurrentThread.IsThreadPoolThread,
                    ApartmentState = GetApartmentState()
                },
                Process = new
                {
                    ProcessId = Environment.ProcessId,
                    ProcessName = GetProcessName(),
                    ProcessPath = Environment.ProcessPath,
                    CommandLine = SanitizeCommandLine(Environment.CommandLine),
                    WorkingDirectory = Environment.CurrentDirectory,
                    StartTime = GetProcessStartTimeUtc(),
                    UptimeMilliseconds = Environment.TickCount64
                },
                Runtime = new
                {
                    OsDescription = RuntimeInformation.OSDescription,
                    OsArchitecture = RuntimeInformation.OSArchitecture.ToString(),
                    ProcessArchitecture = RuntimeInformation.ProcessArchitecture.ToString(),
                    FrameworkDescription = RuntimeInformation.FrameworkDescription,
                    RuntimeIdentifier = RuntimeInformation.RuntimeIdentifier,
                    Is64BitProcess = Environment.Is64BitProcess,
                    MachineName = Environment.MachineName,
                    ProcessorCount = Environment.ProcessorCount
                },
                Assembly = CaptureAssembly(),
                Events = session.Events.Select(sessionEvent => new
                {
                    sessionEvent.SequenceId,
                    sessionEvent.Timestamp,
                    sessionEvent.Source,
                    sessionEvent.ConsoleStartLocation,
                    sessionEvent.ConsoleEndLocation,
                    sessionEvent.ConsoleSize,
                    sessionEvent.ProcessId,
                    sessionEvent.UserName,
                    Properties = ConvertToStringDictionary(sessionEvent.Properties)
                }),
                RecentLogs = _eventBatch.Take(100).Select(entry => new
                {
                    entry.Timestamp,
                    Level = entry.Level.ToString(),
                    entry.Category,
                    EventId = entry.EventId.Id,
                    EventName = entry.EventId.Name,
                    entry.Message,
                    State = ConvertToStringDictionary(entry.Properties)
                })
            };

            // The report object is already built here, so a disabled reporter still reads the
            // session and environment but writes nothing and returns an unsuccessful Outcome with
            // no file path.
            if (!_options.IsEnabled)
            {
                return new Outcome(
                    reportId,
                    session.Id,
                    FilePath: null,
                    IsSucceeded: false,
                    PersistenceError: StringTable.StringEntry84());
            }

            string? filePath = null;
            try
            {
                // An empty or whitespace Path falls back to a fixed subfolder of the
                // per-application storage directory.
                string reportDirectory = _options.Path;
                if (string.IsNullOrWhiteSpace(reportDirectory))
                {
                    reportDirectory = Path.Combine(GetStorageDirectory(_options.ApplicationName), StringTable.StringEntry85());
                }

                // CreateDirectory does nothing when the folder already exists, so repeated reports
                // reuse it.
                Directory.CreateDirectory(reportDirectory);
                // A non-empty EncryptionKey both turns on encryption and picks the file extension.
                bool isEncrypted = !string.IsNullOrEmpty(_options.EncryptionKey);
                filePath = Path.Combine(
                    reportDirectory,
                    reportId + StringTable.StringEntry86() + (isEncrypted ? StringTable.StringEntry88() : StringTable.StringEntry87()));

                // Serializing here, inside the try, means failures in it or in the lazy event and
                // log queries come back as a persistence error rather than going to the fallback.
                string json = JsonSerializer.Serialize(report, _jsonOptions);
                File.WriteAllText(filePath, isEncrypted ? Encrypt(json, _options.EncryptionKey!) : json);

                // The index file is overwritten on each report, so it holds only the path of the
                // last report written.
                string indexPath = Path.Combine(reportDirectory, StringTable.StringEntry89());
                File.WriteAllText(indexPath, filePath);

                return new Outcome(
                    reportId,
                    session.Id,
                    filePath,
                    true,
                    null);
            }
            catch (Exception persistenceEx)
            {
                // filePath may already be set even though the write failed, since it is assigned
                // before serializing; the error text is the exception's full type name, a
                // separator and its message.
                return new Outcome(
                    reportId,
                    session.Id,
                    filePath,
                    false,
                    persistenceEx.GetType().FullName + StringTable.StringEntry63() + persistenceEx.Message);
            }
        }

        /// <summary>
        /// Writes a minimal plain-text report when the full crash report could not be produced.
        /// </summary>
        private Outcome CaptureFallback(
            Exception originalException,
            string source,
            Exception logFailure)
        {
            string reportId = (StringTable.StringEntry80()
                + DateTimeOffset.UtcNow.ToString(StringTable.StringEntry81())
                + StringTable.StringEntry82()
                + Guid.NewGuid().ToString(StringTable.StringEntry83())).Substring(0, 31);
            // Only the current id is read here, not the whole session.
            string traceId = _traceProvider.CurrentId;
            string? filePath = null;

            try
            {
                // Same directory rule as CaptureCrash, so fallback files land beside the JSON
                // reports, told apart by a different name suffix and, when unencrypted, a
                // different extension.
                string path = _options.Path;
                if (string.IsNullOrWhiteSpace(path))
                {
                    path = Path.Combine(
                        GetStorageDirectory(_options.ApplicationName),
                        StringTable.StringEntry85());
                }

                Directory.CreateDirectory(path);

                bool isEncrypted = !string.IsNullOrEmpty(_options.EncryptionKey);

                filePath = Path.Combine(
                    path,
                    reportId + StringTable.StringEntry90() + (isEncrypted ? StringTable.StringEntry88() : StringTable.StringEntry91()));
                // SerializeValue turns a null message or stack trace into null, which the
                // concatenation writes as nothing.
                string message = StringTable.StringEntry92() + reportId
                                 + StringTable.StringEntry93() + traceId
                                 + StringTable.StringEntry94() + source
                                 + StringTable.StringEntry95()
                                 + StringTable.StringEntry96() + DateTimeOffset.UtcNow.ToString(StringTable.StringEntry97())
                                 + StringTable.StringEntry95()
                                 + StringTable.StringEntry98() + originalException.GetType().FullName
                                 + StringTable.StringEntry95()
                                 + StringTable.StringEntry99() + SerializeValue(originalException.Message)
                                 + StringTable.StringEntry95()
                                 + StringTable.StringEntry100() + SerializeValue(originalException.StackTrace)
                                 + StringTable.StringEntry95()
                                 + StringTable.StringEntry101() + logFailure.GetType().FullName
                                 + StringTable.StringEntry63() + SerializeValue(logFailure.Message);
                File.WriteAllText(
                    filePath,
                    isEncrypted ? Encrypt(message, _options.EncryptionKey!) : message);
                // A written fallback counts as success, but PersistenceError holds a fixed note
                // rather than null, letting callers tell it from a full report.
                return new Outcome(
                    reportId,
                    traceId,
                    filePath,
                    true,
                    StringTable.StringEntry102());
            }
            catch (Exception ex)
            {
                // If the fallback write also fails, Record still returns normally; the error names
                // both failure types by short name and gives the second failure's message.
                return new Outcome(
                    reportId,
                    traceId,
                    FilePath: filePath,
                    IsSucceeded: false,
                    PersistenceError: StringTable.StringEntry103() + logFailure.GetType().Name
                                      + StringTable.StringEntry104() + ex.GetType().Name
                                      + StringTable.StringEntry63() + ex.Message
                                      + StringTable.StringEntry105());
            }
        }

        // ------------------------------------------------------------------
        // Static helpers
        // ------------------------------------------------------------------
        private static readonly JsonSerializerOptions _jsonOptions =
            new JsonSerializerOptions { WriteIndented = true };

        /// <summary>
        /// Trims the name, turns invalid file-name characters, spaces, dots and underscores into
        /// hyphens and lowercases the rest. For example, "My App.v2" becomes "my-app-v2", placed
        /// under the application-data folder and a fixed subfolder.
        /// </summary>
        public static string GetStorageDirectory(string appName)
        {
            char[] invalidFileNameChars = Path.GetInvalidFileNameChars();
            string sanitized = new string(appName
                .Trim()
                .Select(c =>
                {
                    if (invalidFileNameChars.Contains(c))
                    {
                        return '-';
                    }

                    if (c == ' ' || c == '.' || c == '_')
                    {
                        return '-';
                    }

                    return char.ToLowerInvariant(c);
                })
                .ToArray());

            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                StringTable.StringEntry106(),
                sanitized);
        }

        /// <summary>
        /// The seen set compares by reference and is shared across the whole walk, so an exception
        /// reached twice is written in full once, then only as its type with IsCircularReference.
        /// An AggregateException's InnerException is its first inner exception, so that one appears
        /// in full under InnerException and as a circular entry in InnerExceptions.
        /// </summary>
        private static object SerializeException(Exception ex, HashSet<Exception> seen)
        {
            if (!seen.Add(ex))
            {
                return new
                {
                    TypeName = ex.GetType().FullName,
                    IsCircularReference = true
                };
            }

            AggregateException? agg = ex as AggregateException;
            // Data keys and values are turned into strings; a key whose string is null gets a
            // fixed name, and two keys with the same string make ToDictionary throw, which leads
            // to the fallback report.
            return new
            {
                TypeName = ex.GetType().FullName,
                Message = ex.Message,
                Source = ex.Source,
                HResult = ex.HResult,
                HelpLink = ex.HelpLink,
                StackTrace = ex.StackTrace,
                Details = ex.ToString(),
                Data = ex.Data.Keys.Cast<object>().ToDictionary(
                    k => SerializeValue(k) ?? StringTable.StringEntry171(),
                    k => SerializeValue(k == null ? null : ex.Data[k])),
                InnerException = ex.InnerException is null ? null : SerializeException(ex.InnerException, seen),
                InnerExceptions = agg != null
                    ? agg.InnerExceptions.Select(i => SerializeException(i, seen)).ToArray()
                    : null
            };
        }

        private static object CaptureAssembly()
        {
            // GetEntryAssembly can return null in some hosts; the fallback is the assembly holding
            // this reporter, which ReporterVersion always describes.
            Assembly asm = Assembly.GetEntryAssembly()
                          ?? Assembly.GetExecutingAssembly();
            AssemblyName asmName = asm.GetName();

            // Each attribute may be absent, leaving its field null in the report.
            AssemblyInformationalVersionAttribute? informational = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>();
            AssemblyFileVersionAttribute? fileVersion = asm.GetCustomAttribute<AssemblyFileVersionAttribute>();
            AssemblyConfigurationAttribute? config = asm.GetCustomAttribute<AssemblyConfigurationAttribute>();

            return new
            {
                Name = asmName.Name,
                Version = asmName.Version?.ToString(),
                InformationalVersion = informational?.InformationalVersion,
                FileVersion = fileVersion?.Version,
                Configuration = config?.Configuration,
                ModuleVersionId = asm.ManifestModule.ModuleVersionId,
                Location = SafeLocation(asm),
                ReporterVersion = typeof(CrashReporter).Assembly.GetName().Version?.ToString()
            };
        }

        /// <summary>
        /// Starts from the session tags and lets supplied values overwrite tags with the same
        /// ordinal key; for example, tag env=a and supplied env=b give env=b, while Env and env
        /// stay separate.
        /// </summary>
        private static IReadOnlyDictionary<string, string?> MergeApplicationState(
            IReadOnlyDictionary<string, object?>? contextState,
            IReadOnlyDictionary<string, object?>? suppliedState)
        {
            Dictionary<string, string?> merged = ConvertToStringDictionary(contextState);

            if (suppliedState is not null)
            {
                foreach (KeyValuePair<string, string?> item in ConvertToStringDictionary(suppliedState))
                {
                    merged[item.Key] = item.Value;
                }
            }

            return merged;
        }

        /// <summary>
        /// Always returns a new case-sensitive dictionary, empty for null input, which
        /// MergeApplicationState then adds to.
        /// </summary>
        private static Dictionary<string, string?> ConvertToStringDictionary(
            IReadOnlyDictionary<string, object?>? values)
        {
            Dictionary<string, string?> converted = new(StringComparer.Ordinal);

            if (values is null)
            {
                return converted;
            }

            foreach (KeyValuePair<string, object?> item in values)
            {
                // Sensitive keys keep their name but get a fixed replacement value instead of the
                // real one.
                converted[item.Key] = IsSensitiveKey(item.Key) ? StringTable.StringEntry107() : SerializeValue(item.Value);
            }

            return converted;
        }

        /// <summary>
        /// Matches by substring and ignores case, so a key containing any of the five fixed markers
        /// anywhere is masked.
        /// </summary>
        private static bool IsSensitiveKey(string key)
        {
            return key.Contains(StringTable.StringEntry108(), StringComparison.OrdinalIgnoreCase)
                   || key.Contains(StringTable.StringEntry109(), StringComparison.OrdinalIgnoreCase)
                   || key.Contains(StringTable.StringEntry110(), StringComparison.OrdinalIgnoreCase)
                   || key.Contains(StringTable.StringEntry111(), StringComparison.OrdinalIgnoreCase)
                   || key.Contains(StringTable.StringEntry112(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The 100 ms timeout makes a slow match throw RegexMatchTimeoutException; since this runs
        /// while the report object is built, that leads to the fallback report.
        /// </summary>
        private static string SanitizeCommandLine(string commandLine)
        {
            return Regex.Replace(
                commandLine,
                StringTable.StringEntry113(),
                StringTable.StringEntry114(),
                RegexOptions.CultureInvariant,
                TimeSpan.FromMilliseconds(100));
        }

        /// <summary>
        /// Relies on plain ToString, so objects show whatever their type returns; a ToString that
        /// throws is replaced by a marker wrapped around the type's full name.
        /// </summary>
        private static string? SerializeValue(object? value)
        {
            if (value is null)
            {
                return null;
            }

            try
            {
                return value.ToString();
            }
            catch
            {
                return StringTable.StringEntry115() + value.GetType().FullName + StringTable.StringEntry116();
            }
        }

        /// <summary>
        /// Hashes the key text with SHA-256 into a 32-byte AES key and encrypts with AES-GCM.
        /// Returns a fixed prefix plus Base64 of nonce, tag and ciphertext, in that order. For a
        /// 100-byte UTF-8 plaintext the blob is 12 + 16 + 100 = 128 bytes, or 172 Base64
        /// characters; a reader splits it at offsets 12 and 28.
        /// </summary>
        private static string Encrypt(string plaintext, string encryptionKey)
        {
            byte[] key = SHA256.HashData(
                Encoding.UTF8.GetBytes(encryptionKey));

            // A fresh random nonce per call keeps nonces from repeating under the same key, which
            // AES-GCM requires.
            byte[] nonce = RandomNumberGenerator.GetBytes(12);
            byte[] plaintextBytes = Encoding.UTF8.GetBytes(plaintext);
            byte[] ciphertext = new byte[plaintextBytes.Length];
            byte[] tag = new byte[16];

            // The tag size given here must match the 16-byte tag buffer passed to Encrypt.
            using (AesGcm aesGcm = new AesGcm(key, 16))
            {
                aesGcm.Encrypt(nonce, plaintextBytes, ciphertext, tag);
            }

            Span<byte> combined = new Span<byte>(new byte[nonce.Length + tag.Length + ciphertext.Length]);
            int offset = 0;

            nonce.CopyTo(combined.Slice(offset, nonce.Length));
            offset += nonce.Length;

            tag.CopyTo(combined.Slice(offset, tag.Length));
            offset += tag.Length;

            ciphertext.CopyTo(combined.Slice(offset, ciphertext.Length));

            return StringTable.StringEntry117() + Convert.ToBase64String(combined);
        }

        /// <summary>
        /// Any failure while reading the process yields a fixed placeholder, so the report can
        /// still be built.
        /// </summary>
        private static string GetProcessName()
        {
            try
            {
                return Process.GetCurrentProcess().ProcessName;
            }
            catch
            {
                return StringTable.StringEntry118();
            }
        }

        private static DateTimeOffset? GetProcessStartTimeUtc()
        {
            try
            {
                // StartTime is in local time, so it is converted to UTC; any failure gives null.
                DateTime startTime = Process.GetCurrentProcess().StartTime;
                return new DateTimeOffset(startTime.ToUniversalTime());
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Any exception gives the same placeholder GetProcessName uses.
        /// </summary>
        private static string GetApartmentState()
        {
            try
            {
                return Thread.CurrentThread.GetApartmentState().ToString();
            }
            catch
            {
                return StringTable.StringEntry118();
            }
        }

        /// <summary>
        /// Reading Location can throw, for example for a dynamic assembly, so any failure becomes
        /// null and the report still builds.
        /// </summary>
        private static string? SafeLocation(Assembly asm)
        {
            try
            {
                return asm.Location;
            }
            catch
            {
                return null;
            }
        }
    }
}
