/*
 * Models the messages in a response, each with code, type, text, source and nested details. Result
 * and Message share this base and differ only in their XML element names, and InformationArea
 * collects a list of Message elements. A message whose text begins with "Identifiers:" can also be
 * read as key/value pairs, which are parsed on first read and cached.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Dorveren.LN.WebClient.Bde {

    public class BaseMessage {
        [XmlIgnore]
        static readonly String IDENTIFIERS = "Identifiers:";

        [XmlElement("messageCode")]
        public String MessageCode { get; set; }
        
        [XmlElement("messageType")]
        public MessageType MessageType { get; set; }
        
        [XmlElement("messageText")]
        public String MessageText { get; set; }
        
        [XmlElement("messageSource")]
        public String MessageSource { get; set; }

        [XmlArray("MessageDetails")]
        public List<Message> MessageDetails { get; set; }

        [XmlIgnore]
        private List<KeyValuePair<String, String>> m_identifiers;

        [XmlIgnore]
        public List<KeyValuePair<String, String>> Identifiers {
            get {
                // Parsing runs while the cache is null; text that yields no pieces leaves it null,
                // so later reads parse again and still return null.
                if (m_identifiers == null && MessageText != null && MessageText.StartsWith(IDENTIFIERS))
                    ParseIdentifiers();
                return m_identifiers;
            }
        }

        [XmlIgnore]
        static readonly Char[] s_identifierSeparator = new Char[] { ',' };
        [XmlIgnore]
        static readonly Char[] s_valueSeparator = new Char[] { '=' };

        private void ParseIdentifiers() {
            { 
                // Example: "Identifiers: a=1, b=" loses the prefix, is trimmed and splits on
                // commas into "a=1" and " b="; empty pieces between commas are dropped.
                String[] identifiers = MessageText.Substring(IDENTIFIERS.Length).Trim().Split(s_identifierSeparator, StringSplitOptions.RemoveEmptyEntries);
                if (identifiers != null && identifiers.Length > 0) {
                    m_identifiers = new List<KeyValuePair<String, String>>();
                    foreach(String identifier in identifiers) {
                        // " b=" splits into the single piece " b", so its pair is ("b", ""); with
                        // "a=1=2" only "a" and "1" are used.
                        String[] keyAndValue = identifier.Split(s_valueSeparator, StringSplitOptions.RemoveEmptyEntries);
                        if (keyAndValue != null && keyAndValue.Length > 0) {
                            String val = keyAndValue.Length > 1? keyAndValue[1]: "";
                            KeyValuePair<String, String> pair = new KeyValuePair<String, String>(keyAndValue[0].Trim(), val.Trim());
                            m_identifiers.Add(pair);
                        }
                    }
                }
            }
        }
    }

    [XmlType("Result")]
    public class ResultMessage: BaseMessage {
    }

    [XmlType("Message")]
    public class Message: BaseMessage {
    }

    [XmlType("InformationArea")]
    public class InformationArea
    {
        [XmlElement("Message")]
        public List<Message> Messages { get; set; }
    }
}
