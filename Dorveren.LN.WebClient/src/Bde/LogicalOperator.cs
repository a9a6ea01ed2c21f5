/*
 * Logical connectives serialized through XmlEnum as the tokens and and or.
 */
using System.Xml.Serialization;

namespace Dorveren.LN.WebClient.Bde
{
    public enum LogicalOperator
    {
        [XmlEnum(Name = "and")]
        AND,
        [XmlEnum(Name = "or")]
        OR
    }
}
