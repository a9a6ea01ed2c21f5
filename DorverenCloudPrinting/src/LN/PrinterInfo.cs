/*
 * Printer record serialized as a printer element whose id is the destination's UNC path.
 * Converting it back fetches that path from the shared destination cache as a printer.
 */
using System.Xml.Serialization;

namespace Dorveren.Cloud.Printing.LN
{
    [XmlType("printer")]
    public class PrinterInfo
    {
        public string id;
        public string desc;

        public PrintDestination ToPrintDestination()
        {
            return PrintDestinationCache.Instance.GetPrintDestination(this.id);
        }

        public static PrinterInfo Create(PrintDestination printer)
        {
            return new PrinterInfo()
            {
                id = printer.UNCPath
            };
        }
    }
}
