/*
 * Writes a print item's contents as a file into a UNC file share and can then run a configured
 * external command on that file. PrintAsync reads the per-share settings from the Configuration
 * XML on the calling thread, then runs PublishToShare on the thread pool. PublishToShare picks a
 * file name, copies the stream and starts the command in a further task that it does not wait for,
 * so the returned PrintResult reflects only the file write. ExecuteCommand waits for the process
 * up to a timeout and kills its process tree when the time runs out. A failed command leads to a
 * copy of the file in a failures subfolder of the share.
 */
using System;
using System.Collections.Generic;
using System.Security;
using System.Threading.Tasks;
using System.IO;
using System.Xml;
using System.Diagnostics;
using log4net;
using Dorveren.Cloud.Printing.Utils;

namespace Dorveren.Cloud.Printing
{
   internal class FileShareItemPrinter : IPrintItemPrinter
   {
      private static readonly ILog log = LogManager.GetLogger(typeof(FileShareItemPrinter));
      /// <summary>
      /// A file name containing any of these characters gets wrapped in quotes by ExecuteCommand
      /// before it is put into the argument text.
      /// </summary>
      private static readonly char[] CommandLineSpecialChars = { ' ', '&', '(', ')', '[', ']', '{', '}', '^', '=', ';', '!', '\'', '+', ',', '`', '~', '%' };
      public XmlNode Configuration { get; set; }

      public PrintDestination PrintDestination { get; set; }

      /// <summary>
      /// Configuration must be set before calling. Settings are looked up by the item's printer UNC
      /// path, while the log line reports the PrintDestination property instead.
      /// </summary>
      public Task<PrintResult> PrintAsync(PrintItem printItem)
      {
         bool overwriteExisting = false;
         string command = "";
         bool deleteFileAfterCommand = false;
         int timeout = 0;
         LoadFileShareSettings(printItem.Printer.UNCPath, out overwriteExisting, out command, out deleteFileAfterCommand, out timeout);

         return Task.Run<PrintResult>(

            delegate
            {
               log.InfoFormat("Sending item to file share {0}", PrintDestination.UNCPath);
               return PublishToShare(overwriteExisting, command, deleteFileAfterCommand, printItem, timeout);
            });
      }

      /// <summary>
      /// Every $file token in arguments is replaced by the file name. Example: arguments /p $file
      /// with file \\srv\share\my report.pdf give /p "\\srv\share\my report.pdf", because the space
      /// is a special character and the arguments do not already contain "$file" in quotes. Any
      /// exception, including one from Process.Start, is caught and returned as a status with
      /// ErrorOccurred set rather than thrown.
      /// </summary>
      public static CommandStatus ExecuteCommand(string command, string arguments, string fileName, int timeout)
      {
         const int DefaultTimeoutMillis = 86400000; // 24 hr in ms
         CommandStatus commandStatus = new CommandStatus(0);
         if (fileName.IndexOfAny(CommandLineSpecialChars) >= 0 && !arguments.Contains("\"$file\""))
         {
            fileName = "\"" + fileName + "\""; //re-add quotes around filename if it (contained a space or other special character and) was dropped during CommandLine parsing
         }
         ProcessStartInfo info = new ProcessStartInfo()
                                    {
                                       WindowStyle = ProcessWindowStyle.Hidden,
                                       FileName = command,
                                       Arguments = arguments.Replace("$file", fileName),
                                    };
         try
         {
            int timeoutMillis = DefaultTimeoutMillis;
            if (timeout > 0)
            {
               // timeout is given in minutes, so 5 gives 5 * 60 * 1000 = 300000 ms. Zero or
               // negative values, including the -10 default from LoadFileShareSettings, keep the
               // 24-hour wait.
               timeoutMillis = timeout * 60 * 1000;
            }
            Process process = Process.Start(info);
            log.InfoFormat("Executing command '{0} {1}'", info.FileName, info.Arguments);
            bool exited = process.WaitForExit(timeoutMillis);
            if (!exited)
            {
               log.ErrorFormat("Command '{0} {1}' did not complete in the configured time, and will be terminated", info.FileName, info.Arguments);
               // ExitCode stays 0 here, but IsOK is false through TimeoutOccurred.
               KillProcessTree(process);
               commandStatus.TimeoutOccurred = true;
            }
            else
            {
               if (process.ExitCode == 0)
               {
                  log.InfoFormat("Command '{0} {1}' exited successfully", info.FileName, info.Arguments);
               }
               else
               {
                  log.ErrorFormat("Command '{0} {1}' exited with code '{2}'", info.FileName, info.Arguments, process.ExitCode);
               }
               commandStatus.ExitCode = process.ExitCode;
            }
            process.Dispose();
         }
         catch (Exception ex)
         {
            log.Error(ex.Message);
            log.ErrorFormat("Error executing command '{0} {1}'", info.FileName, info.Arguments);
            commandStatus.ErrorOccurred = true;
            commandStatus.ErrorMessage = ex.Message;
         }
         return commandStatus;
      }

