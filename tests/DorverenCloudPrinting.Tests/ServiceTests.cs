/*
 * Tests the service host and its query service. The built service is copied to a temporary folder
 * and run under mono-service, the agent singleton is reloaded with a new configuration, and
 * QueryService is called directly for server, OAuth2 and local machine queries. Basic and OAuth2
 * build connection data for a TestServer; the OAuth2 variant passes client id, secret, endpoints
 * and service account keys in a single JSON string. Processes are stopped with the libc kill call
 * and /proc is scanned, so these tests need a Unix-like system.
 */
using System;
using System.Collections.Generic;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.ServiceModel;
using System.ServiceProcess;
using Adapter4Erp.impl.util.encryption;
using Dorveren.Cloud.Printing;
using Xunit;

namespace DorverenCloudPrinting.Tests
{
    public class ServiceTests
    {
        /// <summary>
        /// SIGTERM asks the service to stop, so it runs its normal shutdown and logs it.
        /// </summary>
        private const int SIGTERM = 15;

        [DllImport("libc")]
        private static extern int kill(int pid, int signal);

        /// <summary>
        /// The folder the service assembly was loaded from; its files are copied to run the
        /// service, and the reload test writes the agent's configuration here.
        /// </summary>
        private static readonly string Bin = Path.GetDirectoryName(new Uri(typeof(CloudPrintingService).Assembly.EscapedCodeBase).LocalPath);

        private static LNConnectionData Basic(TestServer server, string password = TestServer.Password)
        {
            // The password is passed in its encrypted form, as PasswordEncryption produces it.
            return new LNConnectionData("Basic", server.BaseUrl, "LN", TestServer.User, PasswordEncryption.getEncryptionPassword(password), null, null, "query");
        }

        private static LNConnectionData OAuth2(TestServer server, string tenant, string environment)
        {
            // Doubled braces escape the JSON braces in string.Format. {3} is used twice, so iu and
            // pu both point at the test server, with oauth/ appended to pu.
            string ionapi = string.Format("{{'ti':'{0}','ci':'{1}','cs':'{2}','iu':'{3}','pu':'{3}oauth/','oa':'authorization.oauth2'," +
                "'ot':'token.oauth2','or':'revoke_token.oauth2','saak':'{4}','sask':'{5}','ru':'http://localhost/callback'}}",
                tenant, TestServer.ClientId, TestServer.ClientSecret, server.BaseUrl, TestServer.User, TestServer.Password);
            // OAuth2 data has no URL, user or password of its own; all of it comes from the JSON
            // string.
            return new LNConnectionData("OAuth2", null, environment, null, null, null, ionapi, "oauth2");
        }

        [Fact]
        public void TheServiceStartsUnderMonoServicePrintsAnswersAndStops()
        {
            using (var server = new TestServer())
            {
                string spool;
                string printer = PrintingTests.NewPrinter(out spool);
                File.WriteAllText(Path.Combine(server.AddPrinters(printer)[0], "job.txt"), "from the service");

                string dir = TestServer.NewFolder("service");
                foreach (string file in Directory.GetFiles(Bin))
                {
                    File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
                }
                // The copied config's fixed endpoint address is rewritten to this free port, and
                // the client below connects there.
                string address = "http://127.0.0.1:" + TestServer.FreePort() + "/DorverenCloudPrinting/QueryService";
                string exeConfig = Path.Combine(dir, "DorverenCloudPrinting.exe.config");
                File.WriteAllText(exeConfig, File.ReadAllText(exeConfig).Replace("http://127.0.0.1:8733/DorverenCloudPrinting/QueryService", address));
                // The connection configuration is written next to the exe, in the service's
                // folder.
                File.WriteAllText(Path.Combine(dir, "CloudPrintingConfig.xml"), server.Connection("<printer path='" + printer + "'/>").OwnerDocument.OuterXml);

                var start = new ProcessStartInfo("mono-service", "--debug -l:" + Path.Combine(dir, "service.lock") + " -d:" + dir + " DorverenCloudPrinting.exe")
                {
                    UseShellExecute = false,
                    WorkingDirectory = dir
                };
                // MONO_IOMAP=all lets Mono resolve Windows-style path separators and letter case.
                start.EnvironmentVariables["MONO_IOMAP"] = "all";
                using (Process service = Process.Start(start))
                {
                    string log = Path.Combine(dir, "logs", "DorverenCloudPrinting.log");
                    try
                    {
                        // One spooled file shows that the service fetched and printed job.txt.
                        Assert.True(TestServer.WaitFor(() => Directory.GetFiles(spool).Length == 1));
                        Assert.Contains("Version: 1.0.0.0", File.ReadAllText(log));

                        var client = new ChannelFactory<IQueryService>(new BasicHttpBinding(), address).CreateChannel();
                        Assert.Equal(new List<string> { printer }, client.GetAvailablePrinters(Basic(server)));
                        Assert.True(client.CheckFolder(dir).IsWritable);
                    }
                    finally
                    {
                        // kill returns 0 once the signal is sent. It runs in finally, so the
                        // service is stopped even when an assertion fails.
                        Assert.Equal(0, kill(service.Id, SIGTERM));
                    }
                    // Allows up to 20 seconds for a clean shutdown, which the log line checked
                    // next confirms.
                    Assert.True(service.WaitForExit(20000));
                    Assert.Contains("Stopping CloudPrintingAgent completed", File.ReadAllText(log));
                }
            }
        }

