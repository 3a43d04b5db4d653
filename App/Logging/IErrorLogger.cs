/*
 * Declares a three-level logging contract: info, warning, and error with an optional exception.
 */
#pragma warning disable
using System;

namespace App.Logging
{
    public interface IErrorLogger
    {
        void Info(string messageTemplate);
        void Warn(string messageTemplate);
        void Error(string messageTemplate, Exception exception = null);
    }
}
