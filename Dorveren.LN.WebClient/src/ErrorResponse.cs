using System.Xml.Serialization;

namespace Dorveren.LN.WebClient
{
    /// <summary>
    /// Represents an original, (unmapped) error response returned from a service.
    /// </summary> 
    [XmlType("error")]
    public class ErrorResponse
    {
        /// <summary>
        /// Represents the message property within the service error response.
        /// </summary>
        [XmlElement("message")]
        public string Message { get; set; }

        /// <summary>
        /// Represents the info property within the service error response.
        /// </summary>
        [XmlElement("info")]
        public string Info { get; set; }
        
        /// <summary>
        /// Represents the stacktrace property within the service error response.
        /// </summary>
        [XmlElement("stacktrace")]
        public string Stacktrace { get; set; }

        /// <summary>
        /// Represents a disconnected error response.
        /// </summary>
        [XmlElement("disconnected")]
        public bool Disconnected { get; set; }
    }
}
