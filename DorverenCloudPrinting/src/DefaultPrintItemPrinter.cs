/*
 * Sends a print item's contents as raw data to the item's own printer UNC path, on a thread pool
 * task whose result is the PrintResult.
 */
using System.Threading.Tasks;
using System.Xml;
using Dorveren.Cloud.Printing.Utils;
using log4net;

namespace Dorveren.Cloud.Printing
{
  public class DefaultPrintItemPrinter : IPrintItemPrinter
  {
    private static readonly ILog log = LogManager.GetLogger(typeof(DefaultPrintItemPrinter));

    public XmlNode Configuration { get; set; }
    public PrintDestination PrintDestination { get; set; }

    public Task<PrintResult> PrintAsync(PrintItem printItem)
    {
      return Task.Run(() =>
       {
         // The target comes from the item, not from this printer's PrintDestination property.
         PrintDestination printer = printItem.Printer;
         log.InfoFormat("Sending print item to print destination {0}", printer.UNCPath);
         return RawPrinterHelper.SendStreamToPrinter(printer.UNCPath, printItem.Contents);
       });
    }
  }
}