      /// <summary>
      /// A failed PrintResult comes back only when the file cannot be written; the command's
      /// outcome never changes the result.
      /// </summary>
      private static PrintResult PublishToShare(bool overwriteExisting, string command, bool deleteFileAfterCommand, PrintItem printItem, int timeout)
      {
         string filename = Path.GetFileName(printItem.Filename);
         if (string.IsNullOrEmpty(filename))
         {
            // Without a file name the item ID is used instead, with colons (not allowed in Windows
            // file names) replaced: ID 1700:42 becomes 1700_42.
            filename = printItem.ID.ID.Replace(":", "_");
         }
         string fullFilename = string.Format(@"{0}\{1}", printItem.Printer.UNCPath, filename);

         if (!overwriteExisting)
         {
            //check if file exists. if it does add an increment number
            int incrementNumber = 0;
            // Numbering starts at 1 and is always built from the original name, not the last
            // candidate: report.pdf becomes report (1).pdf, then report (2).pdf, while a name
            // without an extension becomes report (1).
            while (System.IO.File.Exists(fullFilename))
            {
               string fileExtension = Path.GetExtension(filename);
               if (string.IsNullOrEmpty(fileExtension))
               {
                  fullFilename = string.Format(@"{0}\{1} ({2})", printItem.Printer.UNCPath, filename, ++incrementNumber);
               }
               else
               {
                  fullFilename = string.Format(@"{0}\{1} ({2}){3}", printItem.Printer.UNCPath, Path.GetFileNameWithoutExtension(filename), ++incrementNumber, fileExtension);
               }
            }
         }

         try
         {
            // FileMode.Create truncates an existing file, and this is what replaces the old
            // contents when overwriteExisting is true.
            using (Stream s = new FileStream(fullFilename, FileMode.Create))
            {
               printItem.Contents.CopyTo(s);
            }
         }
         catch (Exception ex)
         {
            return new PrintResult(false, 0, string.Format("Cannot publish to file share {0}: {1}", printItem.Printer.UNCPath, ex.Message));
         }

         //action to take if element 'command' is defined
         //execute a command in the folder. we parse the command to split to command and arguments (separated by space)
         if (!string.IsNullOrEmpty(command))
         {
            var fileinfo = new FileInfo(fullFilename);
            // Zero-length files never get the command, but they are still deleted when
            // deleteFileAfterCommand is set.
            if (fileinfo.Length == 0)
            {
               log.WarnFormat("Command execution will be skipped for empty file '{0}'", fullFilename);

               if (deleteFileAfterCommand)
               {
                  File.Delete(fullFilename);
               }
            }
            else
            {
               // The delegate captures fullFilename and fileinfo, so it works on the name actually
               // written, including any increment suffix.
               Action commandAction = delegate
                  {
                     CommandLine commandLine = new CommandLine(command);  //parse the command entered to determine actual 
                     string commandPart = commandLine.Command;            //executable to run command against, and the
                     string argumentsPart = commandLine.Arguments;        //optional arguments
                     CommandStatus status = ExecuteCommand(commandPart, argumentsPart, fullFilename, timeout);
                     if (!status.IsOK)
                     {
                        // The file is copied, not moved, and deleteFileAfterCommand is not applied
                        // on this path, so the original also stays in the share.
                        CopyFileToFailures(printItem.Printer.UNCPath, fileinfo.Name);
                        return;
                     }
                     if (deleteFileAfterCommand)
                     {
                        File.Delete(fullFilename);
                     }
                  };
               // Not awaited: PublishToShare reports success before the command finishes, and
               // exceptions thrown inside this task, such as from File.Delete, are not seen by the
               // caller.
               Task.Run(commandAction);
            }
         }
         return new PrintResult(true, 0, "");
      }

      private static void KillProcessTree(Process process)
      {
         // Recurses depth-first through the process's children, so every descendant is killed
         // before its parent.
         foreach (Process childProcess in process.GetChildProcesses())
         {
            KillProcessTree(childProcess);
         }
         try
         {
            process.Kill();
         }
         catch (Exception ex)
         {
            // A failed Kill, for example on a process that has already exited, is only logged as a
            // warning, and the walk goes on with the remaining processes.
            log.Warn(ex.Message);
         }
      }

