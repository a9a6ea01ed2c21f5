/*
 * Talks to an LN server to list print items and print destinations, download an item's content,
 * change an item's status and upload Active Directory print queues. Each of these builds a
 * request, sends it through the MessageHandler property and blocks on the returned task. The
 * handler is fetched lazily from LNMessageHandlerCache using Configuration, unless one is
 * assigned, and only an assigned handler is disposed here. Most methods log failures and return an
 * empty list, null or false, while UploadPrinters rethrows. A download first fetches a temporary
 * file by name and falls back to a content request when that fails.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;
using Dorveren.Cloud.Printing.Utils;

namespace Dorveren.Cloud.Printing.LN
{
    public class LNPrintItemRetriever : IPrintItemRetriever, IDisposable
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(LNPrintItemRetriever));

        /// <summary>
        /// Stays null until MessageHandler is first read or assigned. AgentInactive and Dispose
        /// read this field directly, so neither of them ever creates a handler.
        /// </summary>
        private LNMessageHandler handler = null;
        /// <summary>
        /// True only for a handler taken from the cache. Dispose leaves such a handler open.
        /// </summary>
        private bool handlerFromCache = false;

        /// <summary>
        /// Publicly accessible property that allows you to set or get the configured LNMessageHandler instance.
        /// (By default the configuration section from the applications configuration file is used to create an instance.)
        /// </summary>
        public LNMessageHandler MessageHandler
        {
            get
            {
                // Configuration should be set before the first read, because it is what the cache
                // receives. Changing Configuration later does not replace a handler already
                // obtained.
                if (handler == null)
                {
                    handler = LNMessageHandlerCache.Get(Configuration);
                    handlerFromCache = true;
                }

                return handler;
            }

            set
            {
                // Any assignment marks the handler as owned, so Dispose will dispose it. Assigning
                // null makes the next read fetch from the cache again.
                handler = value;
                handlerFromCache = false;
            }
        }

        /// <summary>
        /// The configuration xml to be used when creating the LNMessageHandler.
        /// </summary>
        public XmlNode Configuration { get; set; }

        /// <summary>
        /// Implements interface method by delegating to LNMessageHandler instance
        /// </summary>
        /// <param name="printDestinations"></param>
        /// <returns>List of PrintItem instances, empty list when no print items available.</returns>
        public List<PrintItem> GetAvailablePrintItems<T>(List<T> printDestinations) where T : PrintDestination
        {
            // printDestinations must not be null. The null-safe count protects only this log line,
            // and the array sizing below runs outside the try, so a null list throws to the
            // caller.
            log.DebugFormat("Retrieve print items for {0} printer(s)", printDestinations?.Count ?? 0);

            GetPrintItemsInfoRequest request = new GetPrintItemsInfoRequest();
            // One PrinterInfo per destination, in list order.
            request.printerList = new PrinterInfo[printDestinations.Count];
            int index = 0;
            foreach (T printDestination in printDestinations)
            {
                request.printerList[index] = PrinterInfo.Create(printDestination);
                index++;
            }

            List<PrintItem> printItems = new List<PrintItem>();
            try
            {
                // Wait blocks the calling thread until the reply arrives. A failure surfaces as an
                // AggregateException, which the catch below logs.
                Task<GetPrintItemsInfoResponse> response = MessageHandler.SendMessageAsync<GetPrintItemsInfoRequest, GetPrintItemsInfoResponse>(request);
                response.Wait();
                GetPrintItemsInfoResponse resp = response.Result;
                var items = resp.printItems;
                // Any failure here, such as a null item array or a failing conversion, is logged
                // and the items converted so far are returned, so the result can be partial.
                foreach (LNItemInfo printItem in items)
                {
                    printItems.Add(printItem.ToPrintItem());
                }
            }
            catch (Exception ex)
            {
                log.ErrorFormat("Could not obtain available print items (Exception: {0})", ex.GetAllMessages());
            }

            log.DebugFormat("Retrieved {0} print items", printItems.Count);

            return printItems;
        }

        /// <summary>
        /// Implements interface method by delegating to LNMessageHandler instance
        /// </summary>
        /// <returns>List of PrintDestination objects, empty list when no print destinations available</returns>
        public List<PrintDestination> GetAvailablePrintDestinations()
        {
            log.Debug("Retrieve available print destinations");

            GetPrintersRequest request = new GetPrintersRequest();
            List<PrintDestination> printers = new List<PrintDestination>();
            try
            {
                Task<GetPrintersResponse> response = MessageHandler.SendMessageAsync<GetPrintersRequest, GetPrintersResponse>(request);
                response.Wait();
                GetPrintersResponse resp = response.Result;
                // filter on UNC paths (this implicitly filters out LocalQueues and device based Printers)
                PrinterInfo[] retrievedPrinters = resp.printerList;
                // A null printerList throws here, and the catch then returns an empty list.
                foreach (var printer in retrievedPrinters)
                {
                    if (printer.id.StartsWith(@"\\"))
                    {
                        printers.Add(printer.ToPrintDestination());
                    }
                }
            }
            catch (Exception ex)
            {
                log.ErrorFormat("Could not retrieve available print destinations (Exception: {0})", ex.GetAllMessages());
            }

            log.DebugFormat("Retrieved {0} print destinations", printers.Count);

            return printers;
        }

        /// <summary>
        /// Pushes the list of local printers to Dorveren LN, so that they can be linked to LN device aliases (UNC paths).
        /// </summary>
        /// <param name="message"></param>
        public void UploadPrinters(ref string message)
        {
            log.Debug("Upload printers");

            // Create request
            UploadPrintersRequest request = new UploadPrintersRequest();

            // Find printers
            List<PrinterInfo> printers = new List<PrinterInfo>();

            // Unlike the other methods, failures here are logged and rethrown. message is left
            // unchanged when anything fails.
            try
            {
                // Enumerate all queues in our domain
                foreach (Domain domain in Forest.GetCurrentForest().Domains)
                {
                    // Every domain of the current forest is searched over LDAP by its name. The
                    // entry, the searcher and the result collection are disposed at the end of
                    // their using blocks.
                    using (DirectoryEntry root = new DirectoryEntry("LDAP://" + domain.Name))
                    {
                        using (DirectorySearcher directorySearcher = new DirectorySearcher(root))
                        {
                            // Search for printers
                            directorySearcher.Filter = "(objectCategory=printQueue)";

                            using (var searchResults = directorySearcher.FindAll())
                            {
                                foreach (SearchResult result in searchResults)
                                {
                                    var path = result.Properties["uncname"];
                                    // Queues without a uncname value are skipped. A description is
                                    // optional, and desc stays unset without one. Only the first
                                    // value of each property is read.
                                    if (path.Count > 0)
                                    {
                                        PrinterInfo printer = new PrinterInfo();
                                        printer.id = path[0].ToString();
                                        var comment = result.Properties["description"];
                                        if (comment.Count > 0)
                                        {
                                            printer.desc = comment[0].ToString();
                                        }

                                        printers.Add(printer);
                                    }
                                }
                            }
                        }
                    }
                }

                // The whole list goes out in one request, even when it is empty, after all domains
                // have been searched.
                request.printerList = printers.ToArray();
                log.DebugFormat("Discovered {0} printers in the Active Directory.", printers.Count);

                // Send request
                {
                    Task<UploadPrintersResponse> response = MessageHandler.SendMessageAsync<UploadPrintersRequest, UploadPrintersResponse>(request);
                    response.Wait();
                    UploadPrintersResponse resp = response.Result;
                    // The reply's ErrorMessage is handed back through message and logged at info
                    // level, whatever it holds.
                    message = resp.ErrorMessage;
                    log.Info(message);
                }
            }
            catch (Exception ex)
            {
                log.ErrorFormat("Error sending printers to LN (Exception: {0})", ex.GetAllMessages());
                // A bare throw keeps the original stack trace for the caller.
                throw;
            }
        }

        public void AgentInactive()
        {
            // Checks the field rather than the property, so an inactive agent never triggers
            // handler creation. The close task is not awaited.
            if (handler != null)
            {
                handler.CloseConnectionAsync();
            }
        }

        /// <summary>
        /// Implements interface method by delegating to LNMessageHandler instance
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public PrintItem DownloadPrintItem(PrintItemID id)
        {
            log.DebugFormat("Downloading item '{0}' using webuiclient file transfer", id);

            GetPrintItemFilenameRequest request = new GetPrintItemFilenameRequest();
            request.printItem = new LNItemInfo();
            // The LNItemID is built from the generic id. The fallback request below reuses this
            // same LNItemInfo object.
            request.printItem.id = new LNItemID(id);

            try
            {
                Task<GetPrintItemFilenameResponse> response1 = MessageHandler.SendMessageAsync<GetPrintItemFilenameRequest, GetPrintItemFilenameResponse>(request);
                response1.Wait();
                GetPrintItemFilenameResponse resp1 = response1.Result;

                // The filename from the first reply names a temporary file on the server, which is
                // fetched here as a stream.
                Task<Stream> response2 = MessageHandler.DownloadFromServerAsync(resp1.printItem.filename);
                response2.Wait();
                Stream contents = response2.Result;

                log.DebugFormat("Download completed for item '{0}'", id);
                // remove downloaded temp file from webui
                DestroyPrintItemTempFile(resp1.printItem.filename);
                // Removal runs before conversion and cannot throw, because
                // DestroyPrintItemTempFile logs its own failures.
                return resp1.printItem.ToPrintItem(contents);
            }
            // ignore download failures - we'll retry using an alternative file transfer method
            catch
            {
                // A failure at any step of the first route lands here, with the exception details
                // not logged, and control falls through to the content request.
                log.DebugFormat("Failed to download item '{0}' using webuiclient file transfer", id);
            }

            log.DebugFormat("Downloading item '{0}'", id);

            GetPrintItemContentRequest request2 = new GetPrintItemContentRequest();
            // request2 shares the first request's LNItemInfo object rather than a copy, so both
            // requests carry the same id.
            request2.printItem = request.printItem;
            request2.printItem.id = request.printItem.id; // id should have been overridden by download request, but just in case ...

            try
            {
                Task<GetPrintItemContentResponse> response = MessageHandler.SendMessageAsync<GetPrintItemContentRequest, GetPrintItemContentResponse>(request2);
                response.Wait();
                GetPrintItemContentResponse resp = response.Result;

                log.DebugFormat("Download completed for item '{0}'", id);
                // The content reply carries the data itself, so ToPrintItem is called without a
                // stream.
                return resp.printItem.ToPrintItem();
            }
            catch (Exception ex)
            {
                log.ErrorFormat("Could not retrieve item '{0}'. Error: {1}", id, ex.GetAllMessages());
            }

            // Null means both routes failed, so callers must check for it.
            return null;
        }

        /// <summary>
        /// Implements interface method by delegating to LNMessageHandler instance
        /// </summary>
        /// <param name="status"></param>
        /// <param name="id"></param>
        /// <returns>True if status was successfully updated, false otherwise.</returns>
        public bool ChangeItemStatus(PrintItemID id, ItemStatus status, string failureReason = null)
        {
            log.DebugFormat("Change status for item '{0}' to '{1}'", id, status);

            ChangePrintItemStatusRequest request = new ChangePrintItemStatusRequest();
            request.printItem = new LNItemInfo();
            request.printItem.id = new LNItemID(id);
            // The status is sent as its Description text. failureReason may be null.
            request.printItem.status = status.Description;
            request.printItem.failureReason = failureReason;

            try
            {
                Task<ChangePrintItemStatusResponse> response = MessageHandler.SendMessageAsync<ChangePrintItemStatusRequest, ChangePrintItemStatusResponse>(request);

                response.Wait();

                ChangePrintItemStatusResponse resp = response.Result;
                // Success depends only on a null ErrorMessage, so an empty string counts as a
                // failure.
                bool success = (resp.ErrorMessage == null);

                if (success)
                {
                    log.DebugFormat("Status change for item '{0}' succeeded", id);
                }
                else
                {
                    log.DebugFormat("Status change for item '{0}' failed with error message '{1}'", id, resp.ErrorMessage);
                }

                return success;
            }
            catch (Exception ex)
            {
                log.ErrorFormat("Could not change item status (Exception: {0})", ex.GetAllMessages());
            }

            // Reached only when sending or waiting threw.
            return false;
        }

        /// <summary>
        /// Call DestroyTempFileRequest on LN server
        /// </summary>
        /// <param name="filename"></param>
        private void DestroyPrintItemTempFile(string filename)
        {
            // Used after a successful download. Errors are logged, never thrown, so they cannot
            // undo the download result.
            log.Debug("Removing downloaded temp file.");
            DestroyTempFileRequest request = new DestroyTempFileRequest();
            request.filename = filename;
            try
            {
                Task<DestroyTempFileResponse> response = MessageHandler.SendMessageAsync<DestroyTempFileRequest, DestroyTempFileResponse>(request);
                response.Wait();
                DestroyTempFileResponse resp = response.Result;
                bool success = (resp.ErrorMessage == null);

                if (success)
                {
                    log.Debug("Removing downloaded temp file succeeded");
                }
                else
                {
                    log.DebugFormat("Removing downloaded temp file failed with error message '{0}'", resp.ErrorMessage);
                }
            }
            catch (Exception ex)
            {
                log.ErrorFormat("Could not remove downloaded temp file (Exception: {0})", ex.GetAllMessages());
            }
        }

        #region IDisposable Members
        /// <summary>
        /// Guards against repeated disposal. It is set on both the disposing and the non-disposing
        /// path.
        /// </summary>
        private bool disposed = false;

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// With disposing false nothing is released, because the handler is a managed object.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposed)
            {
                return;
            }

            if (disposing)
            {
                // A handler from the cache is shared by every user of the connection name and
                // stays open for them.
                if (handler != null && !handlerFromCache)
                {
                    handler.Dispose();
                    handler = null;
                }
            }

            disposed = true;
        }
        #endregion
    }
}
