/*
 * Declares the WCF operations a client can call on the service: printer queries and status, a
 * connection test, printer upload, file share and folder checks, command execution and file
 * deletion. Folder operations come in pairs, one on a local path and a Remote one that also takes
 * the connection data.
 */
using System.Collections.Generic;
using System.ServiceModel;

namespace Dorveren.Cloud.Printing
{
    /// <summary>
    /// WCF contract through which the configuration tool queries the service.
    /// </summary>
    [ServiceContract]
    public interface IQueryService
    {
        [OperationContract]
        List<string> GetAvailablePrinters(LNConnectionData connData);

        [OperationContract]
        string TestConnection(LNConnectionData connData);

        /// <summary>
        /// The message is passed by reference, so WCF returns to the caller the value the service
        /// leaves in it.
        /// </summary>
        [OperationContract]
        void UploadPrinters(LNConnectionData connData, ref string message);

        [OperationContract]
        bool FileShareOK(string uncPath);

        /// <summary>
        /// The result is a flags enum, so several states can be set at once.
        /// </summary>
        [OperationContract]
        System.Printing.PrintQueueStatus GetPrinterStatus(string uncPath);

        [OperationContract]
        CommandStatus ExecuteCommand(string command, string arguments, string fileName, int timeout);

        [OperationContract]
        bool DeleteFile(string filePath);

        [OperationContract]
        List<string> ListFolders(string parentFolder);

        [OperationContract]
        List<string> ListRemoteFolders(LNConnectionData connData, string parentFolder);

        [OperationContract]
        bool CreateFolder(string folderPath);

        [OperationContract]
        bool CreateRemoteFolder(LNConnectionData connData, string folderPath);

        [OperationContract]
        FolderStatus CheckFolder(string folderPath);

        [OperationContract]
        FolderStatus CheckRemoteFolder(LNConnectionData connData, string folderPath);
    }
}
