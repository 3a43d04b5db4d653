/*
 * Contract for a log whose write methods each take a message template and one string argument.
 */
#pragma warning disable
using System.Collections.Generic;

namespace App.Logging
{
    public interface IEventLog
    {
        void Record(string messageTemplate, string arg0);
        void RecordError(string messageTemplate, string arg0);
        void Annotate(string messageTemplate, string arg0);
        IReadOnlyList<string> GetEntries(int count);
        void Flush();
    }
}
