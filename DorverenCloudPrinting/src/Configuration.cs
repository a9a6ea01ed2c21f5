/*
 * Loads, saves and queries one XML settings file through a single process-wide instance. The file
 * path comes from an appSettings entry or a default name, and is resolved against the directory of
 * the executing assembly. The constructor does not read the file, so callers must call Load first.
 * Until then, and whenever the document has no root, queries run against a fresh root element.
 * Load and Save log failures instead of throwing them.
 */
using System;
using System.Configuration;
using System.Reflection;
using System.IO;
using System.Xml;


namespace Dorveren.Cloud.Printing
{
  public class Configuration
  {
    private static Configuration instance = new Configuration();

    public static Configuration Instance { get { return instance; } }

    private XmlDocument configDocument;
    private string configFile;

    private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(Configuration));

    private Configuration()
    {
      string configFilePath = ConfigurationManager.AppSettings[Constants.KEY_CONFIG_FILE_PATH];

      if (string.IsNullOrEmpty(configFilePath))
      {
        configFilePath = Constants.CONFIG_FILE_NAME;
      }

      // The code base is an escaped file URI, so it goes through Uri.LocalPath to become a local
      // path before the directory is taken.
      string exePath = Assembly.GetExecutingAssembly().EscapedCodeBase;
      string exeDirectory = Path.GetDirectoryName(new Uri(exePath).LocalPath);
      // Path.Combine returns a rooted second argument unchanged, so an absolute configFilePath
      // replaces the directory. For example, with no setting and the assembly in C:\svc, the
      // result is C:\svc\CloudPrintingConfig.xml.
      configFile = Path.Combine(exeDirectory, configFilePath);

      configDocument = new XmlDocument();
      GetRootElement();
    }

    public void Save()
    {
      try
      {
        configDocument.Save(configFile);
      }
      catch (Exception e)
      {
        log.ErrorFormat("Saving the configuration file failed: {0}", e.Message);
      }
    }

    public void Load()
    {
      try
      {
        configDocument.Load(configFile);
      }
      catch (Exception e)
      {
        log.ErrorFormat("Loading the configuration file failed: {0}", e.Message);
      }     
    }

    /// <summary>
    /// Creates and appends the root element when the document is empty, so XPath queries never run
    /// against a null root.
    /// </summary>
    private XmlElement GetRootElement()
    {
      XmlElement config = configDocument.DocumentElement;
      if (config == null)
      {
        config = configDocument.CreateElement(Constants.TAG_ROOT);
        configDocument.AppendChild(config);
      }

      return config;
    }

    /// <summary>
    /// XPath expressions are evaluated relative to the root element, not the document.
    /// </summary>
    public XmlNodeList GetXmlNodes(string xpath)
    {
      return GetRootElement().SelectNodes(xpath);
    }

    public XmlNode GetXmlNode(string xpath)
    {
      return GetRootElement().SelectSingleNode(xpath);
    }
  }
}
