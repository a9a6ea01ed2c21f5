/*
 * Hands out one shared Printer per path string from a single process-wide instance, creating and
 * initializing it on first request.
 */
using System.Collections.Generic;

namespace Dorveren.Cloud.Printing
{
    public class PrinterCache
    {
        private PrinterCache() { }
        private static PrinterCache singleton = new PrinterCache();
        public static PrinterCache Instance { get { return singleton; } }

        private Dictionary<string, Printer> printers = new Dictionary<string, Printer>();

        public Printer GetPrinter(string uncPath)
        {
             Printer printer = null;
             // Keys use the default case-sensitive comparison, so paths differing only in letter
             // case get separate Printers; a null path throws.
             if (! printers.TryGetValue(uncPath, out printer))
             {
                 printer = new Printer();
                 printer.Initialize(uncPath);
                 // Stored only after Initialize returns, so a throw caches nothing.
                 printers[uncPath] = printer;
             }
             return printer;
        }
    }
}
