/*
 * Contract for starting nested or root trace spans with optional inputs, setting tags, and
 * exposing the current id and session.
 */
#pragma warning disable
using System.Collections.Generic;

namespace App.Logging
{
    public interface ITraceProvider
    {
        ITraceSpan StartSpan(string source, IReadOnlyDictionary<string, object> inputs = null);
        ITraceSpan StartRootSpan(string source, IReadOnlyDictionary<string, object> inputs = null);
        void SetTag(string key, object value);
        string CurrentId { get; }
        Session CurrentSession();
    }
}
