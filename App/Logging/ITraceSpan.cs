/*
 * A disposable span that can fail with an exception or close with optional outputs, and exposes a
 * 64-bit duration.
 */
#pragma warning disable
using System;
using System.Collections.Generic;

namespace App.Logging
{
    public interface ITraceSpan : IDisposable
    {
        string Name { get; }
        void Fail(Exception exception, IReadOnlyDictionary<string, object> state = null);
        void Close(IReadOnlyDictionary<string, object> outputs = null);
        Int64 Duration { get; }
    }
}
