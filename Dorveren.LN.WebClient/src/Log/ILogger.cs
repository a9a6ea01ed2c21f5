/*
 * Logger with debug, info and error output, plus flags reporting which levels are enabled.
 */
using System;

namespace Dorveren.LN.WebClient.Log
{
    public interface ILogger
    {
        void Debug(string message);
        void Info(string message);
        void Error(string message, Exception exception = null);
        bool IsDebugEnabled { get; }
        bool IsInfoEnabled { get; }
        bool IsErrorEnabled { get; }
    }
}
