using System.Collections.Generic;
using System.Xml;

namespace Dorveren.Cloud.Printing
{
    /// <summary>
    /// Source of print items for one connection: PrintItemRetrieverFactory creates it from the
    /// connection's configuration, and ConnectionAgent polls it.
    /// </summary>
    public interface IPrintItemRetriever
    {
        XmlNode Configuration { get; set; }

        List<PrintItem> GetAvailablePrintItems<T>(List<T> printDestinations) where T : PrintDestination;

        List<PrintDestination> GetAvailablePrintDestinations();

        void AgentInactive();

        PrintItem DownloadPrintItem(PrintItemID id);

        bool ChangeItemStatus(PrintItemID id, ItemStatus status, string failureReason = null);
    }
}
