/*
 * Holds one configured transfer folder, read from its XML element. The source, target and archive
 * paths come from child elements, and the name and flags come from attributes. Subclasses only
 * pass the element through. ConfigurationComplete tells callers whether the paths needed for a
 * transfer are set.
 */
using System;
using System.Xml;
using log4net;
using Dorveren.Cloud.Printing.Utils;

namespace Dorveren.Cloud.Printing
{
  public abstract class TransferFolder
  {
    public string SourceFolder { get; set; }
    public string TargetFolder { get; set; }
    public string ArchiveFolder { get; set; }
    public string Name { get; set; }
    public bool IsEnabled { get; set; }
    public bool DoArchive { get; set; }
    public bool DoOverwrite { get; set; }

    /// <summary>
    /// A null element leaves the strings null and the flags false.
    /// </summary>
    public TransferFolder(XmlElement folderConfig)
    {
      Initialize(folderConfig);
    }

    /**
     * Ensure that the folder configuration is complete: true, if required paths are defined
     */
    public bool ConfigurationComplete()
    {
      if (string.IsNullOrWhiteSpace(SourceFolder))
      {
        return false;
      }
      if (string.IsNullOrWhiteSpace(TargetFolder))
      {
        return false;
      }
      if (DoArchive && (string.IsNullOrWhiteSpace(ArchiveFolder)))
      {
        return false;
      }
      return true;
    }

    private void Initialize(XmlElement folderConfig)
    {
      if (folderConfig == null)
      {
        return;
      }

      Name = folderConfig.GetAttribute(Constants.ATTR_NAME);
      // Each flag is true unless the attribute equals "False", ignoring case. For example,
      // enabled="false" gives false, while a missing attribute, "0" or "no" all give true.
      IsEnabled = !(Boolean.FalseString.Equals(folderConfig.GetAttribute(Constants.ATTR_ENABLED), StringComparison.InvariantCultureIgnoreCase));
      DoArchive = !(Boolean.FalseString.Equals(folderConfig.GetAttribute(Constants.ATTR_ARCHIVE), StringComparison.InvariantCultureIgnoreCase));
      DoOverwrite = !(Boolean.FalseString.Equals(folderConfig.GetAttribute(Constants.ATTR_OVERWRITE), StringComparison.InvariantCultureIgnoreCase));
      SourceFolder = GetChildNodeValue(folderConfig, Constants.TAG_SOURCE);
      TargetFolder = GetChildNodeValue(folderConfig, Constants.TAG_TARGET);
      ArchiveFolder = GetChildNodeValue(folderConfig, Constants.TAG_ARCHIVE);
    }

    private string GetChildNodeValue(XmlElement element, string childTag)
    {
      // Only direct children are searched. A missing child yields an empty string, which
      // ConfigurationComplete rejects for source and target.
      XmlNode childNode = element.SelectSingleNode ("./" + childTag);
      if (childNode != null )
      {
        return childNode.InnerText;
      }
      return String.Empty;
    }
  }
}
