/*
 * Answers setup and diagnostic queries. Each LN method builds a new connection from the given
 * connection data, performs one operation and starts closing that connection in a finally block
 * without waiting for it. The local methods write a test file to a share, read a printer's queue
 * status, run a command, and create, list or check folders. Most failures are logged and turned
 * into an empty list, false, an error message or an unknown folder status; GetPrinterStatus is the
 * exception and lets errors through. GetExceptionMessage flattens aggregate exceptions into text.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.IO;
using Dorveren.Cloud.Printing.LN;
using System.ServiceModel;

namespace Dorveren.Cloud.Printing
{
    public class QueryService : IQueryService
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(QueryService));

        public List<string> GetAvailablePrinters(LNConnectionData connData)
        {
            List<string> printers = new List<string>();
            // Created outside the try, so a failure while building the connection reaches the
            // caller.
            LNConnection connection = CreateConnection(connData);
            try
            {
                // The handler is assigned rather than taken from the cache, so it is bound to this
                // single connection.
                var retriever = new LNPrintItemRetriever();
                var messageHandler = new LNMessageHandler(connection);
                retriever.MessageHandler = messageHandler;
                var destinations = retriever.GetAvailablePrintDestinations();
                foreach (var destination in destinations)
                {
                    // Only Printer destinations are listed, by UNC path. Other destination kinds
                    // are left out.
                    if (destination is Printer)
                    {
                        printers.Add(destination.UNCPath);
                    }
                }
            }
            catch (Exception ex)
            {
                log.ErrorFormat("GetAvailablePrinters failed: {0}", ex.Message);
            }
            finally
            {
                // The close task is not awaited, so the method can return while the connection is
                // still closing.
                connection.CloseConnectionAsync();
            }
            return printers;
        }

        /// <summary>
        /// Tests if connection to Dorveren OS works.
        /// </summary>
        /// <param name="connData"></param>
        /// <returns></returns>
        public string TestConnection(LNConnectionData connData)
        {
            // Null means the connection opened. Otherwise this holds the flattened error text.
            string sErrorMsg = null;

            LNConnection connection = CreateConnection(connData);

            try
            {
                // Wait wraps failures in an AggregateException, which GetExceptionMessage unpacks.
                var task = connection.OpenConnectionAsync();
                task.Wait();
            }
            catch (Exception ex)
            {
                // Show error message
                sErrorMsg = GetExceptionMessage(ex);
                log.ErrorFormat("TestConnection failed: {0}", sErrorMsg);
            }
            finally
            {
                connection.CloseConnectionAsync();
            }
            return sErrorMsg;
        }

        public void UploadPrinters(LNConnectionData connData, ref string message)
        {
            LNConnection connection = CreateConnection(connData);
            try
            {
                // The server's reply reaches the caller through message. The retriever rethrows
                // its own failures, and the catch below turns them into message as well.
                new LNPrintItemRetriever() { MessageHandler = new LNMessageHandler(connection) }.UploadPrinters(ref message);
            }
            catch (Exception ex)
            {
                // The caller learns of the failure through the message.
                message = GetExceptionMessage(ex);
                log.ErrorFormat("UploadPrinters failed: {0}", message);
            }
            finally
            {
                connection.CloseConnectionAsync();
            }
        }

        static private LNConnection CreateConnection(LNConnectionData connData)
        {
            // Copies each connection field into the parameters. The password is passed in the
            // encrypted form it arrives in.
            LNConnectionParameters connParams = new LNConnectionParameters(connData.AuthenticationType, connData.BaseURL,
                connData.Environment, connData.Username, connData.EncryptedPassword, connData.Command, connData.IonapiJson, connData.ConnectionName);
            return new LNConnection(connParams);
        }

        /// <summary>
        /// Gets a summary of all exception messages including inner exceptions.
        /// </summary>
        /// <param name="ex">Exception</param>
        /// <returns>Summary of exception messages</returns>
        static private string GetExceptionMessage(Exception ex)
        {
            System.Text.StringBuilder errMsg = new System.Text.StringBuilder();
            // Recurses into each inner exception of an aggregate and joins the messages with
            // newlines, so nested aggregates are flattened too. An aggregate of errors "A" and "B"
            // gives "A\nB". Any other exception contributes only its own Message.
            if (ex is AggregateException)
            {
                foreach (Exception innerEx in ((AggregateException)ex).InnerExceptions)
                {
                    if (errMsg.Length > 0)
                    {
                        errMsg.Append("\n");
                    }
                    errMsg.Append(GetExceptionMessage(innerEx));
                }
            }
            else
            {
                errMsg.Append(ex.Message);
            }
            return errMsg.ToString();
        }

        public bool FileShareOK(string uncPath)
        {
            // The millisecond timestamp makes it unlikely that the test file name matches an
            // existing file.
            string fileName = System.IO.Path.Combine(uncPath, "CloudPrintingTestFile_" + DateTime.Now.ToString("yyyyMMddHHmmssfff"));
            bool pass;
            try
            {
                // Closing the stream releases the handle so the delete can succeed. Any failure in
                // creating or deleting the file reports the share as not writable.
                File.Create(fileName).Close(); //to free resources!
                File.Delete(fileName);
                pass = true;
            }
            catch
            {
                pass = false;
            }

            return pass;
        }

        /// <summary>
        /// Check of printer is ready
        /// </summary>
        /// <param name="uncPath">Printer path</param>
        public System.Printing.PrintQueueStatus GetPrinterStatus(string uncPath)
        {
            // Exceptions from Initialize or Status are not caught and reach the caller.
            var printer = new Printer();
            printer.Initialize(uncPath);
            return printer.Status;
        }

        public CommandStatus ExecuteCommand(string command, string arguments, string fileName, int timeout)
        {
            try
            {
                return FileShareItemPrinter.ExecuteCommand(command, arguments, fileName, timeout);
            }
            catch (Exception ex)
            {
                log.ErrorFormat("Command execution failed: {0}", ex.Message);
                // Errors are returned inside a CommandStatus built from the exception rather than
                // thrown.
                return new CommandStatus(ex);
            }
        }

        public bool DeleteFile(string filePath)
        {
            try
            {
                // File.Delete does not throw when the file is already absent in an existing
                // folder, so a missing file still returns true.
                File.Delete(filePath);
                return true;
            }
            catch (Exception ex)
            {
                log.ErrorFormat("File deletion failed: {0}", ex.Message);
                return false;
            }
        }

        public List<string> ListFolders(string parentFolder)
        {
            // Built outside the try, so an invalid path string throws to the caller. A missing or
            // unreadable folder gives an empty list, and only the child folders' names are
            // returned, not their full paths.
            var parent = new DirectoryInfo(parentFolder);
            List<string> folders = new List<string>();
            try
            {
                foreach (var folder in parent.GetDirectories())
                {
                    folders.Add(folder.Name);
                }
            }
            catch (Exception ex)
            {
                log.ErrorFormat("ListFolders failed: {0}", ex.Message);
            }
            return folders;
        }

        public List<string> ListRemoteFolders(LNConnectionData connData, string parentFolder)
        {
            LNConnection connection = CreateConnection(connData);
            try
            {
                LNFileTransferHandler handler = new LNFileTransferHandler(connection);
                // Any failure yields an empty list, which looks the same to the caller as an empty
                // folder.
                return handler.ListFolders(null, parentFolder);
            }
            catch (Exception ex)
            {
                log.ErrorFormat("ListRemoteFolders failed: {0}", ex.Message);
                return new List<string>(0);
            }
            finally
            {
                connection.CloseConnectionAsync();
            }
        }

        public bool CreateFolder(string folderPath)
        {
            try
            {
                var folder = Directory.CreateDirectory(folderPath);
                // CreateDirectory also succeeds when the folder already exists, so an existing
                // folder returns true.
                return folder.Exists;
            }
            catch (Exception ex)
            {
                log.ErrorFormat("CreateFolder('{0}') failed: {1}", folderPath, ex.Message);
                return false;
            }
        }

        public bool CreateRemoteFolder(LNConnectionData connData, string folderPath)
        {
            LNConnection connection = CreateConnection(connData);
            try
            {
                LNFileTransferHandler handler = new LNFileTransferHandler(connection);
                return handler.CreateFolder(null, folderPath);
            }
            catch (Exception ex)
            {
                log.ErrorFormat("CreateRemoteFolder('{0}') failed: {1}", folderPath, ex.Message);
                return false;
            }
            finally
            {
                connection.CloseConnectionAsync();
            }
        }

        public FolderStatus CheckFolder(string folderPath)
        {
            FolderStatus status = new FolderStatus();
            try
            {
                var folder = new DirectoryInfo(folderPath);
                status.Exists = folder.Exists;
                // Writability is probed with a test file even when the folder does not exist, in
                // which case it comes out false.
                status.IsWritable = FileShareOK(folderPath);
            }
            catch (Exception ex)
            {
                log.ErrorFormat("CheckFolder failed: {0}", ex.Message);
                status.IsUnknown = true;
            }
            return status;
        }

        public FolderStatus CheckRemoteFolder(LNConnectionData connData, string folderPath)
        {
            LNConnection connection = CreateConnection(connData);
            try
            {
                LNFileTransferHandler handler = new LNFileTransferHandler(connection);
                return handler.CheckFolder(null, folderPath);
            }
            catch (LibraryUnavailableException)
            {
                // A library that is unavailable is reported apart from other failures, by setting
                // LibraryUnavailable on an unknown status.
                log.ErrorFormat("CheckRemoteFolder failed");

                FolderStatus status = new FolderStatus().AsUnknown();

                status.LibraryUnavailable = true;

                return status;
            }
            catch (Exception ex)
            {
                log.ErrorFormat("CheckRemoteFolder failed: {0}", ex.Message);
                return new FolderStatus().AsUnknown();
            }
            finally
            {
                connection.CloseConnectionAsync();
            }
        }
    }
}