        [Fact]
        public void ReloadRestartsTheAgentsWithTheChangedConfiguration()
        {
            using (var server = new TestServer())
            {
                string firstSpool, secondSpool;
                string first = PrintingTests.NewPrinter(out firstSpool), second = PrintingTests.NewPrinter(out secondSpool);
                string[] queues = server.AddPrinters(first, second);
                File.WriteAllText(Path.Combine(queues[0], "one.txt"), "one");
                File.WriteAllText(Path.Combine(queues[1], "two.txt"), "two");
                // The second write to this file, before Reload, switches the configuration to the
                // second printer only.
                string configFile = Path.Combine(Bin, "CloudPrintingConfig.xml");
                File.WriteAllText(configFile, server.Connection("<printer path='" + first + "'/>").OwnerDocument.OuterXml);

                CloudPrintingAgent agent = CloudPrintingAgent.Instance();
                agent.Start();
                try
                {
                    // Under the first configuration, only the first printer's job prints.
                    Assert.True(TestServer.WaitFor(() => Directory.GetFiles(firstSpool).Length == 1));
                    Assert.Empty(Directory.GetFiles(secondSpool));

                    File.WriteAllText(configFile, server.Connection("<printer path='" + second + "'/>").OwnerDocument.OuterXml);
                    // Reload restarts the agents from the rewritten file, so the second printer's
                    // job now prints.
                    agent.Reload();
                    Assert.True(TestServer.WaitFor(() => Directory.GetFiles(secondSpool).Length == 1));
                }
                finally
                {
                    agent.Stop();
                }
            }
        }

        [Fact]
        public void OAuth2ConnectionsGrantAndApplyTheEnvironmentOnlyToTheDefaultTenant()
        {
            // The server knows only the environment LN.
            using (var server = new TestServer(s => s.Environments.Add("LN")))
            {
                var service = new QueryService();
                // The first two tenants differ only in letter case, and both get the environment
                // applied: LN passes and OTHER is rejected. For TENANT_PRD the environment is not
                // applied, so OTHER passes.
                Assert.Null(service.TestConnection(OAuth2(server, "dorveren", "LN")));
                Assert.Equal("Unknown environment 'OTHER'", service.TestConnection(OAuth2(server, "DORVEREN", "OTHER")));
                Assert.Null(service.TestConnection(OAuth2(server, "TENANT_PRD", "OTHER")));

                string[] queues = server.AddPrinters(@"\\printserver\tenant");
                Assert.Equal(new List<string> { @"\\printserver\tenant" }, service.GetAvailablePrinters(OAuth2(server, "TENANT_PRD", null)));
                // A JSON string with only the URLs yields a message that lists ServiceUser and
                // ServiceKey first among the missing properties.
                Assert.StartsWith("Missing OAuth2 properties: ServiceUser, ServiceKey",
                    service.TestConnection(new LNConnectionData("OAuth2", null, null, null, null, null, "{'iu':'" + server.BaseUrl + "','pu':'" + server.BaseUrl + "'}", "none")));
            }
        }

