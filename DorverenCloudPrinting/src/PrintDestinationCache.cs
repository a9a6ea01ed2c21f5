/*
 * One shared cache hands out a single PrintDestination object per UNC path, created and
 * initialized on its first request.
 */
using System.Collections.Generic;

namespace Dorveren.Cloud.Printing
{
    /// <summary>
    /// A cache of PrintDestination-s
    /// </summary>
    public class PrintDestinationCache
    {
        #region Singleton

        private static PrintDestinationCache singleton = new PrintDestinationCache();

        public static PrintDestinationCache Instance
        { get { return singleton; } }

        #endregion

        private Dictionary<string, PrintDestination> printDestinations = new Dictionary<string, PrintDestination>();

        private PrintDestinationCache()
        { }

        /// <summary>
        /// The flag matters only on the first request for a path, and later calls return the cached
        /// object whatever the flag says. Keys compare case-sensitively.
        /// </summary>
        public PrintDestination GetPrintDestination(string uncPath, bool isPrinter = true)
        {
            PrintDestination destination = null;
            if (!printDestinations.TryGetValue(uncPath, out destination))
            {
                if (isPrinter)
                { destination = new Printer(); }
                else
                { destination = new FileShare(); }
                // The destination is initialized before it is stored, so a path whose
                // initialization throws is not cached.
                destination.Initialize(uncPath);
                printDestinations[uncPath] = destination;
            }

            return destination;
        }

    }
}
