using App.Logging;
using App.Resources;
using System.IO;

namespace App.Formatting;

/// <summary>
/// Writes log entries to timestamp-named local files while retaining recent lines in memory.
/// A latest-log pointer file is updated when each log file is created.
/// </summary>
public sealed class FileLogger : IEventLog, IExceptionReporter, IDisposable
{
    private readonly StreamWriter? writer;
    private readonly List<string> entries = [];
    private readonly object gate = new();
    private readonly int maximumEntries;
    private bool isDisposed;
    private readonly string filePath;
    private readonly string latestLogFilePath;

    /// <summary>
    /// Initializes a local file logger.
    /// </summary>
    public FileLogger(
        string fileNamePrefix,
        string logsDirectory,
        int maximumEntries = 100,
        string? latestLogFileName = null)
    {
        // The file name is the prefix followed by the current time, so two loggers with the same
        // prefix created within the same timestamp resolution collide and the second gets no writer.
        ArgumentException.ThrowIfNullOrWhiteSpace(fileNamePrefix);
        this.maximumEntries = maximumEntries;
        Directory.CreateDirectory(logsDirectory);
        var fileName = $"{fileNamePrefix}{DateTimeOffset.Now.ToString(StringTable.StringEntry133())}{StringTable.StringEntry134()}";
        filePath = Path.Combine(logsDirectory, fileName);
        latestLogFilePath = Path.Combine(logsDirectory, latestLogFileName ?? StringTable.StringEntry165());
        try
        {
            // CreateNew throws if the file already exists, which lands in the catch and leaves the
            // logger running in memory-only mode with every file write silently skipped.
            writer = new StreamWriter(
                new FileStream(GetLogFilePath(), FileMode.CreateNew, FileAccess.Write, FileShare.Read))
            {
                AutoFlush = true,
            };
            // The opening line is written before the pointer update so that a pointer failure can
            // still be appended to an already working file.
            Append(StringTable.StringEntry148(), StringTable.StringEntry166() + GetLogFilePath());
            UpdateLatestLogPointer();
        }
        catch
        {
            // Any failure, including one from the pointer update, discards the writer, so later
            // Append calls return without writing.
            writer = null;
        }
    }

    /// <summary>
    /// Gets the file path used by the process.
    /// </summary>
    public string GetLogFilePath() => filePath;

    /// <summary>
    /// Gets the path of the latest-log pointer file.
    /// </summary>
    public string GetLatestLogFilePath() => latestLogFilePath;

    /// <summary>
    /// Writes an informational message to memory and the log file.
    /// </summary>
    public void LogInformation(string message)
    {
        Record(StringTable.StringEntry167(), message);
    }

    /// <summary>
    /// Writes a debug message to the log file only.
    /// </summary>
    public void LogDebug(string message)
    {
        Append(StringTable.StringEntry147(), message);
    }

    /// <summary>
    /// Writes an exception with its message to the log file.
    /// </summary>
    public void LogException(string message, Exception exception)
    {
        Report(exception, message, null);
    }

    /// <summary>
    /// Writes an existing sanitized log line to memory and the log file.
    /// </summary>
    public void Record(string level, string line)
    {
        AppendMemory(line);
        Append(level, line);
    }

    /// <summary>
    /// Writes a sanitized final application-facing message to memory and the log file.
    /// </summary>
    public void Annotate(string level, string message)
    {
        AppendMemory(StringTable.StringEntry65() + message);
        Append(StringTable.StringEntry150(), message);
    }

    /// <summary>
    /// Writes an error log entry to memory and the log file.
    /// </summary>
    public void RecordError(string level, string message)
    {
        AppendMemory(StringTable.StringEntry64() + message);
        Append(StringTable.StringEntry150(), message);
    }

    /// <summary>
    /// Writes an error log entry to the log file.
    /// </summary>
    public void Report(Exception exception, string message, IReadOnlyDictionary<string, string>? properties = null)
    {
        Append(StringTable.StringEntry150(), $"{message}{StringTable.StringEntry63()}{exception}");
    }

    /// <inheritdoc />
    public void Dispose()
    {
        // The closing line is appended before isDisposed is set, because Append returns early once
        // the flag is true.
        lock (gate)
        {
            if (isDisposed)
            {
                return;
            }
            Append(StringTable.StringEntry148(), StringTable.StringEntry168());
            isDisposed = true;
            writer?.Dispose();
        }
    }

    /// <summary>
    /// Gets the most recent entries kept in memory.
    /// </summary>
    public IReadOnlyList<string> GetEntries(int count)
    {
        lock (gate)
        {
            // A count larger than the stored entries returns them all; zero or negative returns an
            // empty array.
            return entries.TakeLast(count).ToArray();
        }
    }

    /// <summary>
    /// Clears the entries kept in memory.
    /// </summary>
    public void Flush()
    {
        lock (gate)
        {
            entries.Clear();
        }
    }

    private void AppendMemory(string sanitized)
    {
        // The timestamp is taken outside the lock, so under contention entries can be stored
        // slightly out of timestamp order.
        var timestamp = DateTimeOffset.Now;
        lock (gate)
        {
            entries.Add($"{StringTable.StringEntry66()}{timestamp.ToString(StringTable.StringEntry140())}{StringTable.StringEntry67()}{sanitized}");
            // Only one entry is dropped per add, which keeps the list at maximumEntries as long as
            // that value is at least zero; with 100 the list holds at most 100 lines.
            if (entries.Count > maximumEntries)
            {
                entries.RemoveAt(0);
            }
        }
    }

    private void Append(string level, string line)
    {
        lock (gate)
        {
            if (isDisposed)
            {
                return;
            }
            // Reading the field into a local keeps the null check and the write on the same
            // reference.
            var writer = this.writer;
            if (writer is null)
            {
                return;
            }
            writer.WriteLine($"{DateTimeOffset.Now.ToString(StringTable.StringEntry142())}{StringTable.StringEntry169()}{level}{StringTable.StringEntry67()}{line}");
        }
    }

    /// <summary>
    /// A failed pointer write is logged to the current file instead of propagating, so the
    /// constructor keeps its writer.
    /// </summary>
    private void UpdateLatestLogPointer()
    {
        try
        {
            File.WriteAllText(GetLatestLogFilePath(), GetLogFilePath());
        }
        catch
        {
            Append(StringTable.StringEntry149(), StringTable.StringEntry170() + GetLatestLogFilePath());
        }
    }
}
