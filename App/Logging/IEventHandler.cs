/*
 * Contracts for handling log entries singly, plus a batch handler that can clear or take entries.
 */
#pragma warning disable
using System.Collections.Generic;

namespace App.Logging
{
    public interface IEventHandler
    {
        void Handle(LogEntry entry);
    }
    
    public interface IEventBatch : IEventHandler
    {
        void Clear();
        IReadOnlyList<LogEntry> Take(int? count = null);
    }
}
