/*
 * Moves files between local folders and the LN appdata area by sending typed request objects
 * through an LN message handler and blocking on each reply. A download lists the source folder,
 * copies each file to a temp file in the download area, streams that to disk, moves the source to
 * its archive and then deletes the temp file. Temp files that cannot be deleted are kept in a
 * FailedDownloads store. A background pass, started after each successful listing, retries those
 * deletes. An upload streams a local file up, then asks LN to move it into the target folder. The
 * handler comes either from the cache or from an LNConnection, and only the latter is disposed
 * here.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using log4net;
using Newtonsoft.Json;
using Dorveren.Cloud.Printing.Utils;
using System.Threading.Tasks;

namespace Dorveren.Cloud.Printing.LN
{
  public class LNFileTransferHandler : IFileTransferHandler, IDisposable
  {
    private static readonly ILog log = LogManager.GetLogger(typeof(LNFileTransferHandler));
    private LNMessageHandler messageHandler;
    private bool messageHandlerFromCache;
    /// <summary>
    /// Temp files whose deletion failed, keyed by file path and folder name. DownloadFile consults
    /// this store before it fetches the same file again, and RetryFailedDeletes empties it.
    /// </summary>
    private FailedDownloads failures = new FailedDownloads();
    /// <summary>
    /// Holds the last task started by RetryFailedDeletes, or null when none was started.
    /// </summary>
    private Task retryTask;
    /// <summary>
    /// Set while a retry pass runs, so a second listing does not start another pass over the same
    /// entries. The pass clears it in its finally block.
    /// </summary>
    private bool retryTaskRunning;

    private bool disposed = false;

    /// <summary>
    /// Leaves the handler unset. The first MessageHandler access takes a shared one from the cache,
    /// keyed by this configuration's name attribute.
    /// </summary>
    public LNFileTransferHandler(XmlNode connectionConfig)
    {
      Configuration = connectionConfig;
    }

    /// <summary>
    /// Builds a handler that this instance owns, so Dispose disposes it.
    /// </summary>
    public LNFileTransferHandler(LNConnection connection)
    {
      messageHandler = new LNMessageHandler(connection);
    }

    /// <summary>
    /// Lazily taken from the cache. Setting it replaces the instance, and Dispose then disposes
    /// whatever is held, except a cached handler.
    /// </summary>
    public LNMessageHandler MessageHandler
    {
      get
      {
        if (messageHandler == null)
        {
          messageHandler = LNMessageHandlerCache.Get(Configuration);
          messageHandlerFromCache = true;
        }
        return messageHandler;
      }
      set { messageHandler = value; messageHandlerFromCache = false; }
    }

    public XmlNode Configuration { get; set; }
    
    public List<string> GetFilesForDownload(DownloadFolder folder)
    {
      log.DebugFormat("Retrieving files in download folder '{0}'", folder.Name);
      ListAppDataFilesRequest request = new ListAppDataFilesRequest();
      // LN paths use forward slashes, so Windows separators in the configured source are
      // converted.
      request.parent = folder.SourceFolder.Replace('\\', '/');
      // An archive folder inside the source folder is excluded from the listing; otherwise
      // archived files would be downloaded again. For example, source "in" with archive "in/done"
      // sends the exclude "done". Both paths are compared with forward slashes.
      if (folder.DoArchive && folder.ArchiveFolder.Replace('\\', '/').StartsWith(request.parent + "/"))
      {
        string excludedFolder = folder.ArchiveFolder.Substring(folder.SourceFolder.Length + 1).Replace('\\', '/');
        request.excludes = new string[1]{ excludedFolder};
      }

      try
      {
        ListAppDataFilesResponse response = ProcessRequest<ListAppDataFilesRequest, ListAppDataFilesResponse>(request);

        // The retry pass runs in the background and is not awaited here. RetryFailedDeletes
        // returns null when a pass is already running or nothing failed.
        retryTask = RetryFailedDeletes();

        // A reply with no file elements leaves the array null, and an empty list is returned
        // instead.
        if (response.files == null)
        {
          log.DebugFormat("No files available in download folder '{0}", folder.Name);
          return new string[0].ToList();
        }

        log.DebugFormat("Retrieved {0} files in download folder '{1}'", response.files.Length, folder.Name);
        return response.files.ToList();
      }
      catch (LibraryUnavailableException)
      {
        // d.o.w.n.f.i.l.e.-.l.i.s.t.i.n.g. is mandatory
        throw;
      }
      catch (Exception e)
      {
        // Any other failure, including a backend error, is logged and treated as an empty folder
        // rather than thrown.
        log.ErrorFormat("Could not retrieve files in download folder '{0}': {1}", folder.Name, e.Message);
        return new string[0].ToList();
      }
     }

    /// <summary>
    /// Downloads one file of a download folder and throws FileTransferException on any failure. It
    /// returns without throwing when a leftover temp file from an earlier attempt still cannot be
    /// deleted.
    /// </summary>
    public void DownloadFile(DownloadFolder folder, string filePath)
    {
      log.DebugFormat("Trying to download file '{0}' in download folder '{1}'", filePath, folder.Name);

      try
      {
        // An entry here means an earlier attempt for this folder and path could not delete its
        // temp file. The download goes ahead only once that file is gone.
        string tmpFile = failures.TempFile(folder, filePath);
        if (tmpFile != null)
        {
          // There's still a tmp file for this combination of download folder and file path.  Try delete again ...
          log.DebugFormat("Old temp file '{0}' is still present for '{1}'", tmpFile, filePath);
          if (DeleteFileFromDownloadArea(tmpFile))
          {
            log.DebugFormat("Old temp file '{0}' has been removed now", tmpFile);
            failures.RemoveByKey(folder, filePath);
          }
          else
          {
            // can't remove previous temp file and lined up for repeated removal. Skip download this time
            log.ErrorFormat("Skipping repeated download for file '{0}' because of failure to remove '{1}' from download area", filePath, tmpFile);
            return;
          }
        }

        // Resolved before any request to LN, so a path that escapes the target folder fails before
        // a temp file is created.
        string localTarget = ResolveLocalPath(folder.TargetFolder, filePath);

        // Create a temp file on the appdata/download folder
        CopyAppDataFileToDownloadRequest request = new CopyAppDataFileToDownloadRequest();
        // Builds the LN path under the source folder. The response names the temp copy in the
        // download area.
        request.file = CreateLNPath(folder, filePath);
        CopyAppDataFileToDownloadResponse response = ProcessRequest<CopyAppDataFileToDownloadRequest, CopyAppDataFileToDownloadResponse>(request);
        string downloadedTempFile = response.file;

        // now download the file to the server's file system
        if (!folder.DoOverwrite)
        {
          // With overwrite off, an existing local file keeps its name and the new file gets a
          // numbered suffix. With overwrite on, the FileStream in DownloadUsingLNWebClient
          // truncates the existing file.
          localTarget = EnsureUniqueName(localTarget);
        }
        // Subfolders in the relative path may not exist locally yet.
        EnsureParentFolderExists(localTarget);

        // A failed transfer tries to delete the temp copy at once and records it only if that
        // delete fails. The exception thrown here is rewrapped by the catch below.
        if (!DownloadUsingLNWebClient(downloadedTempFile, localTarget))
        {
          string errorMessage = string.Format("Failed to download file '{0}' from download area", downloadedTempFile);
          if (!DeleteFileFromDownloadArea(downloadedTempFile))
          {
            failures.Add(folder, filePath, downloadedTempFile);
          }
          throw new FileTransferException(errorMessage);
        }

        // file has been retrieved.  Move to folder archive ...
        MoveDownloadToAppDataArchiveRequest archiveRequest = new MoveDownloadToAppDataArchiveRequest();
        // This step runs only after a successful local write, so a failed download leaves the
        // source in place for the next listing.
        archiveRequest.src = CreateLNPath(folder, filePath);
        if (folder.DoArchive)
        {
          // For example, archive in/done with path a.pdf gives in/done/a.pdf. With archiving off,
          // target stays null and only src is sent.
          archiveRequest.target = Path.Combine(folder.ArchiveFolder, filePath).Replace('\\', '/');
        }
        ProcessRequest<MoveDownloadToAppDataArchiveRequest, MoveDownloadToAppDataArchiveResponse>(archiveRequest);

        // A failed cleanup does not fail the download. The temp file is queued for a later retry
        // instead.
        if (!DeleteFileFromDownloadArea(downloadedTempFile))
        {
          failures.Add(folder, filePath, downloadedTempFile);
        }
      }
      catch (Exception e)
      {
        // Every failure here, including a FileTransferException thrown above, surfaces as a new
        // FileTransferException that carries the innermost exception's message. No inner exception
        // is attached.
        string errorMessage = string.Format("Downloading file '{0}' from download folder '{1}' failed: '{2}'", filePath, folder.Name, e.GetBaseException().Message);
        log.Error(errorMessage);
        throw new FileTransferException(errorMessage);
      }
    }

    /// <summary>
    /// Returns true on success, and also for a null or empty name, since there is nothing to
    /// delete. A request failure is logged and becomes false.
    /// </summary>
    private bool DeleteFileFromDownloadArea(string fileName)
    {
      if (!string.IsNullOrEmpty(fileName))
      {
        DeleteFileFromDownloadRequest deleteRequest = new DeleteFileFromDownloadRequest();
        deleteRequest.file = fileName;
        try
        {
          ProcessRequest<DeleteFileFromDownloadRequest, DeleteFileFromDownloadResponse>(deleteRequest);
        }
        catch (Exception e)
        {
          log.WarnFormat("Failed to remove file '{0}' from download area.  {1}: {2}", fileName, e.GetType().Name, e.GetAllMessages());
          return false;
        }
      }
      return true;
    }

    /// <summary>
    /// Starts one background pass that tries to delete every recorded temp file. It returns null
    /// when a pass is already running or the store is empty.
    /// </summary>
    private Task RetryFailedDeletes()
    {
      if (retryTaskRunning || failures.Empty)
      {
        return null;
      }

      retryTaskRunning = true;
      return Task.Run(() =>
      {
        log.Debug("Running task for retrying previously failed deletions of tmp files");
        List<string> succeeded = new List<string>();
        try
        {
          // StartBusy and EndBusy bracket the pass on the handler. EndBusy sits in finally, so it
          // runs even after an exception.
          MessageHandler.StartBusy();
          // ConcurrentDictionary.Values returns a snapshot, so entries that downloads add during
          // the pass are not visited.
          foreach (string tmpFile in failures.ValueIterator())
          {
            if (DeleteFileFromDownloadArea(tmpFile))
            {
              succeeded.Add(tmpFile);
              log.DebugFormat("Retry succeeded -- file '{0}' has been removed", tmpFile);
            }
            else
            {
              log.DebugFormat("Retry failed -- file '{0}' could not be removed", tmpFile);
            }
          }
        }
        catch (Exception e)
        {
          log.ErrorFormat("{0} when retrying failed deletions: {1}", e.GetType().Name, e.Message);
        }
        finally
        {
          MessageHandler.EndBusy();
          // Successful entries are removed by value only after the loop has finished. A value that
          // is no longer present is ignored.
          foreach (string tmpFile in succeeded)
          {
            failures.RemoveByValue(tmpFile);
          }
          log.DebugFormat("{0} failed deletion(s) remaining.", failures.Count);
          retryTaskRunning = false;
        }
      });
    }

    /// <summary>
    /// Returns the path unchanged when no file exists there. Otherwise it tries numbered names: if
    /// report.pdf is taken it tries report_1.pdf, then report_2.pdf, and so on. The search stops at
    /// counter 1000, and that name is returned as it is.
    /// </summary>
    private string EnsureUniqueName(string filePath)
    {
      if (!File.Exists(filePath))
      {
        return filePath;
      }

      string folder = Path.GetDirectoryName(filePath);
      string name = Path.GetFileNameWithoutExtension(filePath);
      string ext = Path.GetExtension(filePath);
      if (ext == null)
      {
        ext = string.Empty;
      }
      int counter = 1;
      string newFilePath = string.Format("{0}\\{1}_{2}{3}", folder, name, counter, ext);

      while (File.Exists(newFilePath) && counter < 1000)
      {
        newFilePath = string.Format("{0}\\{1}_{2}{3}", folder, name, ++counter, ext);
      }

      return newFilePath;
    }

    /// <summary>
    /// Resolves relativePath under baseFolder and rejects any result outside it. For example, base
    /// C:\out with a\b.pdf gives C:\out\a\b.pdf, while ..\b.pdf gives C:\b.pdf, which lacks the
    /// C:\out\ prefix and throws. The trailing separator keeps C:\outx from passing as inside
    /// C:\out.
    /// </summary>
    private static string ResolveLocalPath(string baseFolder, string relativePath)
    {
      string basePath = Path.GetFullPath(baseFolder);
      string fullPath = Path.GetFullPath(Path.Combine(basePath, relativePath));
      string prefix = basePath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
      if (!fullPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
      {
        throw new FileTransferException(string.Format("File '{0}' resolves to a location outside of target folder '{1}'", relativePath, baseFolder));
      }
      return fullPath;
    }

    /// <summary>
    /// Failures are only logged, so the FileStream opened afterwards fails on its own if the folder
    /// is still missing.
    /// </summary>
    private void EnsureParentFolderExists(string filePath)
    {
      try
      {
        string parentFolder = Path.GetDirectoryName(filePath);
        Directory.CreateDirectory(parentFolder);
      }
      catch (Exception e)
      {
        log.ErrorFormat("Failed to check/create parent folder of file '{0}': {1}", filePath, e.Message);
      }
    }

    /// <summary>
    /// Streams a download-area file to a local file, truncating any existing one. It returns false
    /// when the transfer itself fails. Errors from opening the file or the connection propagate to
    /// the caller.
    /// </summary>
    private bool DownloadUsingLNWebClient(string remoteSourceFile, string localTargetFile)
    {

      log.DebugFormat("Downloading remote file '{0}' to '{1}'", remoteSourceFile, localTargetFile);
      try
      {
        MessageHandler.StartBusy();
        using (Stream outstream = new FileStream(localTargetFile, FileMode.Create, FileAccess.Write))
        {
          MessageHandler.Connection.OpenConnectionAsync().Wait();
          Task downloadTask = MessageHandler.Connection.DownloadToStream(remoteSourceFile, outstream);
          try
          {
            downloadTask.Wait();
          }
          catch (Exception e)
          {
            Exception ie = e.GetBaseException();
            log.ErrorFormat("Downloading file '{0}' to '{1}' failed with {2} - {3}", remoteSourceFile, localTargetFile, ie.GetType().Name, ie.Message);
            return false;
          }
          return true;
        } 
      }
      finally
      {        
        MessageHandler.EndBusy();
      }
    }

    /// <summary>
    /// Works in two steps, each wrapping its errors in FileTransferException. First it streams the
    /// local file to LN, then it moves the uploaded content into the LN target folder.
    /// </summary>
    public void UploadFile(UploadFolder folder, string filePath)
    {
      log.DebugFormat("Uploading local file '{0}' from upload folder '{1}'", filePath, folder.Name);
      //Determine the location of the file to upload on disk    
      string file = Path.Combine(folder.SourceFolder, filePath);
      //Determine the target location of the file to upload in LN using the file service
      string target = CreateLNPath(folder, filePath);
      string outputTarget = null;
      //upload file to LN
      try
      {
        outputTarget = UploadUsingLNWebClient(file);
      }
      catch (Exception e)
      {
        string errorMessage = string.Format("Uploading file '{0}' from upload folder '{1}' failed: {2}", filePath, folder.Name, e.GetBaseException().Message);
        log.Error(errorMessage);
        throw new FileTransferException(errorMessage);
      }
      //move file to upload directory of the upload folder in LN
      try
      {
        MoveUploadToAppDataFolderRequest request = new MoveUploadToAppDataFolderRequest();
        // The string returned by the upload is used as the source of the move.
        request.src = outputTarget;
        request.target = target;
        // rename is sent as 0 when overwrite is on and 1 otherwise.
        request.rename = folder.DoOverwrite ? 0 : 1;
        ProcessRequest<MoveUploadToAppDataFolderRequest, MoveUploadToAppDataFolderResponse>(request);
      }
      catch (Exception e)
      {
        string errorMessage = string.Format("Moving file '{0}' to '{1}' failed: {2}", outputTarget, target, e.GetBaseException().Message);
        log.Error(errorMessage);
        throw new FileTransferException(errorMessage);
      }
    }

    /// <summary>
    /// Returns the string that the upload task yields. A transfer error becomes a
    /// FileTransferException naming the innermost exception's type and message.
    /// </summary>
    private string UploadUsingLNWebClient(string localSourceFile)
    {
      try
      {
        MessageHandler.StartBusy();
        using (Stream instream = new FileStream(localSourceFile, FileMode.Open, FileAccess.Read))
        {
          MessageHandler.Connection.OpenConnectionAsync().Wait();
          Task<string> uploadTask = MessageHandler.Connection.UploadFromStream(instream);
          try
          {
            uploadTask.Wait();
          }
          catch (Exception e)
          {
            Exception ie = e.GetBaseException();
            string errorMessage = string.Format("Uploading file '{0}' failed with {1} - {2}", localSourceFile, ie.GetType().Name, ie.Message);
            log.Error(errorMessage);
            throw new FileTransferException(errorMessage);
          }
          return uploadTask.Result;
        }
      }
      finally
      {
        MessageHandler.EndBusy();
      }
    }

    /// <summary>
    /// Unlike GetFilesForDownload, this method throws on failure instead of returning an empty
    /// list. A reply without folder elements gives an empty list.
    /// </summary>
    public List<string> ListFolders(TransferFolder transferFolder, string parentFolder)
    {
      log.DebugFormat("Listing the subfolders of '{0}'", parentFolder);

      try
      {
        ListAppDataFoldersRequest request = new ListAppDataFoldersRequest();
        request.parent = CreateLNPath(transferFolder, parentFolder);
        ListAppDataFoldersResponse response = ProcessRequest<ListAppDataFoldersRequest, ListAppDataFoldersResponse>(request);

        if (response.folders == null)
        {
          log.DebugFormat("Found 0 subfolders of '{0}'", parentFolder);
          return new string[0].ToList();
        }

        log.DebugFormat("Found {0} subfolders of '{1}'", response.folders.Length, parentFolder);
        return response.folders.ToList();
      }
      catch (Exception e)
      {
        string errorMessage = string.Format("Failed to retrieve subfolders of '{0}': {1}", parentFolder, e.GetBaseException().Message);
        log.Error (errorMessage);
        throw new FileTransferException(errorMessage);
      }
    }

    /// <summary>
    /// Logs a failure and reports it as false instead of throwing.
    /// </summary>
    public bool CreateFolder(TransferFolder transferFolder, string newFolderPath)
    {
      log.DebugFormat("Trying to create folder '{0}'", newFolderPath);

      try
      {
        CreateAppDataFolderRequest request = new CreateAppDataFolderRequest();
        request.path = CreateLNPath(transferFolder, newFolderPath);
        ProcessRequest<CreateAppDataFolderRequest, CreateAppDataFolderResponse>(request);
        return true;   // success or error reported as exception
      }
      catch (Exception e)
      {
        string errorMessage = string.Format("Failed to create folder '{0}': {1}", newFolderPath, e.GetBaseException().Message);
        log.Error(errorMessage);
        return false;
      }
     }

    public FolderStatus CheckFolder(TransferFolder transferFolder, string folderPath)
    {
      log.DebugFormat("Checking status of folder '{0}'", folderPath);
      try
      {
        CheckAppDataFolderRequest request = new CheckAppDataFolderRequest();
        request.path = CreateLNPath(transferFolder, folderPath);
        CheckAppDataFolderResponse response = ProcessRequest<CheckAppDataFolderRequest, CheckAppDataFolderResponse>(request);

        FolderStatus status = new FolderStatus();
        // LN reports the flags as integers. Only 1 counts as true.
        status.Exists = (response.exists == 1);
        status.IsWritable = (response.writable == 1);

        if (log.IsDebugEnabled)
        {
          System.Text.StringBuilder msg = new System.Text.StringBuilder("Folder '");
          msg.Append(folderPath).Append("' ");
          if (status.Exists)
          {
            msg.Append("exists and is ");
            if (!status.IsWritable)
            {
              msg.Append("not ");
            }
            msg.Append("writable");
          }
          else
          {
            msg.Append("does not exist");
          }
          log.Debug(msg.ToString());
        }
        return status;
      }
      catch (LibraryUnavailableException)
      {
        // We probably have an outdated version of LN tools/feature pack here - throw again to handle this special case
        string errorMessage = string.Format("Failed to check folder '{0}' due to missing LN library (old Tools version)", folderPath);
        log.Error (errorMessage);
        throw;
      }
      catch (Exception e)
      {
        string errorMessage = string.Format("Failed to check folder '{0}': {1}", folderPath, e.GetBaseException().Message);
        log.Error (errorMessage);
        throw new FileTransferException(errorMessage);
      }
    }

    /// <summary>
    /// Sends a request and blocks until the typed reply arrives. A reply with an error message
    /// throws BackendException, but the catch below also catches it, so callers receive it as the
    /// inner exception of a FileTransferException.
    /// </summary>
    private V ProcessRequest<T, V>(T request) where T : LNRequest where V : LNResponse
    {
      try
      {
        Task<V> responseTask = MessageHandler.SendFileTransferMessageAsync<T, V>(request);
        responseTask.Wait();
        V response = responseTask.Result;
        if (response.ErrorMessage != null)
        {
          throw new BackendException(response.ErrorMessage);
        }
        return response;
      }
      catch (Exception e)
      {
        // Wait wraps failures in AggregateException, and GetBaseException reaches the innermost
        // one. Only an InvalidOperationException whose message starts with "can't load dll"
        // becomes LibraryUnavailableException.
        Exception be = e.GetBaseException();
        string message = be.Message;
        if (be is InvalidOperationException && message.StartsWith("can't load dll"))
        {
          // likely because we're running on an old version of LN tools without "d.o.w.n.f.i.l.e.-.l.i.s.t.i.n.g."
          throw new LibraryUnavailableException();
        }
        throw new FileTransferException(message, be);
      }
    }

    /// <summary>
    /// Uploads are addressed under the target folder and downloads under the source folder. Any
    /// other folder type uses the relative path alone. For example, source in\sub with a.pdf gives
    /// in/sub/a.pdf.
    /// </summary>
    private string CreateLNPath(TransferFolder folder, string relativePath)
    {
      string folderName = string.Empty;
      if (folder is UploadFolder)
      {
        folderName = folder.TargetFolder;
      }
      if (folder is DownloadFolder)
      {
        folderName = folder.SourceFolder;
      }

      string lnPath = Path.Combine(folderName, relativePath);
      return lnPath.Replace('\\', '/');
    }

    public void Dispose()
    {
      // The disposed flag makes repeated Dispose calls do nothing.
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Disposes only a handler this instance holds. A cached handler handed out to others stays
    /// open for them.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
      if (disposed)
      {
        return;
      }

      if (disposing)
      {
        if (messageHandler != null && !messageHandlerFromCache)
        {
          messageHandler.Dispose();
          messageHandler = null;
        }
      }

      disposed = true;
    }

  }
}
