/*
 * Contract for recording an exception with optional input and application-state maps, returning an
 * Outcome.
 */
#pragma warning disable
using System;
using System.Collections.Generic;

namespace App.Logging
{
    public interface IFailureRecorder
    {
        Outcome Record(Exception exception, string message, IReadOnlyDictionary<string, object> inputs = null, IReadOnlyDictionary<string, object> applicationState = null);
    }
}
