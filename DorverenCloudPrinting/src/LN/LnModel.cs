/*
 * Request and response types for the LN file transfer messages. Each class's XmlType gives its
 * message name, and public fields become child elements. Every response inherits ErrorMessage,
 * read from an errormessage element, which ProcessRequest turns into an exception when it is set.
 * Responses without fields of their own carry only that error text.
 */
using System.Xml.Serialization;

namespace Dorveren.Cloud.Printing.LN
{
  public abstract class LNRequest
  {
  }

  public abstract class LNResponse
  {
    /// <summary>
    /// Null when the reply has no errormessage element. Any non-null value, even an empty one, is
    /// treated as an error.
    /// </summary>
    [XmlElement("errormessage")]
    public string ErrorMessage { get; set; }
  }


  /**
   * 
   *  Request: checkAppDataFolderRequest
   * 
   */
  [XmlType("checkAppDataFolderRequest")]
  public class CheckAppDataFolderRequest : LNRequest
  {
    public string path;
  }

  /**
   * 
   *  Response: checkAppDataFolderResponse
   * 
   */
  [XmlType("checkAppDataFolderResponse")]
  public class CheckAppDataFolderResponse : LNResponse
  {
    /// <summary>
    /// 1 means true and any other value false, as CheckFolder reads them.
    /// </summary>
    public int exists;
    public int writable;
  }

  /**
   * 
   *  Request: copyAppDataFileToDownloadRequest
   * 
   */
  [XmlType("copyAppDataFileToDownloadRequest")]
  public class CopyAppDataFileToDownloadRequest : LNRequest
  {
    /// <summary>
    /// Path under the download folder's source with forward slashes, as built by CreateLNPath.
    /// </summary>
    public string file;
  }

  /**
   * 
   *  Response: copyAppDataFileToDownloadResponse
   * 
   */
  [XmlType("copyAppDataFileToDownloadResponse")]
  public class CopyAppDataFileToDownloadResponse : LNResponse
  {
    /// <summary>
    /// Name of the temp copy in the download area. DownloadFile streams it to disk and then deletes
    /// it.
    /// </summary>
    public string file;
  }

  /**
   * 
   *  Request: createAppDataFolderRequest
   * 
   */
  [XmlType("createAppDataFolderRequest")]
  public class CreateAppDataFolderRequest : LNRequest
  {
    public string path;
  }

  /**
   * 
   *  Response: createAppDataFolderResponse
   * 
   */
  [XmlType("createAppDataFolderResponse")]
  public class CreateAppDataFolderResponse : LNResponse
  {
  }

  /**
   * 
   *  Request: deleteFileFromDownloadRequest
   * 
   */
  [XmlType("deleteFileFromDownloadRequest")]
  public class DeleteFileFromDownloadRequest : LNRequest
  {
    public string file;
  }

  /**
   * 
   *  Response: deleteFileFromDownloadResponse
   * 
   */
  [XmlType("deleteFileFromDownloadResponse")]
  public class DeleteFileFromDownloadResponse : LNResponse
  {
  }

  /**
   * 
   *  Request: listAppDataFilesRequest
   * 
   */

  [XmlType("listAppDataFilesRequest")]
  public class ListAppDataFilesRequest : LNRequest
  {
    public string parent;

    /// <summary>
    /// Each entry is written as its own exclude element, with no wrapping array element. The array
    /// stays null when no archive folder is excluded, and a null array is not written.
    /// </summary>
    [XmlElement("exclude")]
    public string[] excludes;
  }

  /**
   * 
   *  Response: listAppDataFilesResponse
   * 
   */
  [XmlType("listAppDataFilesResponse")]
  public class ListAppDataFilesResponse : LNResponse
  {
    /// <summary>
    /// Read from repeated file elements. It stays null when none come back, a case
    /// GetFilesForDownload handles.
    /// </summary>
    [XmlElement("file")]
    public string[] files;
  }

  /**
   * 
   *  Request: listAppDataFoldersRequest
   * 
   */
  [XmlType("listAppDataFoldersRequest")]
  public class ListAppDataFoldersRequest : LNRequest
  {
    public string parent;
  }

  /**
   * 
   *  Response: listAppDataFoldersResponse
   * 
   */
  [XmlType("listAppDataFoldersResponse")]
  public class ListAppDataFoldersResponse : LNResponse
  {
    /// <summary>
    /// Read from repeated folder elements. It stays null when none come back, a case ListFolders
    /// handles.
    /// </summary>
    [XmlElement("folder")]
    public string[] folders;
  }

  /**
   * 
   *  Request: moveDownloadToAppDataArchiveRequest
   * 
   */
  [XmlType("moveDownloadToAppDataArchiveRequest")]
  public class MoveDownloadToAppDataArchiveRequest : LNRequest
  {
    public string src;
    /// <summary>
    /// Null when archiving is off, and then not written.
    /// </summary>
    public string target;
  }

  /**
   * 
   *  Response: moveDownloadToAppDataArchiveResponse
   * 
   */
  [XmlType("moveDownloadToAppDataArchiveResponse")]
  public class MoveDownloadToAppDataArchiveResponse : LNResponse
  {
  }

  /**
   * 
   *  Request: moveUploadToAppDataFolderRequest
   * 
   */
  [XmlType("moveUploadToAppDataFolderRequest")]
  public class MoveUploadToAppDataFolderRequest : LNRequest
  {
    /// <summary>
    /// src is the value returned by the upload and target is the LN path. rename is 0 when
    /// overwrite is on and 1 otherwise.
    /// </summary>
    public string src;
    public string target;
    public int rename;    
  }

  /**
   * 
   *  Response: moveUploadToAppDataFolderResponse
   * 
   */
  [XmlType("moveUploadToAppDataFolderResponse")]
  public class MoveUploadToAppDataFolderResponse : LNResponse
  {
  }
}
