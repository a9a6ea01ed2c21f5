/*
 * Tracks one print destination together with its queue of pending items, the task currently
 * working on it and whether it is enabled.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Dorveren.Cloud.Printing
{
    internal class PrintDestinationInfo
    {
        public List<PrintItem> PendingItems { get; private set; }
        public PrintDestination PrintDestination { get; set; }
        public Task RunningTask { get; set; }
        public bool IsEnabled { get; set; }

        public PrintDestinationInfo(PrintDestination printDestination, bool isEnabled)
        {
            PendingItems = new List<PrintItem>();
            PrintDestination = printDestination;
            IsEnabled = isEnabled;
        }

        /// <summary>
        /// Available only with an empty queue and the destination's own IsAvailable check passing;
        /// MayBeAvailable uses WasAvailable instead.
        /// </summary>
        public bool IsAvailable()
        {
            return PendingItems.Count == 0 && PrintDestination.IsAvailable();
        }

        public bool MayBeAvailable()
        {
            return PendingItems.Count == 0 && PrintDestination.WasAvailable();
        }
    }
}
