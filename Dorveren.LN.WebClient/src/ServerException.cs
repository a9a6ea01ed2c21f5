/*
 * Raises server failures as exceptions, keeping the parsed error response when one exists.
 */
using System;

namespace Dorveren.LN.WebClient
{
    /// <summary>
    /// the exception for server errors
    /// </summary>
    public class ServerException : Exception
    {
        public ErrorResponse ServerError { get; private set; }

        public ServerException(ErrorResponse error) : base(error.Message)
        {
            ServerError = error;
        }

        /// <summary>
        /// Built this way, ServerError stays null.
        /// </summary>
        public ServerException(String message) : base(message)
        {
        }
    }
}
