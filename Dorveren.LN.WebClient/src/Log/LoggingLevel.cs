/*
 * Logging levels, ordered DEBUG, INFO, ERROR, then OFF.
 */
namespace Dorveren.LN.WebClient.Log
{
    public enum LoggingLevel
    {
        DEBUG,
        INFO,
        ERROR,
        OFF
    }
}
