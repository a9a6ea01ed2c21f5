using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;

namespace Dorveren.LN.WebClient.Bde {
    [XmlType("ControlArea")]
    public class ControlArea {
        /// <summary>
        /// DefaultValue matches the type's own default, so a zero here is left out of the XML and
        /// the server sees no iterator.
        /// </summary>
        [DefaultValue(0)]
        [XmlElement("iteratorID")]
        public int IteratorId { get; set; }

        [DefaultValue(0)]
        [XmlElement("iteratorFetchSize")]
        public int IteratorFetchSize { get; set; }

        [DefaultValue(0)]
        [XmlElement("maxNumberOfObjects")]
        public int MaxNumberOfObjects { get; set; }

        /// <summary>
        /// Written as an attribute on ControlArea, not as a child element; omitted while false.
        /// </summary>
        [DefaultValue(false)]
        [XmlAttribute("LocalTime")]
        public bool LocalTime { get; set; }

        public Filter Filter { get; set; }

        [XmlArray("Selection")]
        [XmlArrayItem("selectionAttribute")]
        public List<string> SelectionAttributes { get; set; }

        [XmlElement("processingScope")]
        [DefaultValue(ProcessingScope.EMPTY)]
        public ProcessingScope ProcessingScope { get; set; }

        [XmlElement("mobileId")]
        public string MobileId { get; set; }

        /// <summary>
        /// Left out of the XML only when -1, so a location of 0 is still sent. Starts at -1, so a
        /// control area that never sets it sends no location.
        /// </summary>
        [XmlElement("mobileLocn")]
        [DefaultValue(-1)]
        public int Locn { get; set; } = -1;

        [XmlElement("paging")]
        public string Paging { get; set; }
    }
}
