using System;
using System.Collections.Generic;

namespace Dorveren.Cloud.Printing
{
    /// <summary>
    /// Moves files between the remote app data folders and the local transfer folders.
    /// </summary>
    public interface IFileTransferHandler : IDisposable
    {
        FolderStatus CheckFolder(TransferFolder transferFolder, string folderPath);

        bool CreateFolder(TransferFolder transferFolder, string newFolderPath);

        List<string> GetFilesForDownload(DownloadFolder folder);

        void DownloadFile(DownloadFolder folder, string filePath);

        void UploadFile(UploadFolder folder, string filePath);
    }
}
