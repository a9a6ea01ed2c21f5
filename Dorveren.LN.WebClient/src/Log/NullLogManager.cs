namespace Dorveren.LN.WebClient.Log
{
    ///<summary>
    /// A null LogManager that get rid of all logs.
    /// </summary>
    /// <remarks>
    /// The default behavior when no LogManager is set.
    /// </remarks>
    internal class NullLogManager : ILogManager
    {
        public ILogger GetLogger<T>()
        {
            // Returns a new NullLogger on every call, for any T; nothing is cached or written.
            return new NullLogger();
        }
    }
}