        [Fact]
        public void QueryServiceAnswersForTheLNServer()
        {
            using (var server = new TestServer())
            {
                var service = new QueryService();
                // The non-UNC path on the server is left out of the printer list.
                server.AddPrinters(@"\\printserver\listed", "/tmp/not-a-printer");
                Assert.Equal(new List<string> { @"\\printserver\listed" }, service.GetAvailablePrinters(Basic(server)));
                Assert.Equal("Authentication failed (Invalid user name or password)", service.TestConnection(Basic(server, "wrong")));

                // A directory file with two print queues and one person. Only printQueue entries
                // are uploaded, each as UNC path, tab, description, with an empty description
                // where none is given.
                File.WriteAllText(TestServer.DirectoryFile,
                    "dn: CN=Office,OU=Printers,DC=corp,DC=example\nobjectCategory: printQueue\nuNCName: \\\\printserver\\office\ndescription: Office printer\n\n" +
                    "dn: CN=Lab,DC=lab,DC=example\nobjectCategory: printQueue\nuNCName: \\\\labserver\\lab\n\n" +
                    "dn: CN=Ann,DC=corp,DC=example\nobjectCategory: person\nuNCName: \\\\not\\a-printer\n");
                string message = "unchanged";
                // UploadPrinters reports through the ref message: null on success, the error text
                // on failure.
                service.UploadPrinters(Basic(server), ref message);
                Assert.Null(message);
                string failed = "unchanged";
                service.UploadPrinters(Basic(server, "wrong"), ref failed);
                Assert.Equal("Authentication failed (Invalid user name or password)", failed);
                Assert.Equal(new[] { "\\\\printserver\\office\tOffice printer", "\\\\labserver\\lab\t" },
                    File.ReadAllLines(Path.Combine(server.Data, "uploaded-printers.txt")));

                Assert.True(service.CreateRemoteFolder(Basic(server), "shared/new"));
                Assert.True(service.CheckRemoteFolder(Basic(server), "shared/new").Exists);
                Assert.False(service.CheckRemoteFolder(Basic(server), "shared/none").Exists);
                Assert.Equal(new List<string> { "new" }, service.ListRemoteFolders(Basic(server), "shared"));
            }
            // Against a server without the file transfer library, folder status is unknown and
            // flags the library as unavailable.
            using (var oldServer = new TestServer(s => s.FileTransferLibrary = false))
            {
                FolderStatus status = new QueryService().CheckRemoteFolder(Basic(oldServer), "shared");
                Assert.True(status.IsUnknown && status.LibraryUnavailable);
            }
        }

        [Fact]
        public void QueryServiceAnswersForThisMachine()
        {
            var service = new QueryService();
            string root = TestServer.NewFolder("local");
            Assert.True(service.CreateFolder(Path.Combine(root, "sub")));
            Assert.Equal(new List<string> { "sub" }, service.ListFolders(root));
            // FileShareOK holds only for an existing folder.
            Assert.True(service.FileShareOK(root));
            Assert.False(service.FileShareOK(Path.Combine(root, "missing")));
            FolderStatus missing = service.CheckFolder(Path.Combine(root, "missing"));
            Assert.False(missing.Exists || missing.IsWritable);

            string file = Path.Combine(root, "file.txt");
            File.WriteAllText(file, "x");
            Assert.True(service.DeleteFile(file));
            Assert.False(File.Exists(file));

            string spool;
            string printer = PrintingTests.NewPrinter(out spool);
            // Status comes from the spool folder's status file: None without one, Offline once it
            // says so, and NotAvailable for a printer with no spool folder.
            Assert.Equal(System.Printing.PrintQueueStatus.None, service.GetPrinterStatus(printer));
            File.WriteAllText(Path.Combine(spool, "status"), "Offline");
            Assert.Equal(System.Printing.PrintQueueStatus.Offline, service.GetPrinterStatus(printer));
            Assert.Equal(System.Printing.PrintQueueStatus.NotAvailable, service.GetPrinterStatus(@"\\printserver\missing"));

            // The exit code comes back as is; 3 counts as a normal finish that is not OK.
            CommandStatus done = service.ExecuteCommand("sh", "-c \"exit 3\"", "unused", 0);
            Assert.Equal(3, done.ExitCode);
            Assert.True(done.FinishedNormally && !done.IsOK);
        }

        [Fact]
        public void ACommandPastItsTimeoutIsEndedWithItsChildren()
        {
            // timeouts are whole minutes
            CommandStatus status = new QueryService().ExecuteCommand("sh", "-c \"sleep 317 & sleep 317; wait\"", "unused", 1);
            Assert.True(status.TimeoutOccurred);
            // Scans /proc for any process whose NUL-separated command line is sleep 317. Processes
            // that exit mid-scan throw on read and are skipped.
            Assert.True(TestServer.WaitFor(() => !Directory.GetDirectories("/proc").Any(p =>
            {
                try
                {
                    return File.ReadAllText(Path.Combine(p, "cmdline")) == "sleep\0317\0";
                }
                catch (Exception)
                {
                    return false;
                }
            }), 5));
        }

        [Fact]
        public void TheInstallerInstallsTheServiceUnderItsName()
        {
            // The installer must register the service under the service's own name and run it as
            // NetworkService.
            Installer[] installers = new ProjectInstaller().Installers.Cast<Installer>().ToArray();
            Assert.Equal(new CloudPrintingService().ServiceName, installers.OfType<ServiceInstaller>().Single().ServiceName);
            Assert.Equal(ServiceAccount.NetworkService, installers.OfType<ServiceProcessInstaller>().Single().Account);
        }
    }
}
