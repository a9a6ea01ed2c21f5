// Stand-in for the LN business server (see README): the print queue over the data folder.
// printers.txt lists the destinations (id, then a tab and a description); the files that a user
// puts into print/<id with \ / : as _>/ are its items. Each item's state is kept beside it in
// <file>.status (id, printer, status, failureReason), so a run can be read there.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace LNServer
{
    public class PrintQueue
    {
        private const string STATUS_SUFFIX = ".status";
        private const int CHUNK_SIZE = 48 * 1024;

        private readonly string dataFolder;
        private readonly string printFolder;
        private readonly string downloadFolder;
        private readonly object sync = new object();
        private int sequence;

        public PrintQueue(string dataFolder, string downloadFolder)
        {
            this.dataFolder = dataFolder;
            this.downloadFolder = downloadFolder;
            printFolder = Directory.CreateDirectory(Path.Combine(dataFolder, "print")).FullName;
            foreach (string[] printer in Printers())
            {
                Directory.CreateDirectory(QueueFolder(printer[0]));
            }
            sequence = AllItems().Select(i => int.Parse(i.Id.Split(':')[1])).DefaultIfEmpty(0).Max();
        }

        /// <summary>
        /// The response element that belongs to a request element: xyzRequest gives xyzResponse.
        /// </summary>
        public static XElement ResponseFor(XElement request)
        {
            string name = request.Name.LocalName;
            return new XElement(name.Substring(0, name.Length - "Request".Length) + "Response");
        }

        public XElement Handle(XElement request)
        {
            XElement response = ResponseFor(request);
            lock (sync)
            {
                try
                {
                    switch (request.Name.LocalName)
                    {
                        case "getPrintersRequest":
                            response.Add(new XElement("printerList", Printers().Select(p => new XElement("printer",
                                new XElement("id", p[0]), p.Length > 1 ? new XElement("desc", p[1]) : null))));
                            break;
                        case "getPrintItemsRequest":
                            var items = new XElement("printItems");
                            foreach (string printer in request.Descendants("printer").Select(p => (string)p.Element("id")))
                            {
                                items.Add(Queue(printer).Where(i => i.Status == "new").Select(i => i.ToElement()));
                            }
                            response.Add(items);
                            break;
                        case "getPrintItemFilenameRequest":
                            Item item = Find(request);
                            string copy = Guid.NewGuid().ToString("N") + ".tmp";
                            File.Copy(item.File, Path.Combine(downloadFolder, copy));
                            response.Add(item.ToElement(new XElement("filename", copy)));
                            break;
                        case "getPrintItemRequest":
                            item = Find(request);
                            byte[] bytes = File.ReadAllBytes(item.File);
                            var content = new XElement("content");
                            for (int position = 0; position * CHUNK_SIZE < bytes.Length; position++)
                            {
                                content.Add(new XElement("fileString",
                                    new XElement("base64EncodedString", Convert.ToBase64String(bytes, position * CHUNK_SIZE, Math.Min(CHUNK_SIZE, bytes.Length - position * CHUNK_SIZE))),
                                    new XElement("position", position)));
                            }
                            response.Add(item.ToElement(content));
                            break;
                        case "changePrintItemStatusRequest":
                            ChangeStatus(Find(request), request.Element("printItem"));
                            break;
                        case "destroyTempFileRequest":
                            string temp = Path.Combine(downloadFolder, Path.GetFileName((string)request.Element("filename") ?? ""));
                            if (!File.Exists(temp))
                            {
                                throw new RefusedException("Temporary file not found");
                            }
                            File.Delete(temp);
                            break;
                        case "uploadPrintersRequest":
                            File.WriteAllLines(Path.Combine(dataFolder, "uploaded-printers.txt"), request.Descendants("printer")
                                .Select(p => (string)p.Element("id") + "\t" + (string)p.Element("desc")));
                            break;
                        default:
                            throw new RefusedException("Unknown request '" + request.Name.LocalName + "'");
                    }
                }
                catch (Exception e) when (e is RefusedException || e is IOException)
                {
                    response = ResponseFor(request);
                    response.Add(new XElement("errormessage", e.Message));
                }
            }
            return response;
        }

        /// <summary>
        /// in.progress only from new, so that an item runs once; done and failed only from
        /// in.progress.
        /// </summary>
        private static void ChangeStatus(Item item, XElement change)
        {
            string status = (string)change.Element("status");
            string required = status == "in.progress" ? "new" : (status == "done" || status == "failed") ? "in.progress" : null;
            if (required == null || item.Status != required)
            {
                throw new RefusedException(string.Format("Item {0} has status '{1}' and can't change to '{2}'", item.Id, item.Status, status));
            }
            item.Status = status;
            item.FailureReason = (string)change.Element("failureReason");
            item.Save();
        }

        private List<string[]> Printers()
        {
            string list = Path.Combine(dataFolder, "printers.txt");
            if (!File.Exists(list))
            {
                return new List<string[]>();
            }
            return File.ReadAllLines(list).Where(l => l.Trim().Length > 0 && !l.StartsWith("#"))
                .Select(l => l.Split(new[] { '\t' }, 2)).ToList();
        }

        private string QueueFolder(string printer)
        {
            string name = new string(printer.Select(c => c == '\\' || c == '/' || c == ':' ? '_' : c).ToArray()).Trim('_');
            return Path.Combine(printFolder, name);
        }

        /// <summary>
        /// The items of a destination, oldest first; a file seen for the first time becomes a new
        /// item with the id creationdate:sequence.
        /// </summary>
        private List<Item> Queue(string printer)
        {
            string folder = printer == null ? null : QueueFolder(printer);
            if (folder == null || !Directory.Exists(folder))
            {
                return new List<Item>();
            }
            var items = new List<Item>();
            foreach (var file in new DirectoryInfo(folder).GetFiles().Where(f => !f.Name.EndsWith(STATUS_SUFFIX))
                .OrderBy(f => f.LastWriteTimeUtc).ThenBy(f => f.Name))
            {
                Item item = Item.Load(file.FullName);
                if (item == null)
                {
                    int creationDate = (int)(file.LastWriteTimeUtc - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
                    item = new Item { File = file.FullName, Id = creationDate + ":" + (++sequence), Printer = printer, Status = "new" };
                    item.Save();
                }
                items.Add(item);
            }
            return items;
        }

        private IEnumerable<Item> AllItems()
        {
            return Directory.GetFiles(printFolder, "*" + STATUS_SUFFIX, SearchOption.AllDirectories)
                .Select(s => Item.Load(s.Substring(0, s.Length - STATUS_SUFFIX.Length))).Where(i => i != null);
        }

        private Item Find(XElement request)
        {
            XElement id = request.Element("printItem").Element("id");
            string wanted = (string)id.Element("creationdate") + ":" + (string)id.Element("sequence");
            Item item = AllItems().FirstOrDefault(i => i.Id == wanted);
            if (item == null || !File.Exists(item.File))
            {
                throw new RefusedException("Print item " + wanted + " not found");
            }
            return item;
        }

        private class Item
        {
            public string File;
            public string Id;
            public string Printer;
            public string Status;
            public string FailureReason;

            public static Item Load(string file)
            {
                if (!System.IO.File.Exists(file + STATUS_SUFFIX))
                {
                    return null;
                }
                var values = System.IO.File.ReadAllLines(file + STATUS_SUFFIX).Select(l => l.Split(new[] { '=' }, 2))
                    .Where(p => p.Length == 2).ToDictionary(p => p[0], p => p[1]);
                string reason;
                values.TryGetValue("failureReason", out reason);
                return new Item { File = file, Id = values["id"], Printer = values["printer"], Status = values["status"], FailureReason = reason };
            }

            public void Save()
            {
                var text = new StringBuilder();
                text.Append("id=").Append(Id).Append('\n').Append("printer=").Append(Printer).Append('\n').Append("status=").Append(Status).Append('\n');
                if (FailureReason != null)
                {
                    text.Append("failureReason=").Append(FailureReason.Replace('\n', ' ')).Append('\n');
                }
                System.IO.File.WriteAllText(File + STATUS_SUFFIX, text.ToString());
            }

            public XElement ToElement(params XElement[] extra)
            {
                string[] id = Id.Split(':');
                return new XElement("printItem",
                    new XElement("id", new XElement("creationdate", id[0]), new XElement("sequence", id[1])),
                    extra,
                    new XElement("originalFilename", Path.GetFileName(File)),
                    new XElement("status", Status),
                    new XElement("printer", new XElement("id", Printer)),
                    FailureReason == null ? null : new XElement("failureReason", FailureReason));
            }
        }
    }
}
