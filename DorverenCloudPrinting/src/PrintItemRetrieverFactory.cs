using log4net;
using System;
using System.Xml;

namespace Dorveren.Cloud.Printing
{
    public class PrintItemRetrieverFactory
    {
        private const string DEFAULT_RETRIEVER_TYPE = "Dorveren.Cloud.Printing.LN.LNPrintItemRetriever";

        // xpath for selecting node that specifies the type of retriever to use.
        private const string XPATH_RETRIEVER_TYPE = "./itemRetriever[@type]";

        private static readonly ILog log = LogManager.GetLogger(typeof(PrintItemRetrieverFactory));

        private static PrintItemRetrieverFactory factory = new PrintItemRetrieverFactory();
        public static PrintItemRetrieverFactory Instance
        {
            get { return factory; }
        }

        public IPrintItemRetriever CreateItemRetriever(XmlNode connectionConfig)
        {
            IPrintItemRetriever retriever = null;

            // get the xml node under ConnectionProperties that specifies the retriever type
            string retrieverTypeName = DEFAULT_RETRIEVER_TYPE;
            XmlNode itemRetrieverNode = connectionConfig.SelectSingleNode(XPATH_RETRIEVER_TYPE);

            // if a type was specified, create it and use as our retriever. otherwise use default.
            if (itemRetrieverNode != null)
            {
                retrieverTypeName = ((XmlElement)itemRetrieverNode).GetAttribute(Constants.ATTR_TYPE);
            }

            try
            {
                Type type = Type.GetType(retrieverTypeName);
                retriever = (IPrintItemRetriever)Activator.CreateInstance(type);
                log.DebugFormat("Created a PrintItemRetriever of type {0}", type.Name);
            }
            catch (Exception ex)
            {
                log.Error(@"Creation of custom PrintItemRetriever failed. Using standard LNPrintItemRetriever instead.", ex);
                retriever = new LN.LNPrintItemRetriever();
            }
            retriever.Configuration = connectionConfig;

            return retriever;
        }
    }
}
