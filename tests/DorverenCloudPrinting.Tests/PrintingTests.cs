/*
 * Drives the printing pipeline end to end against a TestServer. A connection XML element
 * configures a ConnectionAgent or an LNPrintItemRetriever. Items dropped in the server's queue
 * folders are fetched and printed into per-printer spool folders, and their status is reported
 * back as status files. Run starts an agent for one connection and stops it once a condition holds
 * or the timeout passes; NewPrinter and Jobs give each test a fresh printer and read its spooled
 * jobs in file name order. Other tests reach printers and file shares directly through
 * PrintItemPrinterPool, use an HttpListener that cuts a download short, and plug in a
 * RecordingRetriever by type name.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using Adapter4Erp.impl.util.encryption;
using Dorveren.Cloud.Printing;
using Dorveren.Cloud.Printing.LN;
using Dorveren.Cloud.Printing.Utils;
using Xunit;

namespace DorverenCloudPrinting.Tests
{
    public class PrintingTests
    {
        /// <summary>
        /// Runs the connection's agent until the condition holds.
        /// </summary>
        public static void Run(XmlElement connection, Func<bool> until, int seconds = 30)
        {
            // The agent is named after the connection's name attribute. Stop and Dispose run in
            // finally, so a failed wait doesn't leave the agent polling during later tests.
            var agent = new ConnectionAgent(connection.GetAttribute("name"), connection);
            agent.Start();
            try
            {
                Assert.True(TestServer.WaitFor(until, seconds));
            }
            finally
            {
                agent.Stop();
                agent.Dispose();
            }
        }

        /// <summary>
        /// A printer \\printserver\q... with its spool folder.
        /// </summary>
        public static string NewPrinter(out string spoolFolder)
        {
            // Eight hex characters of a new GUID give each test its own queue name, so tests never
            // share spool folders.
            string queue = "q" + Guid.NewGuid().ToString("N").Substring(0, 8);
            // The folder is created before use; jobs printed to the returned path are read from
            // here through Jobs.
            spoolFolder = Directory.CreateDirectory(Path.Combine(TestServer.Spool, "printserver", queue)).FullName;
            return @"\\printserver\" + queue;
        }

        private static string[] Jobs(string spoolFolder)
        {
            // Jobs are sorted by file name, so the order assertions rely on spool file names
            // sorting in the order the jobs were written.
            return Directory.GetFiles(spoolFolder, "*.prn").OrderBy(f => f).Select(File.ReadAllText).ToArray();
        }

        [Fact]
        public void ItemsArePrintedOldestFirstAndMarkedDone()
        {
            using (var server = new TestServer())
            {
                string spool;
                string printer = NewPrinter(out spool);
                // AddPrinters returns the server-side queue folder of each printer; files written
                // there become print items.
                string queue = server.AddPrinters(printer)[0];
                XmlElement connection = server.Connection("<printer path='" + printer + "'/>");
                var retriever = new LNPrintItemRetriever { Configuration = connection };
                var printers = new List<PrintDestination> { PrintDestinationCache.Instance.GetPrintDestination(printer) };

                // a.txt gets the older id; once its file time is newer, the server lists it last
                string first = Path.Combine(queue, "a.txt"), second = Path.Combine(queue, "b.txt");
                File.WriteAllText(first, "first");
                File.SetLastWriteTimeUtc(first, DateTime.UtcNow.AddMinutes(-10));
                // With only a.txt present, the retriever reports exactly one item.
                Assert.Single(retriever.GetAvailablePrintItems(printers));
                File.WriteAllText(second, "second");
                List<PrintItem> items = retriever.GetAvailablePrintItems(printers);
                Assert.Equal(2, items.Count);
                // After this the jobs can land as first, second only if the agent orders items by
                // id and not by the server's listing.
                File.SetLastWriteTimeUtc(first, DateTime.UtcNow.AddMinutes(10));
                // the agent's retriever shares the connection's handler, which stays open
                retriever.Dispose();

                // The agent runs until the later item is done; the earlier one must be done by
                // then too.
                Run(connection, () => server.Status(second).Contains("status=done"));
                Assert.Contains("status=done", server.Status(first));
                Assert.Equal(new[] { "first", "second" }, Jobs(spool));
                // an item runs once: LN refuses in.progress for an item that is no longer new
                Assert.False(new LNPrintItemRetriever { Configuration = connection }.ChangeItemStatus(items[0].ID, ItemStatus.InProgress));
                // an offline printer is unavailable also when another status flag is set
                File.WriteAllText(Path.Combine(spool, "status"), "Offline, PaperOut");
                Assert.False(printers[0].IsAvailable());
            }
        }

        [Fact]
        public void ItemsComeAsContentWhenTheFileTransferFails()
        {
            using (var server = new TestServer())
            {
                string spool;
                string printer = NewPrinter(out spool);
                File.WriteAllText(Path.Combine(server.AddPrinters(printer)[0], "item.txt"), "as content");
                // Replacing the download folder with a plain file of the same name makes the file
                // transfer fail, so the contents have to come another way.
                Directory.Delete(Path.Combine(server.Data, "download"));
                File.WriteAllText(Path.Combine(server.Data, "download"), "no download area");

                // The agent stops as soon as one job is spooled; the next line checks that its
                // text is the item's contents.
                Run(server.Connection("<printer path='" + printer + "'/>"), () => Jobs(spool).Length == 1);
                Assert.Equal(new[] { "as content" }, Jobs(spool));
            }
        }

        [Fact]
        public void ADownloadCutOffMidwayIsFetchedAgainFromTheStart()
        {
            // an LN web service whose first download breaks off after a few bytes
            var listener = new HttpListener();
            // The listener plays the web service on a free port: connect answers with an lnuser,
            // and file_download breaks the first time it is called.
            string url = "http://127.0.0.1:" + TestServer.FreePort() + "/";
            listener.Prefixes.Add(url);
            listener.Start();
            int downloads = 0;
            Task.Run(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context = listener.GetContext();
                    string method = context.Request.QueryString["method"];
                    // Only the very first file_download is cut. downloads counts every download
                    // request, so it reaches 2 when the retry succeeds.
                    bool cut = method == "file_download" && downloads++ == 0;
                    byte[] body = Encoding.UTF8.GetBytes(method == "connect" ? "<ConnectResponse><lnuser>lnuser</lnuser></ConnectResponse>" : cut ? "stale" : "fresh");
                    // The cut reply announces 100 bytes but sends only the 5 bytes of stale before
                    // Abort, so the client sees a truncated body rather than a short complete one.
                    context.Response.ContentLength64 = cut ? 100 : body.Length;
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.OutputStream.Flush();
                    if (cut)
                    {
                        context.Response.Abort();
                    }
                    else
                    {
                        context.Response.Close();
                    }
                }
            });
            try
            {
                var connection = new LNConnection(new LNConnectionParameters("Basic", url, "LN", TestServer.User,
                    PasswordEncryption.getEncryptionPassword(TestServer.Password), null, null, "cut"));
                connection.OpenConnectionAsync().Wait();
                // The body must be fresh, not stale followed by more bytes, which shows the retry
                // restarts from the first byte instead of appending.
                Assert.Equal("fresh", new StreamReader(connection.DownloadFromServerAsync("item.txt").Result).ReadToEnd());
                Assert.Equal(2, downloads);
            }
            finally
            {
                // Closed in finally so the port is released even when an assertion fails.
                listener.Close();
            }
        }

        [Fact]
        public void AllPrintersComeFromLNAndConfiguredEntriesOverrideThem()
        {
            using (var server = new TestServer())
            {
                string spoolOn, spoolOff;
                // Three destinations are registered on the server, each with one item: an enabled
                // printer, a printer disabled by configuration, and a local folder share.
                string on = NewPrinter(out spoolOn), off = NewPrinter(out spoolOff);
                string share = TestServer.NewFolder("share");
                string[] queues = server.AddPrinters(on, off, share);
                foreach (string queue in queues)
                {
                    File.WriteAllText(Path.Combine(queue, "item.txt"), "all");
                }

                // allPrinters='true' takes the printer list from the server, while the configured
                // entry for off overrides that listing with enabled='false'.
                Run(server.Connection("<printer path='" + off + "' enabled='false'/>", "allPrinters='true'"),
                    () => server.Status(Path.Combine(queues[0], "item.txt")).Contains("status=done"));
                // LN is never asked for the items of the disabled printer, nor of the share: only
                // UNC paths are taken from LN
                Assert.False(File.Exists(Path.Combine(queues[1], "item.txt.status")));
                Assert.False(File.Exists(Path.Combine(queues[2], "item.txt.status")));
                // The disabled printer gets no job.
                Assert.Empty(Jobs(spoolOff));
            }
        }

        private static PrintItem Item(PrintDestination destination, string name, string content)
        {
            // Every item shares the fixed id 1:1; only the destination, name and contents vary
            // between deliveries.
            return new PrintItem
            {
                ID = new PrintItemID("1:1"),
                Printer = destination,
                Filename = name,
                Contents = new MemoryStream(Encoding.UTF8.GetBytes(content))
            };
        }

        private static PrintResult Deliver(string share, string attributes, string name, string content)
        {
            var config = new XmlDocument();
            // The attributes are spliced into the fileShare element as given. The path sits in
            // double quotes, so a path with an apostrophe stays valid XML.
            config.LoadXml("<connection><fileShare path=\"" + share + "\" " + attributes + "/></connection>");
            PrintDestination destination = PrintDestinationCache.Instance.GetPrintDestination(share, false);
            // The pool picks the printer for the destination and reads the fileShare settings from
            // the connection element.
            IPrintItemPrinter printer = PrintItemPrinterPool.Instance.GetItemPrinter(destination, config.DocumentElement);
            // Blocks on the async print and returns its result, so callers can assert on Success.
            return printer.PrintAsync(Item(destination, name, content)).Result;
        }

        [Fact]
        public void FileSharesNumberNewNamesUnlessOverwriting()
        {
            // a share path may hold an apostrophe
            string numbered = TestServer.NewFolder("share"), overwritten = Path.Combine(TestServer.NewFolder("share"), "owner's");
            foreach (string share in new[] { numbered, overwritten })
            {
                Directory.CreateDirectory(share);
                File.WriteAllText(Path.Combine(share, "doc.txt"), "old");
            }

            // Two deliveries of doc.txt into a share that already holds doc.txt give doc (1).txt
            // and then doc (2).txt, leaving the original alone; with overwriteExisting the old
            // file is replaced.
            Assert.True(Deliver(numbered, "", "doc.txt", "new").Success);
            Assert.True(Deliver(numbered, "", "doc.txt", "newer").Success);
            Assert.True(Deliver(overwritten, "overwriteExisting='true'", "doc.txt", "new").Success);

            Assert.Equal("old", File.ReadAllText(Path.Combine(numbered, "doc.txt")));
            Assert.Equal("new", File.ReadAllText(Path.Combine(numbered, "doc (1).txt")));
            Assert.Equal("newer", File.ReadAllText(Path.Combine(numbered, "doc (2).txt")));
            Assert.Equal("new", File.ReadAllText(Path.Combine(overwritten, "doc.txt")));
        }

        [Fact]
        public void FileShareCommandsRunOnTheDeliveredFile()
        {
            // the share path ends with '/' so that $file, share + "\" + name, reaches the command
            // here as a plain path
            string done = TestServer.NewFolder("share") + "/", failing = TestServer.NewFolder("share") + "/", empty = TestServer.NewFolder("share") + "/";
            string copies = TestServer.NewFolder("copies");
            // cp copies the delivered file into copies, and deleteFileAfterCommand removes the
            // delivered file once the command is done.
            string copy = "command='cp $file " + copies + "' deleteFileAfterCommand='true'";

            // An empty item counts as delivered, but it leaves no file in the share and no copy in
            // copies.
            Assert.True(Deliver(empty, copy, "empty.txt", "").Success);
            Assert.False(File.Exists(Path.Combine(empty, "empty.txt")));
            // The command runs after PrintAsync returns, so the delivery reports success even when
            // the command exits non-zero.
            Assert.True(Deliver(failing, "command='false $file'", "bad.txt", "bad").Success);
            Assert.True(Deliver(done, copy, "report.txt", "report").Success);

            // Waits for the command: after cp succeeds, the delivered file is deleted from the
            // share.
            Assert.True(TestServer.WaitFor(() => !File.Exists(Path.Combine(done, "report.txt"))));
            Assert.Equal("report", File.ReadAllText(Path.Combine(copies, "report.txt")));
            // A failed command leaves bad.txt in the share and also puts one under failures.
            Assert.True(TestServer.WaitFor(() => File.Exists(Path.Combine(failing, "failures", "bad.txt"))));
            Assert.True(File.Exists(Path.Combine(failing, "bad.txt")));
            Assert.False(File.Exists(Path.Combine(copies, "empty.txt")));
        }

        [Fact]
        public void ItemsThatCannotBeDeliveredAreMarkedFailedWithTheReason()
        {
            using (var server = new TestServer())
            {
                string share = TestServer.NewFolder("share");
                string item = Path.Combine(server.AddPrinters(share)[0], "taken.txt");
                File.WriteAllText(item, "content");
                // A folder with the item's file name blocks the overwrite, so publishing to the
                // share fails.
                Directory.CreateDirectory(Path.Combine(share, "taken.txt"));

                Run(server.Connection("<fileShare path='" + share + "' overwriteExisting='true'/>"), () => server.Status(item).Contains("status=failed"));
                // The failure reason sent back to the server names the share path.
                Assert.Contains("failureReason=Cannot publish to file share " + share, server.Status(item));
            }
        }

        [Fact]
        public void ACustomItemPrinterPrintsAndAnUnknownTypeFallsBackToTheQueue()
        {
            using (var server = new TestServer())
            {
                string customSpool, unknownSpool;
                string custom = NewPrinter(out customSpool), unknown = NewPrinter(out unknownSpool);
                string[] queues = server.AddPrinters(custom, unknown);
                File.WriteAllText(Path.Combine(queues[0], "custom.txt"), "dummy");
                File.WriteAllText(Path.Combine(queues[1], "unknown.txt"), "default");
                // start is set one second back, so output written during the run passes the
                // LastWriteTime check below.
                DateTime start = DateTime.Now.AddSeconds(-1);

                // The custom printer writes its output to the temp folder instead of spooling,
                // while the unknown itemPrinter type falls back to the printer queue.
                Run(server.Connection(
                    "<printer path='" + custom + "'><itemPrinter type='Dorveren.Cloud.Printing.Utils.DummyItemPrinter'/></printer>" +
                    "<printer path='" + unknown + "'><itemPrinter type='No.Such.Printer'/></printer>"),
                    () => server.Status(Path.Combine(queues[0], "custom.txt")).Contains("status=done") && Jobs(unknownSpool).Length == 1);
                Assert.Empty(Jobs(customSpool));
                // The matching temp file must be newer than start and hold the item's text, which
                // sets it apart from files left by earlier runs.
                Assert.Contains(new DirectoryInfo(Path.GetTempPath()).GetFiles("DorverenCloudPrinting_*.pdf"),
                    f => f.LastWriteTime >= start && File.ReadAllText(f.FullName) == "dummy");
            }
        }

        [Fact]
        public void ACustomRetrieverIsAskedForItemsAndAnUnknownTypeFallsBackToLN()
        {
            string printer = @"\\printserver\retrieved";
            var config = new XmlDocument();
            // The retriever is named by its assembly-qualified type. pollingInterval='1' keeps
            // rounds short, so the failing first round is soon followed by one that offers the
            // item.
            config.LoadXml("<connection name='custom' pollingInterval='1'><itemRetriever type='" + typeof(RecordingRetriever).AssemblyQualifiedName + "'/>" +
                "<printer path='" + printer + "'/></connection>");
            Directory.CreateDirectory(Path.Combine(TestServer.Spool, "printserver", "retrieved"));

            // Because DownloadPrintItem returns null, the agent marks 1:2 in progress and then
            // failed with the download reason, and both changes are recorded.
            Run(config.DocumentElement, () => RecordingRetriever.Changes.Contains("1:2 failed Downloading item contents failed."));
            Assert.Contains("1:2 in.progress ", RecordingRetriever.Changes);

            // With an unknown type name, the factory falls back to the LN retriever.
            config.DocumentElement.FirstChild.Attributes["type"].Value = "No.Such.Retriever";
            Assert.IsType<LNPrintItemRetriever>(PrintItemRetrieverFactory.Instance.CreateItemRetriever(config.DocumentElement));
        }

        /// <summary>
        /// Fails once, then offers one item whose download fails, and records the status changes.
        /// </summary>
        public class RecordingRetriever : IPrintItemRetriever
        {
            /// <summary>
            /// Static so that the test can read the changes made by the instance the factory
            /// creates from the type name.
            /// </summary>
            public static readonly ConcurrentQueue<string> Changes = new ConcurrentQueue<string>();
            /// <summary>
            /// failed makes only the first call throw; offered makes the single item appear only
            /// once.
            /// </summary>
            private bool offered, failed;

            public XmlNode Configuration { get; set; }

            public List<PrintItem> GetAvailablePrintItems<T>(List<T> printDestinations) where T : PrintDestination
            {
                // the first round fails, as with a server that can't be reached; polling goes on
                if (!failed)
                {
                    failed = true;
                    throw new InvalidOperationException("LN can't be reached");
                }
                var items = new List<PrintItem>();
                // The item is offered once, on the first destination, so it isn't picked up again
                // in later rounds.
                if (!offered && printDestinations.Count > 0)
                {
                    offered = true;
                    items.Add(new PrintItem { ID = new PrintItemID("1:2"), Printer = printDestinations[0] });
                }
                return items;
            }

            public List<PrintDestination> GetAvailablePrintDestinations()
            {
                return new List<PrintDestination>();
            }

            public void AgentInactive()
            {
            }

            public PrintItem DownloadPrintItem(PrintItemID id)
            {
                // Returning null makes every download fail, which the agent reports as a failed
                // status.
                return null;
            }

            public bool ChangeItemStatus(PrintItemID id, ItemStatus status, string failureReason = null)
            {
                // Recorded as id, status and reason separated by spaces. A null reason leaves an
                // empty last field, which the test matches as a trailing space.
                Changes.Enqueue(id + " " + status + " " + failureReason);
                return true;
            }
        }
    }
}
