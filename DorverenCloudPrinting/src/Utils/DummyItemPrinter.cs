/*
 * Stands in for a real printer by saving each item's contents to a .pdf-named file in the temp
 * folder and reporting success.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Threading.Tasks;

using log4net;

namespace Dorveren.Cloud.Printing.Utils
{
    public class DummyItemPrinter : IPrintItemPrinter
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(DummyItemPrinter));

        #region IPrintItemPrinter Members

        public XmlNode Configuration { get; set; }

        public PrintDestination PrintDestination { get; set; }

        public Task<PrintResult> PrintAsync(PrintItem printItem)
        {
            // The name has one-second resolution and FileMode.Create overwrites an existing file,
            // so when two items print in the same second only the last one is kept.
            string fileName = "DorverenCloudPrinting_" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".pdf";
            string tempPath = Path.Combine(Path.GetTempPath(), fileName);
            log.DebugFormat("Printing item to file {0}", tempPath);

            using (Stream fileStream = new FileStream(tempPath, FileMode.Create))
            {
                printItem.Contents.CopyTo(fileStream);
            }

            // The file is written synchronously, so the task returned is already complete.
            return Task.FromResult(new PrintResult(true));
        }

        #endregion
    }
}
