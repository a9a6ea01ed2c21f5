// Stand-in for the LN business server (see README): the library (DLL) calls, in the request and
// reply format that Dorveren.LN.WebClient.Dll.DLLWebClient describes, and the app data file
// service over the data folder's appdata/ subfolder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace LNServer
{
    /// <summary>
    /// A request the server refuses; its message goes back to the caller.
    /// </summary>
    public class RefusedException : Exception
    {
        public RefusedException(string message) : base(message)
        {
        }
    }

    public class DllService
    {
        private readonly bool fileTransferLibrary;
        private readonly Dictionary<string, int> mobileLocations;
        private readonly PrintQueue printQueue;
        private readonly string appDataFolder;
        private readonly string downloadFolder;
        private readonly string uploadFolder;

        public DllService(string dataFolder, bool fileTransferLibrary, Dictionary<string, int> mobileLocations)
        {
            this.fileTransferLibrary = fileTransferLibrary;
            this.mobileLocations = mobileLocations;
            appDataFolder = Directory.CreateDirectory(Path.Combine(dataFolder, "appdata")).FullName;
            downloadFolder = Directory.CreateDirectory(Path.Combine(dataFolder, "download")).FullName;
            uploadFolder = Directory.CreateDirectory(Path.Combine(dataFolder, "upload")).FullName;
            printQueue = new PrintQueue(dataFolder, downloadFolder);
        }

        public XElement Execute(XElement call)
        {
            string dll = (string)call.Attribute("dll");
            string function = (string)call.Attribute("function");
            List<XElement> parameters = call.Elements("parameter").ToList();
            var result = new XElement("dllresult");
            try
            {
                if (dll == "ottrpidllprtitm" && function == "ttrpi.dllprtitm.execute.method")
                {
                    result.Add(Out(parameters[1], printQueue.Handle(Payload(parameters[0]))));
                }
                else if (dll == "ottdllsvcfilexf" && fileTransferLibrary && function == "ttdll.svcfilexf.handle.request")
                {
                    result.Add(Out(parameters[1], HandleFileRequest(Payload(parameters[0]))));
                }
                else if (dll == "ottstpmobile" && function == "register.new.mobile.service")
                {
                    result.Add(Return(call, Guid.NewGuid().ToString("N")));
                }
                else if (dll == "ottstpmobile" && function == "get.last.locn")
                {
                    int locn;
                    lock (mobileLocations)
                    {
                        mobileLocations.TryGetValue((string)parameters[0], out locn);
                    }
                    result.Add(Return(call, locn));
                }
                else if (dll == "ottrpidllprtitm" || dll == "ottstpmobile" || (dll == "ottdllsvcfilexf" && fileTransferLibrary))
                {
                    throw new RefusedException("function '" + function + "' not found in dll '" + dll + "'");
                }
                else
                {
                    throw new RefusedException("can't load dll '" + dll + "'");
                }
            }
            catch (RefusedException e)
            {
                result = new XElement("dllresult", new XElement("error", e.Message));
            }
            return result;
        }

        private static XElement Payload(XElement parameter)
        {
            return parameter.Elements().First();
        }

        private static XElement Out(XElement parameter, XElement value)
        {
            return new XElement("parameter", parameter.Attributes(), value);
        }

        private static XElement Return(XElement call, object value)
        {
            XElement requested = call.Element("return");
            return new XElement("return", requested == null ? null : requested.Attributes(), value);
        }

        // ---- download and upload areas ----

        public byte[] ReadDownload(string name)
        {
            string file = AreaFile(downloadFolder, name);
            if (!File.Exists(file))
            {
                throw new FileNotFoundException("File '" + name + "' not found in the download area");
            }
            return File.ReadAllBytes(file);
        }

        public string StoreUpload(Stream content)
        {
            string name = Guid.NewGuid().ToString("N") + ".tmp";
            using (Stream file = File.Create(Path.Combine(uploadFolder, name)))
            {
                content.CopyTo(file);
            }
            return name;
        }

        private static string AreaFile(string area, string name)
        {
            if (string.IsNullOrEmpty(name) || name != Path.GetFileName(name))
            {
                throw new RefusedException("Invalid file name '" + name + "'");
            }
            return Path.Combine(area, name);
        }

        // ---- app data file service ----

        private XElement HandleFileRequest(XElement request)
        {
            XElement response = PrintQueue.ResponseFor(request);
            try
            {
                switch (request.Name.LocalName)
                {
                    case "checkAppDataFolderRequest":
                        string folder = AppDataPath((string)request.Element("path"));
                        bool exists = Directory.Exists(folder);
                        response.Add(new XElement("exists", exists ? 1 : 0), new XElement("writable", exists && Writable(folder) ? 1 : 0));
                        break;
                    case "createAppDataFolderRequest":
                        Directory.CreateDirectory(AppDataPath((string)request.Element("path")));
                        break;
                    case "listAppDataFilesRequest":
                        string parent = ExistingFolder((string)request.Element("parent"));
                        var excludes = request.Elements("exclude").Select(e => Path.Combine(parent, Relative((string)e)) + Path.DirectorySeparatorChar).ToList();
                        foreach (string file in Directory.EnumerateFiles(parent, "*", SearchOption.AllDirectories).OrderBy(f => f))
                        {
                            if (!excludes.Any(e => file.StartsWith(e)))
                            {
                                response.Add(new XElement("file", file.Substring(parent.Length + 1).Replace('\\', '/')));
                            }
                        }
                        break;
                    case "listAppDataFoldersRequest":
                        foreach (string sub in Directory.GetDirectories(ExistingFolder((string)request.Element("parent"))).OrderBy(f => f))
                        {
                            response.Add(new XElement("folder", Path.GetFileName(sub)));
                        }
                        break;
                    case "copyAppDataFileToDownloadRequest":
                        string copy = Guid.NewGuid().ToString("N") + ".tmp";
                        File.Copy(ExistingFile((string)request.Element("file")), Path.Combine(downloadFolder, copy));
                        response.Add(new XElement("file", copy));
                        break;
                    case "deleteFileFromDownloadRequest":
                        string download = AreaFile(downloadFolder, (string)request.Element("file"));
                        if (!File.Exists(download))
                        {
                            throw new RefusedException("File not found in the download area");
                        }
                        File.Delete(download);
                        break;
                    case "moveDownloadToAppDataArchiveRequest":
                        string source = ExistingFile((string)request.Element("src"));
                        if (request.Element("target") == null)
                        {
                            File.Delete(source);
                        }
                        else
                        {
                            Move(source, AppDataPath((string)request.Element("target")), false);
                        }
                        break;
                    case "moveUploadToAppDataFolderRequest":
                        string upload = AreaFile(uploadFolder, (string)request.Element("src"));
                        if (!File.Exists(upload))
                        {
                            throw new RefusedException("Uploaded file not found");
                        }
                        Move(upload, AppDataPath((string)request.Element("target")), (int?)request.Element("rename") == 1);
                        break;
                    default:
                        throw new RefusedException("Unknown request '" + request.Name.LocalName + "'");
                }
            }
            catch (Exception e) when (e is RefusedException || e is IOException || e is UnauthorizedAccessException)
            {
                response = PrintQueue.ResponseFor(request);
                response.Add(new XElement("errormessage", e.Message));
            }
            return response;
        }

        /// <summary>
        /// Moves the file to the target; an existing target is overwritten, or with rename the file
        /// takes the first free name (name_1.ext, name_2.ext, ...).
        /// </summary>
        private static void Move(string source, string target, bool rename)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            string free = target;
            for (int counter = 1; rename && File.Exists(free); counter++)
            {
                free = Path.Combine(Path.GetDirectoryName(target), Path.GetFileNameWithoutExtension(target) + "_" + counter + Path.GetExtension(target));
            }
            if (File.Exists(free))
            {
                File.Delete(free);
            }
            File.Move(source, free);
        }

        private static bool Writable(string folder)
        {
            try
            {
                string probe = Path.Combine(folder, "." + Guid.NewGuid().ToString("N"));
                File.WriteAllText(probe, "");
                File.Delete(probe);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private string ExistingFolder(string path)
        {
            string folder = AppDataPath(path);
            if (!Directory.Exists(folder))
            {
                throw new RefusedException("Folder '" + path + "' not found");
            }
            return folder;
        }

        private string ExistingFile(string path)
        {
            string file = AppDataPath(path);
            if (!File.Exists(file))
            {
                throw new RefusedException("File '" + path + "' not found");
            }
            return file;
        }

        private string AppDataPath(string path)
        {
            string relative = Relative(path);
            return relative.Length == 0 ? appDataFolder : Path.Combine(appDataFolder, relative);
        }

        /// <summary>
        /// An app data path relative to the root, with this system's separators; a path that
        /// climbs out of the root is refused.
        /// </summary>
        private static string Relative(string path)
        {
            if (path == null)
            {
                throw new RefusedException("Path missing");
            }
            string[] parts = path.Replace('\\', '/').Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Contains(".."))
            {
                throw new RefusedException("Invalid path '" + path + "'");
            }
            return string.Join(Path.DirectorySeparatorChar.ToString(), parts);
        }
    }
}
