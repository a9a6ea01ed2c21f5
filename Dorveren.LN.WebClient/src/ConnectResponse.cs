using System.Xml.Serialization;

namespace Dorveren.LN.WebClient
{
    /// <summary>
    /// Xml result of Connect command
    /// </summary>
    public class ConnectResponse
    {
        /// <summary>
        /// company number
        /// </summary>
        [XmlElement("company")]
        public int Company { get; set; }

        /// <summary>
        /// company description
        /// </summary>
        [XmlElement("companydesc")]
        public string Companydesc { get; set; }

        /// <summary>
        /// current program pack
        /// </summary>
        [XmlElement("currentpack")]
        public string Currentpack { get; set; }

        /// <summary>
        /// first day of week for calendar related activities.
        /// 1 = Monday, 2 = Tuesday, .. , 7 = Sunday
        /// </summary>
        [XmlElement("firstdayofweek")]
        public int Firstdayofweek { get; set; }

        /// <summary>
        /// logged in user
        /// </summary>
        [XmlElement("lnuser")]
        public string Lnuser { get; set; }

        /// <summary>
        /// Logged in user description
        /// </summary>
        [XmlElement("userdesc")]
        public string LnuserDescription { get; set; }

        /// <summary>
        /// session timeout
        /// </summary>
        [XmlElement("timeout")]
        public int Timeout { get; set; }
    }
}