      private static void CopyFileToFailures(string sharePath, string fileName)
      {
         // CreateDirectory returns the existing folder when it is already there, so repeated
         // failures share it. It sits outside the try, so an error creating it propagates into the
         // command task.
         var failuresDir = Directory.CreateDirectory(Path.Combine(sharePath, Constants.FAILURES_FOLDER));
         var sourceFile = Path.Combine(sharePath, fileName);
         var destFile = Path.Combine(failuresDir.FullName, fileName);
         try
         {
            // Overwrite is true, so a later failure for the same name replaces the earlier copy.
            System.IO.File.Copy(sourceFile, destFile, true);
         }
         catch (Exception ex)
         {
            log.ErrorFormat("Could not copy '{0}' to the 'failures' folder: {1}", fileName, ex.Message);
         }

      }

      /// <summary>
      /// XPath 1.0 string literals have no escape syntax, so the value is wrapped in whichever
      /// quote character it does not contain. When it contains both, it is split at single quotes
      /// and rejoined with concat: a'b"c becomes concat('a',"'",'b"c'). Null is treated as an empty
      /// string.
      /// </summary>
      internal static string ToXPathLiteral(string value)
      {
         value = value ?? string.Empty;
         if (!value.Contains("'"))
         {
            return "'" + value + "'";
         }
         if (!value.Contains("\""))
         {
            return "\"" + value + "\"";
         }
         return "concat('" + value.Replace("'", "',\"'\",'") + "')";
      }

      private void LoadFileShareSettings(string uncPath, out bool overwriteExisting, out string command, out bool deleteFileAfterCommand, out int timeout)
      {
         //search notation to find the 'fileshare' objects that match the specific 'uncpath' attribute, also check if the respective attribute is present
         string pathLiteral = ToXPathLiteral(uncPath).Replace("{", "{{").Replace("}", "}}");
         // Braces in the path are doubled because attrChecker is used as a string.Format pattern,
         // where a lone brace would break formatting. The expression matches a fileShare child
         // whose path equals uncPath and that carries the named attribute, so each setting is
         // looked up on its own even if the settings sit on different fileShare elements.
         string attrChecker = @"./fileShare[@path=" + pathLiteral + "][@{0}]";

         XmlNode attrNode = null;

         //overwrite existing
         attrNode = Configuration.SelectSingleNode(string.Format(attrChecker, Constants.ATTR_OVERWRITE_EXISTING));
         if (attrNode == null)
         {
            overwriteExisting = false;
         }
         else
         {
            string tempOverwriteExisting = ((XmlElement)attrNode).GetAttribute(Constants.ATTR_OVERWRITE_EXISTING);
            // Any value other than False (case-insensitive), including an empty value, turns
            // overwriting on.
            overwriteExisting = (tempOverwriteExisting == null || !tempOverwriteExisting.Equals(bool.FalseString, StringComparison.InvariantCultureIgnoreCase));
         }

         //command
         attrNode = Configuration.SelectSingleNode(string.Format(attrChecker, Constants.ATTR_COMMAND));
         if (attrNode == null)
         {
            command = "";
         }
         else
         {
            string eCommand = ((XmlElement)attrNode).GetAttribute(Constants.ATTR_COMMAND);
            if (!string.IsNullOrEmpty(eCommand))
            {
               // use SecurityElement to 'decode' encoded values
               var se = new SecurityElement("command", eCommand);
               // The SecurityElement Text property returns the value with XML escapes such as
               // &amp; and &quot; turned back into characters.
               eCommand = se.Text;
            }
            command = eCommand;
         }

         //deleteFileAfterCommand
         attrNode = Configuration.SelectSingleNode(string.Format(attrChecker, Constants.ATTR_DELETE_FILE_AFTER_COMMAND));
         if (attrNode == null)
         {
            deleteFileAfterCommand = false;
         }
         else
         {
            string tempdeleteFileAfterCommand = ((XmlElement)attrNode).GetAttribute(Constants.ATTR_DELETE_FILE_AFTER_COMMAND);
            // Only True (case-insensitive) enables deletion; any other value leaves it off.
            deleteFileAfterCommand = (bool.TrueString.Equals(tempdeleteFileAfterCommand, StringComparison.InvariantCultureIgnoreCase));
         }

         // command timeout
         timeout = -10;
         // timeout keeps -10 when the attribute is absent, and TryParse sets it to 0 when parsing
         // fails. Both values are non-positive, so ExecuteCommand falls back to its 24-hour wait.
         attrNode = Configuration.SelectSingleNode(string.Format(attrChecker, Constants.ATTR_COMMAND_TIMEOUT));
         if (attrNode != null)
         {
            string commandTimeout = ((XmlElement)attrNode).GetAttribute(Constants.ATTR_COMMAND_TIMEOUT);
            if (!Int32.TryParse(commandTimeout, out timeout))
            {
               log.Error("Unable to parse 'commandTimeout' value");
            }
         }
      }
   }
}
