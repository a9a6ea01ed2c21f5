/*
 * Print destination for a Windows print queue given as \\server\queue. Initialize splits that path
 * into server and queue names. Status opens the print server and queue on every read, loads only
 * the queue status, and disposes both again. IsAvailable turns that status into a yes or no and
 * caches it for WasAvailable.
 */
using System;
using System.Printing;
using Dorveren.Cloud.Printing.Utils;
using log4net;

namespace Dorveren.Cloud.Printing
{
    public class Printer : PrintDestination
    {
        /// <summary>
        /// Limits the properties loaded for the queue to its status.
        /// </summary>
        private static readonly PrintQueueIndexedProperty[] QUEUE_PROPERTY_FILTER = {
            PrintQueueIndexedProperty.QueueStatus
            };

        /// <summary>
        /// Any of these status flags makes a printer unavailable, also when combined with another.
        /// </summary>
        internal const PrintQueueStatus UNAVAILABLE_STATUS_FLAGS = PrintQueueStatus.Error |
                                                                  PrintQueueStatus.NotAvailable |
                                                                  PrintQueueStatus.Offline |
                                                                  PrintQueueStatus.ServerUnknown;

        private string serverName;
        private string queueName;

        private bool cachedAvailability = false;

        private static readonly ILog log = LogManager.GetLogger(typeof(Printer));

        public PrintQueueStatus Status
        {
            get
            {
                // Returned when the lookup throws, so a failure counts as unavailable.
                PrintQueueStatus printQueueStatus = PrintQueueStatus.NotAvailable;
                PrintServer printServer = null;
                PrintQueue printQueue = null;
                try
                {
                    log.DebugFormat("Getting status of printer '\\\\{0}\\{1}'", serverName, queueName);
                    printServer = new PrintServer("\\\\" + serverName, PrintSystemDesiredAccess.EnumerateServer);
                    printQueue = new PrintQueue(printServer, this.queueName, QUEUE_PROPERTY_FILTER);
                    printQueueStatus = printQueue.QueueStatus;

                    if (log.IsDebugEnabled)
                    { log.DebugFormat("Printer '\\\\{0}\\{1}' has status '{2}'", serverName, queueName, printQueueStatus.ToString()); }
                }
                catch (Exception e)
                {
                    log.WarnFormat("Unable to get status of printer \\\\{0}\\{1} : {2}", serverName, queueName, e.GetAllMessages());
                }
                finally
                {
                    if (printQueue != null) { printQueue.Dispose(); }
                    if (printServer != null) { printServer.Dispose(); }
                }

                return printQueueStatus;
            }
        }

        public override void Initialize(string path)
        {
            base.Initialize(path);
            // For \\srv\q the leading empty entries are dropped, giving server srv and queue q. A
            // count of 2 keeps any further backslashes inside the queue name, and a path without a
            // second part throws when parts[1] is read.
            string[] parts = path.Split(new char[] { '\\' }, 2, StringSplitOptions.RemoveEmptyEntries);
            this.serverName = parts[0];
            this.queueName = parts[1];
        }

        public override bool IsAvailable()
        {
            PrintQueueStatus status = this.Status;
            // Example: Offline plus PaperOut has the Offline bit in the mask, so the printer is
            // unavailable. PaperOut alone leaves the masked bits at None and counts as available.
            cachedAvailability = (status & UNAVAILABLE_STATUS_FLAGS) == PrintQueueStatus.None;

            return cachedAvailability;
        }

        public override bool WasAvailable()
        {
            return cachedAvailability;
        }
    }
}
