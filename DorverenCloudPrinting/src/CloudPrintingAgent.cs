/*
 * Keeps one ConnectionAgent per configured connection, indexed by its name, inside a single shared
 * instance. Start loads the configuration, collects the name of every connection element that has
 * one, looks that element up again by name, builds an agent from it, registers it and starts it.
 * Stop stops each registered agent, empties the map and clears the LN message handler cache.
 * Reload is Stop followed by Start, so every connection is rebuilt from freshly loaded
 * configuration.
 */
using System;
using System.Collections.Generic;
using log4net;
using System.Xml;

namespace Dorveren.Cloud.Printing
{
    public class CloudPrintingAgent
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(CloudPrintingAgent));

        /// <summary>
        /// Filled only by Start and emptied by Stop. Start uses Add, so a second Start without a
        /// Stop in between, or two connections sharing a name, throws on the duplicate key.
        /// </summary>
        private Dictionary<string, ConnectionAgent> connectionAgentsByID = new Dictionary<string, ConnectionAgent>();

        #region Singleton

        private static CloudPrintingAgent singleton = new CloudPrintingAgent();

        public static CloudPrintingAgent Instance()
        {
            return singleton;
        }

        #endregion

        public void Stop()
        {
            log.Debug("Stopping CloudPrintingAgent");
            foreach (ConnectionAgent connectionAgent in connectionAgentsByID.Values)
            {
                connectionAgent.Stop();
            }
            connectionAgentsByID.Clear();

            LN.LNMessageHandlerCache.Clear();
            log.Debug("Stopping CloudPrintingAgent completed");
        }

        public void Start()
        {
            log.Debug("Starting CloudPrintingAgent");

            Configuration configuration = Configuration.Instance;
            configuration.Load();

            foreach (string connectionID in GetConfiguredConnectionIDs(configuration))
            {
                ConnectionAgent connectionAgent = CreateConnectionAgent(connectionID, configuration);
                // The agent is registered before its Start is called, so an agent whose start
                // throws is still reached by a later Stop.
                connectionAgentsByID.Add(connectionID, connectionAgent);
                connectionAgent.Start();
            }

            log.Debug("Starting CloudPrintingAgent completed");
        }

        public void Reload()
        {
            log.Debug("Reloading CloudPrintingAgent");
            Stop();
            Start();
            log.Debug("Reloading CloudPrintingAgent completed");
        }

        private List<string> GetConfiguredConnectionIDs(Configuration configuration)
        {
            List<string> connectionIDs = new List<string>();

            foreach (XmlNode connectionConfig in configuration.GetXmlNodes("./connection[@name]"))
            {
                connectionIDs.Add(((XmlElement)connectionConfig).GetAttribute(Constants.ATTR_NAME));
            }

            return connectionIDs;
        }

        private ConnectionAgent CreateConnectionAgent(string connectionID, Configuration config)
        {
            // The name is quoted as an XPath literal, so it may contain an apostrophe.
            XmlNode connectionConfig = config.GetXmlNode(String.Format("./connection[@name={0}]", FileShareItemPrinter.ToXPathLiteral(connectionID)));
            return new ConnectionAgent(connectionID, connectionConfig);
        }
    }
}
