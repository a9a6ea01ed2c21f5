/*
 * Keeps one item printer per print-destination UNC path in a single process-wide instance, and
 * creates each printer on the first request for its path. The printer type is looked up in the
 * connection XML under a printer or file-share element whose path matches. An unmatched file share
 * gets FileShareItemPrinter; anything else falls back to a default type, which is also used when
 * creation fails. Every lookup overwrites the returned printer's Configuration with the connection
 * XML it is given.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Xml;

namespace Dorveren.Cloud.Printing
{
    public class PrintItemPrinterPool
    {
        private const string DEFAULT_ITEMPRINTER_TYPE = "Dorveren.Cloud.Printing.DefaultPrintItemPrinter";
        /// <summary>
        /// The fourth argument is the literal text {0}, so the result keeps a placeholder that
        /// CreateItemPrinter fills with the quoted UNC path. The union selects an item-printer
        /// element with a type attribute under either a printer or a file-share element whose path
        /// equals that value.
        /// </summary>
        private string xpathItemPrinterType = String.Format("./{0}[@{2}={3}]/{4}[@{5}]|./{1}[@{2}={3}]/{4}[@{5}]",
                                            Constants.TAG_PRINTER, Constants.TAG_FILESHARE, Constants.ATTR_PATH, "{0}", Constants.TAG_ITEMPRINTER, Constants.ATTR_TYPE);
        private static readonly ILog log = LogManager.GetLogger(typeof(PrintItemPrinterPool));

        private static PrintItemPrinterPool pool = new PrintItemPrinterPool();
        public static PrintItemPrinterPool Instance
        {
            get { return pool; }
        }
        private PrintItemPrinterPool() { }

        Dictionary<string, IPrintItemPrinter> itemPrinterByName = new Dictionary<string, IPrintItemPrinter>();
        public IPrintItemPrinter GetItemPrinter(PrintDestination printer, XmlNode connectionConfig)
        {
            IPrintItemPrinter printItemPrinter = null;

            // Keyed by UNC path, so destinations with the same path share one item printer even if
            // they are of different kinds.
            if (!itemPrinterByName.TryGetValue(printer.UNCPath, out printItemPrinter))
            {
                // create instance
                printItemPrinter = this.CreateItemPrinter(printer, connectionConfig);
                // store instance
                itemPrinterByName[printer.UNCPath] = printItemPrinter;
            }

            // Set on every call, whether the printer is cached or new, so the latest connection
            // configuration wins.
            printItemPrinter.Configuration = connectionConfig;

            return printItemPrinter;
        }

        public void DeleteItemPrinterFromCache(IPrintItemPrinter printer)
        {
            string uncPath = printer.PrintDestination.UNCPath;
            // The key comes from the printer's current destination path, and a path that is not
            // cached is ignored.
            if (itemPrinterByName.ContainsKey(uncPath))
            {
                itemPrinterByName.Remove(uncPath);
            }

        }

        private IPrintItemPrinter CreateItemPrinter(PrintDestination printDestination, XmlNode connectionConfig)
        {
            IPrintItemPrinter printer = null;

            string printerTypeName = DEFAULT_ITEMPRINTER_TYPE;

            string xpath = String.Format(this.xpathItemPrinterType, FileShareItemPrinter.ToXPathLiteral(printDestination.UNCPath));
            XmlNode node = connectionConfig.SelectSingleNode(xpath);
            // A file share with no matching XML gets a FileShareItemPrinter. A printer with no
            // match uses DEFAULT_ITEMPRINTER_TYPE.
            if ((node == null) && (printDestination is FileShare))
            {
                printer = new FileShareItemPrinter();
            }
            else
            {
                if (node != null)
                {
                    printerTypeName = ((XmlElement)node).GetAttribute(Constants.ATTR_TYPE);
                }

                try
                {
                    // Type.GetType returns null for an unknown name, which makes CreateInstance
                    // throw. That, a failed cast or a failing constructor all fall back to
                    // DefaultPrintItemPrinter.
                    Type type = Type.GetType(printerTypeName);
                    printer = (IPrintItemPrinter)Activator.CreateInstance(type);
                }
                catch (Exception ex)
                {
                    log.WarnFormat("Could not create an IPrintItemPrinter for print destination '{0}'. Error: {1}", printDestination.UNCPath, ex.Message);
                    printer = new DefaultPrintItemPrinter();
                }
            }

            // The destination is assigned after construction, so configured types need a public
            // parameterless constructor.
            printer.PrintDestination = printDestination;

            return printer;
        }
    }
}
