using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Xml;
using Adapter4Erp.impl.util.encryption;
using LNServer;

namespace DorverenCloudPrinting.Tests
{
    /// <summary>
    /// The LN stand-in from stubs/ on a free port with its own data folder, for one test.
    /// </summary>
    public sealed class TestServer : IDisposable
    {
        public const string User = "lnuser";
        public const string Password = "lnpassword";
        public const string ClientId = "cloudprinting";
        public const string ClientSecret = "clientsecret";

        /// <summary>
        /// Spool folder of the System.Printing stand-in, and directory file of the
        /// System.DirectoryServices stand-in, shared by all tests of the run.
        /// </summary>
        public static readonly string Spool = NewFolder("spool");
        public static readonly string DirectoryFile = Path.Combine(NewFolder("directory"), "directory.ldif");

        static TestServer()
        {
            Environment.SetEnvironmentVariable("PRINT_SPOOL_FOLDER", Spool);
            Environment.SetEnvironmentVariable("DIRECTORY_FILE", DirectoryFile);
        }

        private readonly LnServer server;

        public ServerSettings Settings { get; private set; }
        public string Data { get { return server.DataFolder; } }
        public string BaseUrl { get { return server.BaseUrl; } }

        public TestServer(Action<ServerSettings> configure = null)
        {
            Settings = new ServerSettings { Port = FreePort(), DataFolder = NewFolder("lndata") };
            Settings.Accounts[User] = Password;
            Settings.Clients[ClientId] = ClientSecret;
            if (configure != null)
            {
                configure(Settings);
            }
            server = new LnServer(Settings);
            server.Start();
        }

        public void Dispose()
        {
            server.Dispose();
        }

        /// <summary>
        /// Lists the destinations in printers.txt and returns the queue folder of each.
        /// </summary>
        public string[] AddPrinters(params string[] ids)
        {
            File.AppendAllLines(Path.Combine(Data, "printers.txt"), ids);
            var folders = new string[ids.Length];
            for (int i = 0; i < ids.Length; i++)
            {
                folders[i] = Directory.CreateDirectory(Path.Combine(Data, "print", ids[i].Replace('\\', '_').Replace('/', '_').Trim('_'))).FullName;
            }
            return folders;
        }

        public string Status(string itemFile)
        {
            return File.ReadAllText(itemFile + ".status");
        }

        /// <summary>
        /// A connection element that logs in to this server with basic credentials; extra is put
        /// inside the connection.
        /// </summary>
        public XmlElement Connection(string extra, string attributes = "")
        {
            string name = "c" + Guid.NewGuid().ToString("N");
            var doc = new XmlDocument();
            doc.LoadXml(string.Format(
                "<cloudPrinting><connection name='{0}' pollingInterval='1' {1}>" +
                "<itemRetriever type='Dorveren.Cloud.Printing.LN.LNPrintItemRetriever'><lnConnection>" +
                "<authenticationType>Basic</authenticationType><baseURL>{2}</baseURL><username>{3}</username>" +
                "<password>{4}</password><environment>LN</environment></lnConnection></itemRetriever>{5}</connection></cloudPrinting>",
                name, attributes, BaseUrl, User, PasswordEncryption.getEncryptionPassword(Password), extra));
            return (XmlElement)doc.DocumentElement.FirstChild;
        }

        public static string NewFolder(string name)
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "dcp-tests", name + "-" + Guid.NewGuid().ToString("N").Substring(0, 8))).FullName;
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Polls the condition until it holds; false when it still fails after the timeout.
        /// </summary>
        public static bool WaitFor(Func<bool> condition, int seconds = 30)
        {
            var watch = Stopwatch.StartNew();
            while (watch.Elapsed.TotalSeconds < seconds)
            {
                try
                {
                    if (condition())
                    {
                        return true;
                    }
                }
                catch (IOException)
                {
                }
                Thread.Sleep(200);
            }
            return false;
        }
    }
}
