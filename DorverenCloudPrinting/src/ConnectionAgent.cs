/*
 * Runs a polling loop for one connection. Each round moves print items from a backend to print
 * destinations and syncs files between local and remote folders. The constructor reads the
 * connection's XML element: the enable flag, all-printers mode, polling interval, keep-open flag
 * and transfer folder definitions. Start builds a dictionary of destinations keyed by UNC path,
 * begins a background availability check and checks the transfer folders once. It then repeats
 * rounds until Stop. In each round, fetched items are queued per destination and each destination
 * gets at most one processing task. All enabled download and upload folders run in parallel, then
 * the loop sleeps.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;
using System.Text.RegularExpressions;
using Dorveren.Cloud.Printing.LN;
using log4net;


namespace Dorveren.Cloud.Printing
{
    /// <summary>
    /// Owns one connection's loop state; Dispose releases the file transfer handler but does not
    /// stop a running loop, so call Stop as well.
    /// </summary>
    public class ConnectionAgent : IDisposable
	{
        /// <summary>
        /// Shared by all instances; every message includes the connection ID to tell connections
        /// apart in the log.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger (typeof(ConnectionAgent));

        private int sleepMillis = 60000;        // Polling interval, default 60000 Milliseconds (= 1 minute)
        /// <summary>
        /// Measured in seconds and compared in UpdateOutdatedPrintDestinationInfos; only used when
        /// handleAllPrinters is true.
        /// </summary>
        private int updatePrinterListInterval = 300;   // Interval for refreshing the printer list when handling all printers

        /// <summary>
        /// Used only in log messages.
        /// </summary>
        private string connectionID;
        /// <summary>
        /// Keyed by UNC path. Both ProcessItemsAsync and the availability check read it, and the
        /// Update methods add and remove entries.
        /// </summary>
        private Dictionary<string, PrintDestinationInfo> printDestinationInfos = new Dictionary<string, PrintDestinationInfo>();
        /// <summary>
        /// Null when the connection's enabled attribute is "false", which keeps Start from entering
        /// its loop.
        /// </summary>
        private IPrintItemRetriever itemRetriever;
        /// <summary>
        /// Read only after each round's sleep, so a Stop call is noticed at most one polling
        /// interval later.
        /// </summary>
        private bool stopRequested;
        private XmlNode connectionConfiguration;

        /// <summary>
        /// When true, SleepAsync skips itemRetriever.AgentInactive before each sleep.
        /// </summary>
        private bool keepOpen;                  // (FT support, STAR-488484, DS stays logged in, do not use itemRetriever.AgentInactive)
        /// <summary>
        /// When true, destinations come from the backend's list as well as from the configured
        /// printer and fileShare elements.
        /// </summary>
        private bool handleAllPrinters;         // (FT support, STAR-508816)
        /// <summary>
        /// Set by UpdateAllPrintDestinationInfos; the age check in
        /// UpdateOutdatedPrintDestinationInfos measures from it.
        /// </summary>
        private DateTime lastPrinterListUpdate;

        /// <summary>
        /// Keyed by folder name; a later element with the same name replaces the earlier one.
        /// </summary>
        private Dictionary<string, TransferFolder> transferFolders = new Dictionary<string, TransferFolder> ();
        private IFileTransferHandler fileTransferHandler;
        /// <summary>
        /// Set from a download task when the transfer library is unavailable. While set,
        /// ProcessTransferFoldersAsync returns null. Start clears it only when it begins.
        /// </summary>
        private bool fileTransferSupportMissingInLN;
        /// <summary>
        /// Guards against starting a second availability check while one is still running; cleared
        /// in that task's finally block.
        /// </summary>
        private bool updateAvailabilityTaskRunning;
        /// <summary>
        /// Makes a repeated Dispose call a no-op.
        /// </summary>
        private bool disposed;


        /// <summary>
        /// All configuration is read here. Start only uses the resulting fields, so a changed XML
        /// node has no effect until a new agent is built.
        /// </summary>
        public ConnectionAgent(string connectionID, XmlNode connectionConfiguration)
        {
            log.DebugFormat("Creating ConnectionAgent for connection ID '{0}'", connectionID);
            Initialize(connectionID, connectionConfiguration);
        }


        /// <summary>
        /// This is async void, so nothing may escape the loop: a round that fails is logged and
        /// the next round follows after the sleep. The loop only runs when the connection is
        /// enabled, meaning itemRetriever was created. Stop takes effect after the current round
        /// and its sleep.
        /// </summary>
        public async void Start()
        {
            log.DebugFormat("Starting ConnectionAgent for connection ID '{0}'", connectionID);

            // A disabled connection never polls: Start logs "stopped" right away and ignores Stop.
            if (itemRetriever != null)
            {
                // The all-printers list must be built first. It removes any destination not
                // reported by the backend, and the configured destinations are then added back by
                // the next call.
                if (handleAllPrinters)
                {
                    UpdateAllPrintDestinationInfos();
                }
                UpdateConfiguredPrintDestinationInfos();

                // Reset so the first check always starts, even if an earlier run left the flag
                // set.
                updateAvailabilityTaskRunning = false;
                // Not awaited: this first check runs alongside the first round, and its results
                // reach ProcessItemsAsync through MayBeAvailable.
                UpdateAvailabilitiesAsync();

                // Gives the transfer library a new chance on every Start.
                fileTransferSupportMissingInLN = false;
                // Runs once per Start. A folder disabled here stays disabled for the rest of this
                // run, even if its folders appear later.
                SanityCheckTransferFolders();

                do
                {
                    try
                    {
                        // Both calls start their work before anything is awaited, so printing and
                        // folder transfers of one round run at the same time.
                        var processTask = ProcessItemsAsync();
                        var transferTask = ProcessTransferFoldersAsync();

                        var taskList = new List<Task>();
                        // ProcessTransferFoldersAsync can return null. Passing null to Task.WhenAll
                        // would throw, so only non-null tasks are collected.
                        if (processTask != null)
                        {
                            taskList.Add(processTask);
                        }
                        if (transferTask != null)
                        {
                            taskList.Add(transferTask);
                        }

                        // Fire and forget; when a check is still running from an earlier round,
                        // nothing new starts.
                        UpdateAvailabilitiesAsync();

                        // Waits for the per-destination print tasks started this round and all
                        // transfer tasks. A faulted task ends up in the catch below, and the loop
                        // goes on.
                        await Task.WhenAll(taskList);
                    }
                    catch (Exception ex)
                    {
                        log.Error(string.Format("Processing items for connection ID '{0}' failed", connectionID), ex);
                    }
                    // Sleeps after failed rounds too, so a backend that keeps failing is retried
                    // only once per interval.
                    await SleepAsync();
                } while (!stopRequested);
            }

            log.DebugFormat("ConnectionAgent for connection ID '{0}' stopped", connectionID);
        }

        public void Stop()
        {
            log.DebugFormat("Stopping ConnectionAgent for connection ID '{0}'", connectionID);
            // Only sets the flag; it neither cancels running print or transfer tasks nor shortens
            // the current sleep.
            stopRequested = true;
        }


        private void Initialize(string connectionID, XmlNode connectionConfig)
        {
            log.DebugFormat("Initializing ConnectionAgent for connection ID '{0}'", connectionID);
            this.connectionID = connectionID;
            connectionConfiguration = connectionConfig;

            // The cast requires the connection node to be an element. GetAttribute returns an
            // empty string for a missing attribute, so only an explicit "false" (any case)
            // disables the connection.
            var enabled = ((XmlElement)connectionConfig).GetAttribute(Constants.ATTR_ENABLED);
            if (!bool.FalseString.Equals(enabled, StringComparison.OrdinalIgnoreCase))
            {
                // The retriever and the transfer handler are created together; a disabled
                // connection has neither.
                itemRetriever = PrintItemRetrieverFactory.Instance.CreateItemRetriever(connectionConfig);
                fileTransferHandler = new LN.LNFileTransferHandler(connectionConfig);
            }

            var allPrinters = ((XmlElement)connectionConfig).GetAttribute(Constants.ATTR_ALL_PRINTERS);
            // Only an explicit "true" (any case) enables all-printers mode; a missing or other
            // value turns it off.
            handleAllPrinters = bool.TrueString.Equals(allPrinters, StringComparison.OrdinalIgnoreCase);

            var pollingIntervalString = ((XmlElement)connectionConfig).GetAttribute(Constants.ATTR_POLLING_INTERVAL);
            if (!string.IsNullOrEmpty(pollingIntervalString))
            {
                try
                {
                    // The attribute is in seconds: "30" gives 30000 ms. A value that fails to
                    // parse is logged, and the 60000 ms default stays.
                    var pollingIntervalSeconds = int.Parse(pollingIntervalString);
                    sleepMillis = pollingIntervalSeconds * 1000;
                }
                catch (Exception ex)
                {
                    log.Warn("Unable to parse 'pollingInterval' value", ex);
                }
            }

            var keepOpenString = ((XmlElement)connectionConfig).GetAttribute(Constants.ATTR_KEEP_OPEN);
            // Same rule as allPrinters: only "true" turns it on.
            keepOpen = bool.TrueString.Equals(keepOpenString, StringComparison.OrdinalIgnoreCase);

            // Transfer folders are read even for a disabled connection. They are never processed
            // then, because Start never enters its loop.
            InitializeTransferFolders();
            log.DebugFormat("Initialization for connection ID '{0}' completed", connectionID);
        }

        private void InitializeTransferFolders()
        {
            transferFolders.Clear();
            // Takes only direct child downloadFolder and uploadFolder elements, in document order.
            var transferFolderElements = connectionConfiguration.SelectNodes("./downloadFolder | ./uploadFolder");
            foreach (var element in transferFolderElements.OfType<XmlElement>())
            {
                TransferFolder folder = null;
                if (element.Name.Equals(Constants.TAG_DOWNLOAD_FOLDER))
                {
                    folder = new DownloadFolder(element);
                }
                else if (element.Name.Equals(Constants.TAG_UPLOAD_FOLDER))
                {
                    folder = new UploadFolder(element);
                }
                // Folders with an incomplete configuration are never added, so later steps only
                // see complete ones.
                if (folder.ConfigurationComplete())
                {
                    transferFolders[folder.Name] = folder;
                }
                else
                {
                    log.ErrorFormat("Initialize: Skipping {0} '{1}' due to incomplete configuration", folder.GetType().Name, folder.Name);
                }
            }
        }


        /// <summary>
        /// True only for a non-null task that has not finished in any way: completed, faulted or
        /// canceled.
        /// </summary>
        private bool IsTaskRunning(Task task)
        {
            return (task != null && !task.IsCanceled && !task.IsCompleted && !task.IsFaulted);
        }


        private Task ProcessItemsAsync()
        {
            // In all-printers mode this may refresh the dictionary first, so items go to the
            // newest destination list.
            UpdateOutdatedPrintDestinationInfos ();
            List<PrintDestination> printDestinations = new List<PrintDestination>();
            foreach (var printerInfo in printDestinationInfos.Values)
            {
                // Only enabled destinations whose last availability check allows it are sent to
                // the backend, so the backend never returns items for the others.
                if (printerInfo.IsEnabled && printerInfo.MayBeAvailable())
                {
                    printDestinations.Add (printerInfo.PrintDestination);
                }
            }
            var taskList = new List<Task>();
            if (printDestinations.Count > 0)
            {
                // Called only when at least one destination qualifies. With none, the method
                // returns an already completed task.
                var items = itemRetriever.GetAvailablePrintItems (printDestinations);

                // Sorting before queueing gives each destination its items oldest first, because
                // items are appended to PendingItems in this order.
                items.Sort(CompareItemsByID);

                foreach (var item in items)
                {
                    var printerPath = item.Printer.UNCPath;
                    // Each returned item's printer must be a key of the dictionary. A missing key
                    // throws, which ends the round in Start's catch.
                    var printDestInfo = printDestinationInfos[printerPath];

                    log.DebugFormat("Adding print item '{0}' to print destination {1}", item.ID.ID, printDestInfo.PrintDestination.UNCPath);
                    printDestInfo.PendingItems.Add(item);
                }
                foreach (var printDestInfo in printDestinationInfos.Values)
                {
                    // A finished task, including a faulted one, is dropped so a new task can pick
                    // up the items still pending.
                    if (printDestInfo.RunningTask != null && !IsTaskRunning(printDestInfo.RunningTask))
                    {
                        printDestInfo.RunningTask = null;
                    }
                    // Keeps one task per destination, so a destination's items are printed one
                    // after another in queue order.
                    if (printDestInfo.RunningTask == null && printDestInfo.PendingItems.Count > 0)
                    {
                        log.DebugFormat("Starting task for processing items, print destination {0}", printDestInfo.PrintDestination.UNCPath);
                        printDestInfo.RunningTask = ProcessItemsForPrinterAsync(printDestInfo);
                        taskList.Add(printDestInfo.RunningTask);
                    }
                }
            }
            // Holds only the tasks started in this round.
            return Task.WhenAll(taskList);
        }

        /// <summary>
        /// Orders by creation date, then by sequence. For example, two items with the same date and
        /// sequences 3 and 7 sort as 3 then 7.
        /// </summary>
        private int CompareItemsByID(PrintItem x, PrintItem y)
        {
            try
            {
                LNItemID xid = new LNItemID(x.ID), yid = new LNItemID(y.ID);
                if (xid.creationdate == yid.creationdate)
                {
                    return xid.sequence.CompareTo(yid.sequence);
                }
                else
                {
                    return xid.creationdate.CompareTo(yid.creationdate);
                }
            }
            catch
            {
            }
            return x.ID.ID.CompareTo(y.ID.ID);
        }

        private async Task ProcessItemsForPrinterAsync(PrintDestinationInfo printerInfo)
        {
            // Items stay in PendingItems while they are processed, so the head of the list is the
            // current item.
            var item = GetNextPrintItem(printerInfo);
            while (item != null)
            {
                // If this throws, the item stays at the head and the task faults. The next round
                // clears the task and starts again with the same item.
                await DownloadAndPrintItemAsync(item);
                // Removed whatever the outcome, including when the status change was refused, so a
                // refused item is not retried from this queue.
                printerInfo.PendingItems.Remove(item);
                item = GetNextPrintItem(printerInfo);
            }
        }

        /// <summary>
        /// Returns null for an empty queue, which ends ProcessItemsForPrinterAsync's loop.
        /// </summary>
        private PrintItem GetNextPrintItem(PrintDestinationInfo printDestinationInfo)
        {
            PrintItem retItem = null;
            if (printDestinationInfo.PendingItems.Count > 0)
            {
                retItem = printDestinationInfo.PendingItems[0];
            }
            return retItem;
        }

        /// <summary>
        /// Setting InProgress first claims the item. If the backend refuses, nothing is downloaded
        /// or printed and the status is left as it is.
        /// </summary>
        private async Task DownloadAndPrintItemAsync(PrintItem item)
        {
            log.DebugFormat("Start 'DownloadAndPrintItem' for item '{0}'", item.ID.ID);

            var success = itemRetriever.ChangeItemStatus (item.ID, ItemStatus.InProgress, null);
            if (success)
            {
                // Null means the download produced no content. That case is reported to the
                // backend as Failed with a fixed message.
                var printItem = await DownloadItemAsync(item.ID);
                if (printItem != null)
                {
                    // Printers come from a shared pool keyed on the item's printer and this
                    // connection's configuration.
                    var printer = PrintItemPrinterPool.Instance.GetItemPrinter(printItem.Printer, connectionConfiguration);
                    var printResult = await printer.PrintAsync (printItem);
                    // Each print ends with exactly one final status: Done, or Failed with the
                    // printer's error message.
                    if (printResult.Success)
                    {
                        log.DebugFormat("Successfully processed item {0}", item.ID.ID);
                        itemRetriever.ChangeItemStatus(item.ID, ItemStatus.Done, null);
                    }
                    else
                    {
                        log.ErrorFormat("Failed to process item {0}, error code = {1}, message = {2}", item.ID.ID, printResult.ErrorCode, printResult.ErrorMessage);
                        itemRetriever.ChangeItemStatus(item.ID, ItemStatus.Failed, printResult.ErrorMessage);
                    }
                }
                else
                {
                    log.ErrorFormat("Could not download contents for item {0}", item.ID.ID);
                    itemRetriever.ChangeItemStatus(item.ID, ItemStatus.Failed, "Downloading item contents failed.");
                }
            }
            else
            {
                log.DebugFormat("Canceling 'DownloadAndPrintItem' for item '{0}' (status could not be set to 'in.progress')", item.ID.ID);
            }
        }

        private Task<PrintItem> DownloadItemAsync(PrintItemID itemID)
        {
            // Runs the synchronous DownloadPrintItem on the thread pool, so the calling loop is
            // not blocked while it waits.
            return Task.Factory.StartNew(() =>
            {
                return itemRetriever.DownloadPrintItem(itemID);
            });
        }

        private Task SleepAsync()
        {
            // Called before every sleep unless keepOpen is set, so the retriever gets a chance to
            // go idle between rounds.
            if (!keepOpen)
            {
                itemRetriever.AgentInactive();
            }
            log.DebugFormat("Starting to sleep for {0} ms", sleepMillis);
            // Takes the value read once in Initialize, so every round of one agent waits the same
            // time.
            return Task.Delay(sleepMillis);
        }


        /// <summary>
        /// Passes straight through to the retriever, which is null for a disabled connection; call
        /// this only on enabled connections.
        /// </summary>
        internal List<PrintDestination> GetAvailablePrintDestinations()
        {
            return itemRetriever.GetAvailablePrintDestinations();
        }


        private void UpdateAllPrintDestinationInfos()
        {
            var printDestinations = itemRetriever.GetAvailablePrintDestinations();
            // Set before the dictionary changes, so the next refresh is due
            // updatePrinterListInterval seconds after this fetch even if the rest of the update
            // throws.
            lastPrinterListUpdate = DateTime.Now;
            List<string> uncPaths = new List<string> (printDestinations.Count);
            foreach (var printDestination in printDestinations)
            {
                var uncPath = printDestination.UNCPath;
                uncPaths.Add (uncPath);
                if (!printDestinationInfos.ContainsKey(uncPath))
                {
                    // Existing entries are kept, which preserves their pending items and running
                    // tasks. New ones start enabled when handleAllPrinters is true.
                    printDestinationInfos.Add(uncPath, new PrintDestinationInfo (printDestination, handleAllPrinters));
                }
            }
            {
                // Keys are gathered first and removed afterwards, because the dictionary cannot be
                // changed while it is being enumerated. Configured destinations missing from the
                // backend list are removed here too, until UpdateConfiguredPrintDestinationInfos
                // adds them back.
                List<string> removedUncPaths = new List<string>();
                foreach (var uncPath in printDestinationInfos.Keys)
                {
                    if (!uncPaths.Contains (uncPath))
                    {
                        removedUncPaths.Add (uncPath);
                    }
                }
                foreach (var uncPath in removedUncPaths)
                {
                    printDestinationInfos.Remove (uncPath);
                }
            }
        }

        private void UpdateConfiguredPrintDestinationInfos()
        {
            // Only printer and fileShare children that have a path attribute are used; the element
            // name decides whether the destination is a printer.
            var printDestinationElements = connectionConfiguration.SelectNodes("./printer[@path] | ./fileShare[@path]");
            foreach (XmlNode printDestElement in printDestinationElements)
            {
                var enabled = ((XmlElement)printDestElement).GetAttribute(Constants.ATTR_ENABLED);
                // GetAttribute gives an empty string when the attribute is missing, so a
                // destination is enabled unless its enabled attribute says "false" (any case).
                var isEnabled = enabled == null || !enabled.Equals(bool.FalseString, StringComparison.InvariantCultureIgnoreCase);
                var path = ((XmlElement) printDestElement).GetAttribute(Constants.ATTR_PATH);
                var isPrinter = printDestElement.Name.Equals(Constants.TAG_PRINTER);

                if (!printDestinationInfos.ContainsKey (path))
                {
                    // New destinations come from the shared PrintDestinationCache, so agents that
                    // use the same path get the same cached destination.
                    printDestinationInfos.Add(path, 
                        new PrintDestinationInfo(PrintDestinationCache.Instance.GetPrintDestination(path, isPrinter), isEnabled));
                }
                else
                {
                    // Only the flag changes for a known path, which keeps its pending items and
                    // running task.
                    printDestinationInfos[path].IsEnabled = isEnabled;
                }
            }
        }

        private void UpdateOutdatedPrintDestinationInfos()
        {
            if (handleAllPrinters)
            {
                // With the default of 300, a fetch at 10:00:00 makes the list due again once more
                // than 300 seconds have passed, in the first round after 10:05:00.
                if ((DateTime.Now - lastPrinterListUpdate).TotalSeconds > updatePrinterListInterval)
                {
                    log.Debug("Start periodical update of available print destinations from the backend");
                    UpdateAllPrintDestinationInfos();
                    // Runs after the full refresh so that configured destinations removed there
                    // are added back.
                    UpdateConfiguredPrintDestinationInfos();
                    log.Debug("End periodical update of available print destinations from the backend");
                }
            }
        }

        private Task UpdateAvailabilitiesAsync()
        {
            if (!updateAvailabilityTaskRunning)
            {
                updateAvailabilityTaskRunning = true;
                // The destinations are copied here, on the loop's side, because the loop may
                // refresh the dictionary while the check below still runs.
                var infos = printDestinationInfos.Values.ToList();
                return Task.Run(() =>
                {
                    try
                    {
                        // Any exception ends this pass silently. The flag is still reset, so the
                        // next iteration tries again.
                        foreach (var pd in infos)
                        {
                            // Disabled destinations are skipped; MayBeAvailable then relies on
                            // whatever their destination object last recorded.
                            if (pd.IsEnabled)
                            {
                                log.DebugFormat("Checking availability of {0} {1}", pd.PrintDestination.GetType().Name, pd.PrintDestination.UNCPath);
                                var available = pd.PrintDestination.IsAvailable();
                                if (available)
                                {
                                    log.DebugFormat("{0} {1} is available", pd.PrintDestination.GetType().Name, pd.PrintDestination.UNCPath);
                                }
                                else
                                {
                                    log.WarnFormat("{0} {1} is not available", pd.PrintDestination.GetType().Name, pd.PrintDestination.UNCPath);
                                }
                            }
                        }
                    }
                    catch
                    {
                    }
                    finally
                    {
                        updateAvailabilityTaskRunning = false;
                    }
                });
            }
            // Null while the previous check still runs. The caller never awaits availability
            // checks; results reach ProcessItemsAsync only through MayBeAvailable.
            return null;
        }


        private void SanityCheckTransferFolders()
        {
            foreach (var folder in transferFolders.Values)
            {
                // Only enabled folders are checked. A failed check disables the folder for the
                // rest of this run.
                if (folder.IsEnabled && !AllFoldersPresent(folder))
                {
                    log.ErrorFormat("Sanity check: Disabling {0} '{1}' due to incorrect configuration", folder.GetType().Name, folder.Name);
                    folder.IsEnabled = false;
                }
            }
        }

        /// <summary>
        /// A folder type other than download or upload never passes.
        /// </summary>
        private bool AllFoldersPresent(TransferFolder folder)
        {
            if (folder is DownloadFolder)
            {
                // Downloads need an existing remote source; a missing local target is created, and
                // so is a missing remote archive when archiving is on. The && stops at the first
                // missing folder, so nothing after it is created.
                return RemoteFolderPresent(folder.SourceFolder, false) &&
                       LocalFolderPresent(folder.TargetFolder, true) &&
                       (!folder.DoArchive || RemoteFolderPresent(folder.ArchiveFolder, true));
            }
            else if (folder is UploadFolder)
            {
                // Mirror of the download case: an existing local source, a remote target created
                // if missing, and a local archive created if archiving is on.
                return (LocalFolderPresent(folder.SourceFolder, false) &&
                        RemoteFolderPresent(folder.TargetFolder, true) &&
                        (!folder.DoArchive || LocalFolderPresent(folder.ArchiveFolder, true)));
            }
            return false;
        }

        private bool RemoteFolderPresent(string folderPath, bool createIfMissing)
        {
            // Remote backend calls, may throw exceptions:
            try
            {
                // The first argument is passed as null for every check.
                var folderStatus = this.fileTransferHandler.CheckFolder(null, folderPath);
                if (folderStatus.Exists)
                {
                    return true;
                }
                if (createIfMissing)
                {
                    // The result of the create call is returned as is. A folder that exists
                    // neither before nor after, with createIfMissing false, gives false.
                    return this.fileTransferHandler.CreateFolder(null, folderPath);
                }
            }
            catch (Exception x)
            {
                log.Error("Failed to check remote folder", x);
            }
            return false;
        }

        private bool LocalFolderPresent(string folderPath, bool createIfMissing)
        {
            // A path that exists as a file, not a directory, counts as missing.
            if (Directory.Exists(folderPath))
            {
                log.DebugFormat("Local folder '{0}' is present", folderPath);
                return true;
            }
            if (createIfMissing)
            {
                try
                {
                    // Also creates any missing parent directories.
                    Directory.CreateDirectory(folderPath);
                    log.DebugFormat("Local folder '{0}' was created", folderPath);
                    return true;
                }
                catch (Exception x)
                {
                    log.Error("Local folder creation failed", x);
                    return false;
                }
            }
            else
            {
                log.ErrorFormat("Local folder '{0}' is missing", folderPath);
                return false;
            }
        }

        private Task ProcessTransferFoldersAsync()
        {
            // Null rather than a completed task; Start leaves nulls out before awaiting.
            if (fileTransferSupportMissingInLN)
            {
                return null;
            }
            // Every enabled folder gets its own task, so folders are processed in parallel,
            // downloads and uploads alike.
            var taskList = new List<Task>();
            foreach (var folder in transferFolders.Values.OfType<DownloadFolder>())
            {
                if (folder.IsEnabled)
                {
                    taskList.Add(ProcessDownloadFolderAsync(folder));
                }
            }
            foreach (var folder in transferFolders.Values.OfType<UploadFolder>())
            {
                if (folder.IsEnabled)
                {
                    taskList.Add(ProcessUploadFolderAsync(folder));
                }
            }
            return Task.WhenAll(taskList);
        }

        private Task ProcessDownloadFolderAsync(DownloadFolder folder)
        {
            return Task.Run (() =>
            {
                try
                {
                    // Failing to list the remote files ends this folder's pass. Any exception
                    // other than LibraryUnavailableException faults the task and is logged by
                    // Start's catch.
                    var fileList = fileTransferHandler.GetFilesForDownload(folder);
                    foreach (var file in fileList)
                    {
                        try
                        {
                            // One failed file does not stop the others.
                            fileTransferHandler.DownloadFile(folder, file);
                        }
                        catch (Exception x)
                        {
                            log.ErrorFormat("Download failed: {0}", x.Message);
                        }
                    }
                }
                catch (LibraryUnavailableException)
                {
                    log.Error("The LN library for File Transfer is missing. Folder synchronization will not be attempted until the service is reloaded.");
                    // Written from a thread-pool task and read by the loop in the next round.
                    fileTransferSupportMissingInLN = true;
                }
            });
        }

        private Task ProcessUploadFolderAsync(UploadFolder folder)
        {
            return Task.Run(() =>
            {
                // Files are chosen once at the start of the pass; files added later wait for the
                // next round.
                var fileList = GetLocalFilesForUpload(folder);
                foreach (var file in fileList)
                {
                    try
                    {
                        // The relative path is what the handler receives and where the archived
                        // copy goes. For example, C:\Up\a\b.txt under C:\Up becomes a\b.txt.
                        var relativePath = MakePathRelative(file, folder.SourceFolder);
                        fileTransferHandler.UploadFile(folder, relativePath);

                        // Reached only if the upload did not throw, so a failed upload leaves the
                        // local file to be retried next round.
                        MoveLocalFileToArchive (folder, relativePath);
                    }
                    catch (Exception x)
                    {
                        log.ErrorFormat("Upload failed: {0}", x.Message);
                    }
                }
            });
        }

        private string MakePathRelative(string fullFilePath, string parentFolder)
        {
            // A trailing separator of the configured folder is dropped, so the one skipped below
            // is always the separator after the folder.
            var folder = Path.GetFullPath(parentFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var path = Path.GetFullPath(fullFilePath);

            if (path.StartsWith(folder, StringComparison.OrdinalIgnoreCase))
            {
                // Skips the parent folder and the separator that follows it, so "C:\Up\a\b.txt"
                // under "C:\Up" or "C:\Up\" becomes "a\b.txt". If the file path only matches the
                // parent as a prefix with no separator after it, the first character of the
                // remainder is dropped.
                path = path.Substring(folder.Length + 1);
            }

            return path;
        }

        private List<String> GetLocalFilesForUpload(UploadFolder folder)
        {
            log.DebugFormat("Retrieving files in upload folder '{0}'", folder.Name);
            var fileList = new List<string>();
            // The full paths are resolved here, and the archive's trailing separator dropped, so
            // the prefix and equality checks in AddFilesToListRecursively compare paths of the
            // same form.
            var folderPath = Path.GetFullPath(folder.SourceFolder);
            var archivePath = folder.ArchiveFolder;
            if (!string.IsNullOrEmpty(archivePath))
            {
                archivePath = Path.GetFullPath(folder.ArchiveFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            }
            AddFilesToListRecursively(folderPath, archivePath, fileList);
            log.DebugFormat("Found {0} files in upload folder '{1}'", fileList.Count, folder.Name);
            return fileList;
        }

        private void AddFilesToListRecursively(string parentFolder, string archiveFolder, List<string> fileList)
        {
            // With no archive, or an archive outside this folder, the whole tree is listed in one
            // call. Otherwise the tree is walked level by level so that the archive subtree can be
            // skipped.
            if (archiveFolder == null || !archiveFolder.StartsWith(parentFolder, StringComparison.InvariantCultureIgnoreCase))
            {
                try
                {
                    // A failed enumeration is logged and leaves the list as it was; the upload
                    // pass just has fewer or no files.
                    var files = Directory.EnumerateFiles(parentFolder, "*", SearchOption.AllDirectories);
                    foreach (var file in files)
                    {
                        if (!FileHasForbiddenExtension(file) && !FileLockedForWriting (file))
                        {
                            fileList.Add(file);
                        }
                    }
                }
                catch (Exception x)
                {
                    log.ErrorFormat("Listing files in folder '{0}' failed: {1}", parentFolder, x.Message);
                }
            }
            else
            {
                // The prefix test above is plain text. With source C:\Up and archive
                // C:\Up\Archive, the walk lists C:\Up's own files, lists C:\Up\x in full, and
                // stops at C:\Up\Archive here.
                if (parentFolder.Equals(archiveFolder, StringComparison.InvariantCultureIgnoreCase))
                {
                    // Exclude archive folder
                    return;
                }
                try
                {
                    // Only the files directly in this folder; subfolders are handled by the
                    // recursion below.
                    var files = Directory.EnumerateFiles(parentFolder);
                    foreach (var file in files)
                    {
                        if (!FileHasForbiddenExtension(file) && !FileLockedForWriting (file))
                        {
                            fileList.Add(file);
                        }
                    }
                }
                catch (Exception x)
                {
                    log.ErrorFormat("Listing files in folder '{0}' failed: {1}", parentFolder, x.Message);
                }
                try
                {
                    // Each child is checked again: one that does not contain the archive is listed
                    // with all its subfolders in one call.
                    var childFolders = Directory.EnumerateDirectories(parentFolder);
                    foreach (var childFolder in childFolders)
                    {
                        AddFilesToListRecursively(childFolder, archiveFolder, fileList);
                    }
                }
                catch (Exception x)
                {
                    log.ErrorFormat("Listing subfolders in folder '{0}' failed: {1}", parentFolder, x.Message);
                }
            }
        }

        private bool FileLockedForWriting (string file)
        {
            try
            {
                // Opening for exclusive append fails while another handle is open. Read-only or
                // access-denied files also fail here, so they are treated as locked and skipped.
                using (File.Open (file, FileMode.Append, FileAccess.Write, System.IO.FileShare.None))
                {
                    // File is not locked by another process, if reached here
                    return false;
                }
            }
            catch (Exception)
            {
                // File is used by someone else, do nothing
                log.DebugFormat("File '{0}' will not be processed (Opened by another process)", file);
                return true;
            }
        }

        private bool FileHasForbiddenExtension (string file)
        {
            // Only the last extension counts: "report.exe.txt" gives ".txt" and is allowed, while
            // "setup.EXE" matches.
            var ext = Path.GetExtension (file);
            if (!String.IsNullOrEmpty (ext) && executableFileExtensions.IsMatch (ext))
            {
                log.DebugFormat("File '{0}' will not be processed (Forbidden file extension)", file);
                return true;
            }
            return false;
        }


        /// <summary>
        /// Case-insensitive and anchored to the whole extension; "vb.*" covers every extension
        /// starting with ".vb", such as ".vb" and ".vbs".
        /// </summary>
        private static Regex executableFileExtensions = new Regex (@"^\.(aspx|bat|cmd|cpl|dll|exe|jar|jsp|msc|msi|php|ps1|scr|vb.*)$", RegexOptions.IgnoreCase);

        private void MoveLocalFileToArchive(UploadFolder folder, string filePath)
        {
            // filePath is relative, so the source file and its archived copy keep the same
            // subfolder layout.
            var localFile = Path.Combine(folder.SourceFolder, filePath);

            if (folder.DoArchive)
            {
                log.DebugFormat("Archiving file '{0}' in upload folder '{1}'", filePath, folder.Name);
                var archiveFile = Path.Combine(folder.ArchiveFolder, filePath);
                try
                {
                    // Create target folder (if not present)
                    var targetFolder = Path.GetDirectoryName(archiveFile);
                    // Does nothing when the folder already exists, so archiving into nested
                    // subfolders works the first time.
                    Directory.CreateDirectory(targetFolder);
                    // May throw overwrite exception, if file from same archive already exists
                    File.Move(localFile, archiveFile);
                }
                catch (Exception x)
                {
                    // Deleting and retrying happens only when an archived copy with the same path
                    // already exists, so the newer file replaces the older one. Other failures are
                    // logged, and the file stays in the source folder.
                    if (File.Exists(archiveFile))
                    {
                        try
                        {
                            File.Delete(archiveFile);
                            File.Move(localFile, archiveFile);
                            log.DebugFormat("Second attempt to archive file '{0}' succeeded", filePath);
                        }
                        catch (Exception xx)
                        {
                            log.ErrorFormat("Second attempt to archive file also failed: {0}", xx.Message);
                        }
                    }
                    else
                    {
                        log.ErrorFormat("Failed to archive file '{0}' in upload folder '{1}': {2}", filePath, folder.Name, x.Message);
                    }
                }
            }
            else
            {
                log.DebugFormat("Deleting file '{0}' in upload folder '{1}'", filePath, folder.Name);
                try
                {
                    // Without archiving, a successfully uploaded file is removed. If the delete
                    // fails, the file stays and is uploaded again next round.
                    File.Delete(localFile);
                }
                catch (Exception x)
                {
                    log.ErrorFormat("Failed to delete file '{0}' in upload folder '{1}': {2}", filePath, folder.Name, x.Message);
                }
            }
        }


        #region IDisposable implementation

        public void Dispose()
        {
            Dispose(true);
            // Nothing is left for a finalizer to do after explicit disposal.
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose (bool disposing)
        {
            if (disposed)
            {
                return;
            }
            if (disposing)
            {
                if (fileTransferHandler != null)
                {
                    // Only the transfer handler is released; setting it to null keeps a second
                    // dispose path from reaching it.
                    fileTransferHandler.Dispose ();
                    fileTransferHandler = null;
                }
            }
            disposed = true;
        }

        #endregion
    }
}
