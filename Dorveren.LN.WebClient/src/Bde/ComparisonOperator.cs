/*
 * Comparison operators whose XmlEnum names are the short tokens XmlSerializer reads and writes,
 * such as eq for EQUAL, ge for GREATER_OR_EQUAL.
 */
using System.Xml.Serialization;

namespace Dorveren.LN.WebClient.Bde
{
    public enum ComparisonOperator
    {
        [XmlEnum(Name = "like")]
        LIKE,
        [XmlEnum(Name = "eq")]
        EQUAL,
        [XmlEnum(Name = "ne")]
        NOT_EQUAL,
        [XmlEnum(Name = "lt")]
        LESS,
        [XmlEnum(Name = "le")]
        LESS_OR_EQUAL,
        [XmlEnum(Name = "gt")]
        GREATER,
        [XmlEnum(Name = "ge")]
        GREATER_OR_EQUAL
    }
}
