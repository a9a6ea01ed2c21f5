using System;

namespace Dorveren.LN.WebClient.Log
{
    /// <summary>
    /// A logger that writes nothing; every level reads as disabled.
    /// </summary>
    internal class NullLogger : ILogger
    {
        public void Debug(string message)
        {
        }

        public void Info(string message)
        {
        }

        public void Error(string message, Exception exception = null)
        {
        }

        public bool IsDebugEnabled { get { return false; } }
        public bool IsInfoEnabled { get { return false; } }
        public bool IsErrorEnabled { get { return false; } }
    }
}
