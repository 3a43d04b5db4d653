/*
 * Contract for reporting an exception with a message and optional string-valued properties.
 */
#pragma warning disable
using System;
using System.Collections.Generic;

namespace App.Logging
{
    public interface IExceptionReporter
    {
        void Report(Exception exception, string message, IReadOnlyDictionary<string, string> properties = null);
    }
}
