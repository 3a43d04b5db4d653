using App.Logging;

namespace App.Formatting;

/// <summary>
/// Captures recent log history in memory for support and debugging.
/// </summary>
public sealed class RecentLogBuffer : IEventBatch, IEventHandler
{
    /// <summary>
    /// No lower bound is checked; a capacity of zero makes every insert remove the entry it just
    /// added.
    /// </summary>
    private readonly int memoryCapacity;
    private readonly List<LogEntry> recent = [];
    private readonly object gate = new();

    /// <summary>
    /// Initializes a new instance of the <see cref="RecentLogBuffer"/> class.
    /// </summary>
    public RecentLogBuffer(int memoryCapacity = 500)
    {
        this.memoryCapacity = memoryCapacity;
    }

    /// <summary>
    /// Stores a log entry in the memory buffer.
    /// </summary>
    public void Handle(LogEntry entry)
    {
        InsertEntry(entry);
    }

    /// <summary>
    /// Adds a log entry and drops the oldest ones beyond the capacity.
    /// </summary>
    public void InsertEntry(LogEntry entry)
    {
        lock (gate)
        {
            recent.Add(entry);
            if (recent.Count > memoryCapacity)
            {
                // RemoveRange trims everything over capacity in one step; with capacity 500 and
                // 503 entries it drops the oldest 3.
                recent.RemoveRange(0, recent.Count - memoryCapacity);
            }
        }
    }

    /// <summary>
    /// Gets recent stored log entries.
    /// </summary>
    public IReadOnlyList<LogEntry> Take(int? count = null)
    {
        lock (gate)
        {
            // A null count returns a snapshot of every entry; the copy lets callers enumerate
            // without holding the lock.
            return count is null
                ? recent.ToArray()
                : recent.TakeLast(count.Value).ToArray();
        }
    }

    /// <summary>
    /// Clears stored memory log entries.
    /// </summary>
    public void Clear()
    {
        lock (gate)
        {
            recent.Clear();
        }
    }
}
