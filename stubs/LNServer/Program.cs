// Stand-in for the LN business server's web service and its OAuth2 server (see README).
using System;
using System.Collections.Specialized;
using System.Configuration;
using System.Threading;

namespace LNServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var values = new NameValueCollection(ConfigurationManager.AppSettings);
            foreach (string arg in args)
            {
                string[] pair = arg.Split(new[] { '=' }, 2);
                values[pair[0]] = pair.Length > 1 ? pair[1] : "";
            }
            var server = new LnServer(ServerSettings.Load(values));
            server.Start();
            Console.WriteLine("LN stand-in listening on {0} (data folder {1})", server.BaseUrl, server.DataFolder);
            new ManualResetEvent(false).WaitOne();
        }
    }
}
