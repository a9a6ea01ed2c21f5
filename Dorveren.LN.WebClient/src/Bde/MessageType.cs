/*
 * Message severities, serialized as the capitalized names Error, Warning and Information.
 */
using System.Xml.Serialization;

namespace Dorveren.LN.WebClient.Bde
{
    public enum MessageType
    {
        [XmlEnum(Name = "Error")]
        ERROR,
        [XmlEnum(Name = "Warning")]
        WARNING,
        [XmlEnum(Name = "Information")]
        INFO
    }
}
