/*
 * Processing scopes with XML names; EMPTY has none, so XmlSerializer writes its member name EMPTY.
 */
using System.Xml.Serialization;

namespace Dorveren.LN.WebClient.Bde
{
    public enum ProcessingScope
    {
        EMPTY,
        [XmlEnum(Name = "request")]
        REQUEST,
        [XmlEnum(Name = "business_entity")]
        BUSINESS_ENTITY,
        [XmlEnum(Name = "business_entity_component")]
        BUSINESS_ENTITY_COMPONENT,
        [XmlEnum(Name = "not_applicable")]
        NOT_APPLICABLE
    }
}
