/*
 * A TransferFolder built from its XML folder configuration, adding no members.
 */
using System.Xml;

namespace Dorveren.Cloud.Printing
{
    public class UploadFolder : TransferFolder
    {
        public UploadFolder(XmlElement folderConfig)
            : base(folderConfig) { }

    }
}
