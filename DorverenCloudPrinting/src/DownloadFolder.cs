/*
 * Download-direction transfer folder, configured exactly like any TransferFolder.
 */
using System.Xml;

namespace Dorveren.Cloud.Printing
{
  public class DownloadFolder : TransferFolder
  {
    public DownloadFolder(XmlElement folderConfig) : base(folderConfig)
    {
    }
  }
}
