/*
 * Runs a console demonstration against a server given on the command line. It connects, creates
 * two items and lists the ones matching a pattern, registers a mobile id and makes a Show call
 * under it, uploads a text and, when a fifth argument is given, downloads that file, then
 * disconnects. All three parts share the one connected client, and each step awaits the one before
 * it.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Serialization;
using Dorveren.LN.WebClient;
using Dorveren.LN.WebClient.Bde;
using Dorveren.LN.WebClient.Dll;

namespace Dorveren.LN.WebClient.Example
{
    /// <summary>
    /// Code is written as the element item, which is the name the list filter below uses rather
    /// than the field name.
    /// </summary>
    [XmlRoot("Item")]
    public class Item : AbstractBDEModel
    {
        [XmlElement("item")]
        public string Code;
        [XmlElement("description")]
        public string Description;
    }

    /// <summary>
    /// Usage: LNWebClientExample baseURL user password environment [file in the server's download area]
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            // Wait blocks until Run ends, and a failure inside Run surfaces here wrapped in an
            // AggregateException.
            Run(args).Wait();
        }

        private static async Task Run(string[] args)
        {
            // Fewer than four arguments throw IndexOutOfRangeException here, before any request is
            // sent.
            var client = new LNWebClient(args[0], "LNWebClientExample") { User = args[1], Password = args[2], Environment = args[3] };
            await client.ConnectAsync();
            Console.WriteLine("Connected as {0}, session timeout {1} s", client.ConnectInfo.Lnuser, client.ConnectInfo.Timeout);

            // business entities
            var bde = new BDEWebClient(client);
            foreach (string code in new[] { "A100", "B200" })
            {
                var created = await bde.ExecuteCreateAsync(new BDERequestData<Item>("Items") { BdeModel = new Item { Code = code, Description = "Item " + code } });
                Console.WriteLine("Create {0}: {1}", code, created.IsSuccess ? created.InformationArea.Messages[0].MessageText : created.ErrorResult.MessageText);
            }
            // LIKE with A% selects codes that begin with A, so of the two items created above,
            // A100 matches and B200 does not.
            var listed = await bde.ExecuteListAsync(new BDERequestData<Item>("Items") { Filter = BDEExpression.Create(ComparisonOperator.LIKE, "item", "A%") });
            foreach (Item item in listed.DataArea)
            {
                Console.WriteLine("Listed {0}: {1}", item.Code, item.Description);
            }

            // library (DLL) calls
            var utils = new LNUtils(new DLLWebClient(client));
            string mobileId = await utils.createMobileId("LNWebClientExample", Environment.MachineName);
            // The id is set before the Show call, which also passes location 7, and the last
            // location for the same id is read back afterwards.
            bde.MobileId = mobileId;
            await bde.ExecuteShowAsync(new BDERequestData<Item>("Items") { BdeModel = new Item { Code = "A100" }, Locn = 7 });
            Console.WriteLine("Mobile id {0}, last location {1}", mobileId, await utils.retrieveLastLocn(mobileId));

            // files
            string uploaded = await client.UploadToServerAsync(new MemoryStream(Encoding.UTF8.GetBytes("Hello from the example")));
            Console.WriteLine("Uploaded as {0}", uploaded);
            if (args.Length > 4)
            {
                var downloaded = new MemoryStream();
                await client.DownloadFromServerAsync(args[4], downloaded);
                Console.WriteLine("Downloaded {0}: {1}", args[4], Encoding.UTF8.GetString(downloaded.ToArray()));
            }

            await client.DisconnectAsync();
        }
    }
}
