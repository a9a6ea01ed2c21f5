/*
 * Tests LNWebClient, and the DLL, business-entity and logging layers built on it, against a
 * TestServer created per test and disposed at the end. Most tests connect through Connect with the
 * fixed test user, then upload and download files, make DLL calls, or create, change, show, delete
 * and list Customer entities. They check the responses and, where files move, the server's data
 * folder. The logging test runs its client in a separate AppDomain so that a recording log manager
 * is installed before any logger is taken; the server URL goes in and the log text comes out
 * through that domain's data slots.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Serialization;
using Dorveren.LN.WebClient;
using Dorveren.LN.WebClient.Bde;
using Dorveren.LN.WebClient.Dll;
using Dorveren.LN.WebClient.Log;
using Xunit;

namespace DorverenCloudPrinting.Tests
{
    /// <summary>
    /// Entity exchanged with the Customers service, serialised as a Customer element with id, name
    /// and city children; XmlSerializer leaves out a field that is null, so a request carries only
    /// the fields that were set.
    /// </summary>
    [XmlRoot("Customer")]
    public class Customer : AbstractBDEModel
    {
        [XmlElement("id")]
        public string Id;
        [XmlElement("name")]
        public string Name;
        [XmlElement("city")]
        public string City;
    }

    public class LNWebClientTests
    {
        /// <summary>
        /// Awaits ConnectAsync, so the returned client already holds a session; the password and
        /// environment can be overridden so that a test can make the login fail.
        /// </summary>
        private static async Task<LNWebClient> Connect(TestServer server, string password = TestServer.Password, string environment = "LN")
        {
            var client = new LNWebClient(server.BaseUrl, "tests") { User = TestServer.User, Password = password, Environment = environment };
            await client.ConnectAsync();
            return client;
        }

        [Fact]
        public async Task ConnectKeepsTheSessionAliveWithPingsUntilDisconnect()
        {
            // A session timeout of 2 against the 4500 ms delay below means the session would
            // expire more than twice over without the client's pings.
            using (var server = new TestServer(s => s.SessionTimeout = 2))
            {
                LNWebClient client = await Connect(server);
                Assert.True(client.Connected);
                Assert.Equal(TestServer.User, client.ConnectInfo.Lnuser);

                // idle for two session timeouts: only the pings keep the session
                await Task.Delay(4500);
                Assert.NotEmpty(await new LNUtils(new DLLWebClient(client)).createMobileId("tests", "device"));

                await client.DisconnectAsync();
                Assert.False(client.Connected);
                // Once disconnected, calls that need a session must throw
                // InvalidOperationException; the stream's content does not matter here.
                await Assert.ThrowsAsync<InvalidOperationException>(() => client.UploadToServerAsync(new MemoryStream()));

                // disposing a connected client disconnects it before it returns
                LNWebClient disposed = await Connect(server);
                disposed.Dispose();
                Assert.False(disposed.Connected);
            }
        }

        [Fact]
        public async Task ConnectTellsABadLoginFromAServerError()
        {
            // Adding LN as an environment lets the server refuse 'OTHER'; the test expects two
            // failure types: a bad login as SecurityException, and a refusal by the server as
            // ServerException carrying the server's own message.
            using (var server = new TestServer(s => s.Environments.Add("LN")))
            {
                var login = await Assert.ThrowsAsync<SecurityException>(() => Connect(server, "wrong"));
                Assert.Equal("Authentication failed (Invalid user name or password)", login.Message);

                var error = await Assert.ThrowsAsync<ServerException>(() => Connect(server, environment: "OTHER"));
                Assert.Equal("Unknown environment 'OTHER'", error.ServerError.Message);
            }
        }

        [Fact]
        public async Task FilesGoUpAndComeDown()
        {
            using (var server = new TestServer())
            {
                LNWebClient client = await Connect(server);
                string id = await client.UploadToServerAsync(new MemoryStream(Encoding.UTF8.GetBytes("up")));
                // The id that UploadToServerAsync returns is the file name under the server's
                // upload folder, which is how the uploaded bytes are found again.
                Assert.Equal("up", File.ReadAllText(Path.Combine(server.Data, "upload", id)));

                // Downloads are looked up by name in the server's download folder; a name with no
                // file there must come back as a ServerException that names it.
                File.WriteAllText(Path.Combine(server.Data, "download", "down.txt"), "down");
                var downloaded = new MemoryStream();
                await client.DownloadFromServerAsync("down.txt", downloaded);
                Assert.Equal("down", Encoding.UTF8.GetString(downloaded.ToArray()));

                var missing = await Assert.ThrowsAsync<ServerException>(() => client.DownloadFromServerAsync("missing.txt", new MemoryStream()));
                Assert.Contains("missing.txt", missing.Message);
            }
        }

        [Fact]
        public async Task DllCallsFillTheReturnValueAndReportServerFailures()
        {
            using (var server = new TestServer())
            {
                LNWebClient client = await Connect(server);
                var utils = new LNUtils(new DLLWebClient(client));
                string mobileId = await utils.createMobileId("tests", "device");

                // a business entity call reports the device's location
                var bde = new BDEWebClient(client) { MobileId = mobileId };
                // retrieveLastLocn returns the location the server last recorded for this mobile
                // id, so getting 42 back shows that the list call sent Locn together with
                // MobileId.
                await bde.ExecuteListAsync(new BDERequestData<Customer>("Customers") { Locn = 42 });
                Assert.Equal(42, await utils.retrieveLastLocn(mobileId));

                var call = new DLLCall { DllName = "ottmissing", Function = "any", Parameters = new DLLType[0] };
                // A DLL the server can't load must surface as InvalidOperationException, with the
                // server's "can't load dll" text at the start of the message.
                var failure = await Assert.ThrowsAsync<InvalidOperationException>(() => new DLLWebClient(client).ExecuteDLLAsync(call));
                Assert.StartsWith("can't load dll", failure.Message);

                // an empty parameter element is stepped over like a full one
                var reader = XmlReader.Create(new StringReader("<dllresult><parameter dt='string' scope='out'/><parameter dt='int' scope='out'>5</parameter></dllresult>"));
                reader.ReadStartElement("dllresult");
                // If reading the empty string parameter left the reader inside it, IntParameter
                // would read the wrong element; getting Value 5 shows the reader moved on to the
                // second parameter.
                new StringParameter().ReadXml(reader);
                var five = new IntParameter();
                five.ReadXml(reader);
                Assert.Equal(5, five.Value);
            }
        }

        /// <summary>
        /// Name and city stay null unless given, so they are left out of the XML; a change request
        /// built with only a city sends just id and city.
        /// </summary>
        private static BDERequestData<Customer> Request(string id, string name = null, string city = null)
        {
            return new BDERequestData<Customer>("Customers") { BdeModel = new Customer { Id = id, Name = name, City = city } };
        }

        [Fact]
        public async Task BusinessEntitiesAreCreatedShownChangedAndDeleted()
        {
            using (var server = new TestServer())
            {
                var bde = new BDEWebClient(await Connect(server));

                var created = await bde.ExecuteCreateAsync(Request("1", "Ann", "Paris"));
                Assert.True(created.IsSuccess);
                Message info = created.InformationArea.Messages.Single();
                Assert.Equal(MessageType.INFO, info.MessageType);
                // A successful create is expected to give one INFO message whose single identifier
                // is the entity's key, id=1.
                Assert.Equal(new KeyValuePair<string, string>("id", "1"), info.Identifiers.Single());

                var twice = await bde.ExecuteCreateAsync(Request("1", "Ann", "Paris"));
                Assert.False(twice.IsSuccess);
                Assert.Equal(MessageType.ERROR, twice.ErrorResult.MessageType);

                // Only the city is sent; the later show still gives "Ann" as the name, so the
                // server must keep the fields that a change leaves out.
                await bde.ExecuteChangeAsync(Request("1", city: "Rome"));
                var shown = await bde.ExecuteShowAsync(Request("1"));
                Assert.Equal("Ann", shown.BdeModel.Name);
                Assert.Equal("Rome", shown.BdeModel.City);

                Assert.True((await bde.ExecuteDeleteAsync(Request("1"))).IsSuccess);
                var gone = await bde.ExecuteShowAsync(Request("1"));
                // Showing a deleted entity gives no model, only an error whose text names the
                // service and the id.
                Assert.Null(gone.BdeModel);
                Assert.Equal("Customers 1 does not exist", gone.ErrorResult.MessageText);

                var unknown = await bde.ExecuteMethodAsync(Request("1"), "Approve");
                Assert.Contains("not supported", unknown.ErrorResult.MessageText);
            }
        }

        [Fact]
        public async Task ListsPageThroughTheFilteredEntitiesUntilCancelled()
        {
            using (var server = new TestServer())
            {
                var bde = new BDEWebClient(await Connect(server));
                string[] cities = { "Paris", "Rome", "Paris", "Oslo", "Paris" };
                for (int i = 0; i < cities.Length; i++)
                {
                    await bde.ExecuteCreateAsync(Request((i + 1).ToString(), "n" + i, cities[i]));
                }

                // The filter keeps city Paris or id at least 4: ids 1, 3 and 5 are in Paris, 4
                // (Oslo) passes on id and 2 (Rome) fails both, giving 1, 3, 4, 5.
                var request = new BDERequestData<Customer>("Customers")
                {
                    IteratorFetchSize = 2,
                    Filter = BDEExpression.Create(LogicalOperator.OR,
                        BDEExpression.Create(ComparisonOperator.EQUAL, "city", "Paris"),
                        BDEExpression.Create(ComparisonOperator.GREATER_OR_EQUAL, "id", "4"))
                };
                // With a fetch size of 2, the four matches come in two pages; the expected four
                // ids mean ExecuteListAsync follows the iterator to its end.
                var listed = await bde.ExecuteListAsync(request);
                Assert.Equal(new[] { "1", "3", "4", "5" }, listed.DataArea.Select(c => c.Id));

                int pages = 0;
                // The callback runs once per page; cancelling in the first one must stop further
                // fetches, which is why exactly one page is counted.
                BDEResponse cancelled = await bde.ExecuteRawListAsync(request, reader =>
                {
                    pages++;
                    bde.CancelList();
                });
                Assert.Equal(1, pages);
                // A non-zero IteratorId is expected on the cancelled response, as the list was
                // stopped before its iterator reached the end.
                Assert.NotEqual(0, cancelled.ControlArea.IteratorId);
            }
        }

        [Fact]
        public void TheLibraryLogsThroughTheHostsLogManager()
        {
            using (var server = new TestServer())
            {
                // loggers are taken once per class, so the host's manager is set in a fresh domain
                AppDomain domain = AppDomain.CreateDomain("logging", null, AppDomain.CurrentDomain.SetupInformation);
                try
                {
                    // The callback is static and runs in the other domain, so the URL goes in and
                    // the log comes out as plain strings in the domain's data slots.
                    domain.SetData("url", server.BaseUrl);
                    domain.DoCallBack(ConnectWithRecordingLogManager);
                    Assert.Contains("LNWebClient: ConnectAsync - Enter", (string)domain.GetData("log"));
                }
                finally
                {
                    // Unloading in finally removes the domain even when the callback or the
                    // assertion throws.
                    AppDomain.Unload(domain);
                }
            }
        }

        /// <summary>
        /// Runs inside the fresh domain: sets the log manager before the first LNWebClient is made,
        /// and blocks with Wait because DoCallBack takes a synchronous delegate.
        /// </summary>
        private static void ConnectWithRecordingLogManager()
        {
            var manager = new RecordingLogManager();
            LogManagerFactory.LogManager = manager;
            var client = new LNWebClient((string)AppDomain.CurrentDomain.GetData("url"), "tests") { User = TestServer.User, Password = TestServer.Password, Environment = "LN" };
            client.ConnectAsync().Wait();
            client.DisconnectAsync().Wait();
            // Only the joined string crosses back to the test's domain; the manager and its list
            // stay in this one.
            AppDomain.CurrentDomain.SetData("log", string.Join("\n", manager.Lines));
        }

        /// <summary>
        /// Records every message as the logger's class name, a colon, then the message, for example
        /// "LNWebClient: ConnectAsync - Enter".
        /// </summary>
        private class RecordingLogManager : ILogManager
        {
            public readonly List<string> Lines = new List<string>();

            public ILogger GetLogger<T>()
            {
                return new RecordingLogger(this, typeof(T).Name);
            }

            private class RecordingLogger : ILogger
            {
                private readonly RecordingLogManager manager;
                private readonly string name;

                public RecordingLogger(RecordingLogManager manager, string name)
                {
                    this.manager = manager;
                    this.name = name;
                }

                public void Debug(string message) { Add(message); }
                public void Info(string message) { Add(message); }
                /// <summary>
                /// The exception is dropped; only the message text is recorded.
                /// </summary>
                public void Error(string message, Exception exception = null) { Add(message); }
                /// <summary>
                /// Every level reports itself enabled, so no message is held back on these checks
                /// before it reaches Add.
                /// </summary>
                public bool IsDebugEnabled { get { return true; } }
                public bool IsInfoEnabled { get { return true; } }
                public bool IsErrorEnabled { get { return true; } }

                private void Add(string message)
                {
                    // Loggers of several classes share one list and may write from different
                    // threads during async calls, so each addition is made under a lock on that
                    // list.
                    lock (manager.Lines)
                    {
                        manager.Lines.Add(name + ": " + message);
                    }
                }
            }
        }
    }
}
