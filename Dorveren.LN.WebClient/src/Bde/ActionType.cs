/*
 * Actions with XML names used in serialization; EMPTY has no XmlEnum name, so XmlSerializer writes
 * it as EMPTY.
 */
using System.Xml.Serialization;

namespace Dorveren.LN.WebClient.Bde
{
    public enum ActionType
    {
        EMPTY,
        [XmlEnum(Name = "create")]
        CREATE,
        [XmlEnum(Name = "change")]
        CHANGE,
        [XmlEnum(Name = "delete")]
        DELETE,
        [XmlEnum(Name = "createorchange")]
        CREATE_OR_CHANGE,
        [XmlEnum(Name = "unchanged")]
        UNCHANGED
    }
}
