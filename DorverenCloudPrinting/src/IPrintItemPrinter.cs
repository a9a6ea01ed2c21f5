/*
 * Contract for printers that hold configuration and a destination and print one item
 * asynchronously, yielding a PrintResult.
 */
using Dorveren.Cloud.Printing.Utils;
using System.Threading.Tasks;
using System.Xml;

namespace Dorveren.Cloud.Printing
{
  public interface IPrintItemPrinter
  {
    XmlNode Configuration { get; set; }

    Task<PrintResult> PrintAsync(PrintItem printItem);

    PrintDestination PrintDestination { get; set; }
  }
}
