// Stand-in for the LN business server (see README): its settings, from LNServer.exe.config's
// appSettings, each one overridable on the command line as key=value.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;

namespace LNServer
{
    public class ServerSettings
    {
        public int Port = 8312;
        public string DataFolder = "lndata";
        public Dictionary<string, string> Accounts = new Dictionary<string, string>();
        public Dictionary<string, string> Clients = new Dictionary<string, string>();
        public int SessionTimeout = 600;
        public int TokenLifetime = 3600;
        public List<string> Environments = new List<string>();
        public bool FileTransferLibrary = true;

        public static ServerSettings Load(NameValueCollection values)
        {
            var settings = new ServerSettings();
            settings.Port = int.Parse(values["port"] ?? settings.Port.ToString());
            settings.DataFolder = values["dataFolder"] ?? settings.DataFolder;
            settings.Accounts = Pairs(values["accounts"]);
            settings.Clients = Pairs(values["clients"]);
            settings.SessionTimeout = int.Parse(values["sessionTimeout"] ?? settings.SessionTimeout.ToString());
            settings.TokenLifetime = int.Parse(values["tokenLifetime"] ?? settings.TokenLifetime.ToString());
            settings.Environments = List(values["environments"]);
            settings.FileTransferLibrary = !"false".Equals(values["fileTransferLibrary"], StringComparison.OrdinalIgnoreCase);
            return settings;
        }

        private static List<string> List(string value)
        {
            return (value ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).ToList();
        }

        private static Dictionary<string, string> Pairs(string value)
        {
            return List(value).Select(p => p.Split(new[] { ':' }, 2)).ToDictionary(p => p[0], p => p.Length > 1 ? p[1] : "");
        }
    }
}
