/*
 * Holds the settings for one LN connection, either passed directly to a constructor or read from
 * an XML configuration node. From XML, each setting is the inner text of one child of the
 * lnConnection element, and the connection name comes from an attribute on the node given. The
 * password is kept as given; LNConnection decrypts it when building a client.
 */
using System;
using System.Xml;

namespace Dorveren.Cloud.Printing.LN
{
    public class LNConnectionParameters
    {
        public String AuthenticationType { get; private set; }

        public String BaseURL { get; private set; }

        public String Environment { get; private set; }

        public String Username { get; private set; }

        public String Password { get; private set; }

        public String Command { get; private set; }

        public String IonapiJson { get; private set; }

        public String ConnectionName { get; private set; }

        public LNConnectionParameters(XmlNode connectionConfig)
        {
            Init(connectionConfig);
        }

        /// <summary>
        /// The password is stored unchanged, as LNConnection decrypts it before use.
        /// </summary>
        public LNConnectionParameters(String authenticationType, String baseURL, String environment, String username, String encryptedPassword, String command,
            String ionapiJson, String connectionName)
        {
            AuthenticationType = authenticationType;
            BaseURL = baseURL;
            Environment = environment;
            Username = username;
            Password = encryptedPassword;
            Command = command;
            IonapiJson = ionapiJson;
            ConnectionName = connectionName;
        }

        private void Init(XmlNode connectionConfig)
        {
            // With a null node every setting, the name included, stays null.
            if (connectionConfig == null)
            {
                return;
            }

            // Settings come only from the lnConnection element of the item retriever whose type is
            // LNPrintItemRetriever; if that element is missing, every setting stays null.
            XmlNode connSection = connectionConfig.SelectSingleNode("./itemRetriever[@type='Dorveren.Cloud.Printing.LN.LNPrintItemRetriever']/lnConnection");

            AuthenticationType = ReadNodeValue(connSection, "./authenticationType");

            Username = ReadNodeValue(connSection, "./username");

            Password = ReadNodeValue(connSection, "./password");

            BaseURL = ReadNodeValue(connSection, "./baseURL");

            Environment = ReadNodeValue(connSection, "./environment");

            Command = ReadNodeValue(connSection, "./command");

            IonapiJson = ReadNodeValue(connSection, "./ionapiJson");

            // The name attribute is read from the node passed in, not from the lnConnection
            // element; with no such attribute ConnectionName stays null.
            if (connectionConfig.Attributes != null)
            {
                XmlAttribute nameAttr = connectionConfig.Attributes[Constants.ATTR_NAME];
                if (nameAttr != null)
                {
                    ConnectionName = nameAttr.Value;
                }
            }
        }

        /// <summary>
        /// Returns null for an absent element or parent, so callers can tell a missing setting from
        /// an empty one.
        /// </summary>
        private String ReadNodeValue(XmlNode parentNode, String xpath)
        {
            XmlNode node = parentNode == null ? null : parentNode.SelectSingleNode(xpath);
            if (node != null)
            {
                // InnerText joins the text of all descendants, so an element with child elements
                // yields their texts run together.
                return node.InnerText;
            }
            return null;
        }
    }
}
