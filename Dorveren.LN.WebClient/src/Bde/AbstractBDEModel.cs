/*
 * Base model holding an action type that is serialized as an XML attribute.
 */
using System.Xml.Serialization;

namespace Dorveren.LN.WebClient.Bde
{
    public class AbstractBDEModel {

        /// <summary>
        /// XmlSerializer leaves actionType out when the value equals ActionType.EMPTY.
        /// </summary>
        [System.Xml.Serialization.XmlAttributeAttribute("actionType")]
        [System.ComponentModel.DefaultValueAttribute(ActionType.EMPTY)]
        public ActionType ActionType { get; set; }
    }
}
