/*
 * Callback that receives an XmlReader when a data area arrives.
 */
using System.Xml;

namespace Dorveren.LN.WebClient.Bde
{
    public delegate void DataAreaReceived(XmlReader reader);
}
