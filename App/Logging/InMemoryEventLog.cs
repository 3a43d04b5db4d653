/*
 * Keeps a bounded list of timestamped text lines, guarded by one lock. Error lines and annotation
 * lines get their own prefixes. Reads return copies of the newest lines.
 */
using App.Resources;

namespace App.Logging;

/// <summary>
/// Keeps the event log's lines in memory, as FileLogger's memory side does, never more than the
/// capacity.
/// </summary>
public sealed class InMemoryEventLog : IEventLog
{
    private readonly List<string> _entries = [];
    private readonly object _gate = new();
    /// <summary>
    /// Once an add pushes Count past this value, the oldest line is dropped. For example, capacity
    /// 100 after 102 adds keeps adds 3 to 102.
    /// </summary>
    private readonly int _capacity;

    public InMemoryEventLog(int capacity)
    {
        _capacity = capacity;
    }

    /// <summary>
    /// The template is ignored: only arg0 is stored, in each of the three record methods.
    /// </summary>
    public void Record(string messageTemplate, string arg0) => Add(arg0);

    public void RecordError(string messageTemplate, string arg0) => Add(StringTable.StringEntry64() + arg0);

    public void Annotate(string messageTemplate, string arg0) => Add(StringTable.StringEntry65() + arg0);

    public IReadOnlyList<string> GetEntries(int count)
    {
        lock (_gate)
        {
            // The lines are copied under the lock, so later adds don't change what the caller
            // holds. A count above Count returns every line.
            return _entries.TakeLast(count).ToArray();
        }
    }

    public void Flush()
    {
        lock (_gate)
        {
            _entries.Clear();
        }
    }

    private void Add(string line)
    {
        var timestamp = DateTimeOffset.Now;
        lock (_gate)
        {
            _entries.Add($"{StringTable.StringEntry66()}{timestamp.ToString(StringTable.StringEntry140())}{StringTable.StringEntry67()}{line}");
            // Each call adds one line, so one removal brings Count back to capacity. With a
            // capacity of zero or less, every line is removed as soon as it is added.
            if (_entries.Count > _capacity)
            {
                _entries.RemoveAt(0);
            }
        }
    }
}
