/*
 * Hands out an ILogger selected by the type parameter T.
 */
namespace Dorveren.LN.WebClient.Log
{
    public interface ILogManager
    {
        ILogger GetLogger<T>();
    }
}
