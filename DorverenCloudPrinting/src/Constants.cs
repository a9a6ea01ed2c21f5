/*
 * Shared constants: the tag and attribute names of the XML configuration, the appSettings key and
 * default file name used to find that file, the authentication type values and assorted
 * application names and indexes.
 */
namespace Dorveren.Cloud.Printing
{
  public class Constants
  {
    /// <summary>
    /// Resolved against the executing assembly's directory when no configFilePath setting is
    /// present.
    /// </summary>
    public const string CONFIG_FILE_NAME = "CloudPrintingConfig.xml";

    // XML tag names
    public const string TAG_ROOT = "cloudPrinting";
    /// <summary>
    /// Element names. TAG_ROOT is created as the document element when the file has none, and
    /// source, target and archive are read as direct children of a transfer folder element.
    /// </summary>
    public const string TAG_CONNECTION = "connection";
    public const string TAG_ITEMRETRIEVER = "itemRetriever";
    public const string TAG_PRINTER = "printer";
    public const string TAG_FILESHARE = "fileShare";
    public const string TAG_ITEMPRINTER = "itemPrinter";
    public const string TAG_LN_CONNECTION = "lnConnection";
    public const string TAG_LN_AUTHENTICATION_TYPE = "authenticationType";
    public const string TAG_LN_USERNAME = "username";
    public const string TAG_LN_PASSWORD = "password";
    public const string TAG_LN_BASE_URL = "baseURL";
    public const string TAG_LN_ENVIRONMENT = "environment";
    public const string TAG_LN_COMMAND = "command";
    public const string TAG_LN_IONAPI_JSON = "ionapiJson";
    public const string TAG_LN_IONAPI_FILE = "ionapiFile";
    public const string TAG_SAVE = "SaveConfig";
    public const string TAG_REVERT = "Revert";
    public const string TAG_DOWNLOAD_FOLDER = "downloadFolder";
    public const string TAG_UPLOAD_FOLDER = "uploadFolder";
    public const string TAG_SOURCE = "source";
    public const string TAG_TARGET = "target";
    public const string TAG_ARCHIVE = "archive";

    // XML attribute names
    public const string ATTR_NAME = "name";
    /// <summary>
    /// Attribute names. On a folder element, enabled, archive and overwrite count as true unless
    /// their value is False, in any letter case.
    /// </summary>
    public const string ATTR_PATH = "path";
    public const string ATTR_OVERWRITE_EXISTING = "overwriteExisting";
    public const string ATTR_COMMAND = "command";
    public const string ATTR_COMMAND_TIMEOUT = "commandTimeout";
    public const string ATTR_DELETE_FILE_AFTER_COMMAND = "deleteFileAfterCommand";
    public const string ATTR_TYPE = "type";
    public const string ATTR_ENABLED = "enabled";
    public const string ATTR_ALL_PRINTERS = "allPrinters";
    public const string ATTR_POLLING_INTERVAL = "pollingInterval";
    public const string ATTR_KEEP_OPEN = "keepOpen";    
    public const string ATTR_ARCHIVE = "archive";
    public const string ATTR_OVERWRITE = "overwrite";

    public const string APPLICATION_NAME = "DorverenCloudPrinting";
    /// <summary>
    /// The appSettings key whose value, when set and non-empty, replaces CONFIG_FILE_NAME.
    /// </summary>
    public const string KEY_CONFIG_FILE_PATH = "configFilePath";
    public const string SERVICE_NAME = "DorverenCloudPrinting";

    public const int ICON_INDEX_PRINTER = 2;
    public const int ICON_INDEX_FILESHARE = 5;
    public const int ICON_INDEX_DOWNLOAD_FOLDER = 6;
    public const int ICON_INDEX_UPLOAD_FOLDER = 7;

    public const string AUTHENTICATION_TYPE_BASIC = "Basic";
    public const string AUTHENTICATION_TYPE_OAUTH2 = "OAuth2";

    public const string REGISTRY_KEY = "{6AE47092-4BD5-4D50-B2E9-0D5966D7B18E}";

    public const string FAILURES_FOLDER = "failures";

  }
}
