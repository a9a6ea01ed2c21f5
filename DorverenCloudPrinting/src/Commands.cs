/*
 * Defines the result, input and folder-flag types used around running external commands. A
 * CommandLine splits a raw command string into an executable and its argument text and can join
 * them back; after construction it cannot be changed. CommandStatus and FolderStatus are mutable
 * records that callers fill in as a run or a folder check proceeds.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;

namespace Dorveren.Cloud.Printing
{
   [Serializable()]
   public class CommandStatus
   {
      public bool TimeoutOccurred { get; set; }

      public bool ErrorOccurred { get; set; }

      public string ErrorMessage { get; set; }

      public int ExitCode { get; set; }

      /// <summary>
      /// Both flags must be clear before ExitCode reflects a real process exit, because a timed-out
      /// or failed run never sets it from the process.
      /// </summary>
      public bool FinishedNormally => !TimeoutOccurred && !ErrorOccurred;

      public bool IsOK => FinishedNormally && ExitCode == 0;

      public CommandStatus(int exitCode)
      {
         ExitCode = exitCode;
      }

      /// <summary>
      /// The status built here keeps ExitCode at 0, yet IsOK is false because ErrorOccurred is set.
      /// </summary>
      public CommandStatus(Exception ex)
      {
         ErrorOccurred = true;
         ErrorMessage = ex.Message;
      }
   }

   public class CommandLine
   {
      private static Regex quotedCmdNoArgs = new Regex("^\"([^\"]+)\"$", RegexOptions.None);
      private static Regex quotedCmdWithArgs = new Regex("^\"([^\"]+)\"\\s+(.*)$", RegexOptions.None);
      private static Regex normalCmdNoArgs = new Regex(@"^(\S+)$", RegexOptions.None);
      private static Regex normalCmdWithArgs = new Regex(@"^(\S+)\s+(.*)$", RegexOptions.None);

      private string command;
      private string arguments;
      public string Command
      {
         get { return command; }
      }
      public string Arguments
      {
         get { return arguments; }
      }

      /// <summary>
      /// Null input makes Regex.Match throw ArgumentNullException. Input that matches no pattern
      /// leaves both parts empty, for example an empty string or a string that starts with
      /// whitespace.
      /// </summary>
      public CommandLine(string commandLine)
      {
         ParseCommandLine(commandLine);
      }

      public CommandLine(string command, string arguments)
      {
         this.command = (command != null) ? command : string.Empty;
         this.arguments = (arguments != null) ? arguments : string.Empty;
      }

      /// <summary>
      /// The first match wins, and the no-argument patterns are tried before the with-argument
      /// ones. Example: "C:\Program Files\tool.exe" /p $file matches the quoted-with-arguments
      /// pattern, giving command C:\Program Files\tool.exe and arguments /p $file. A bare
      /// notepad.exe gives that command and empty arguments.
      /// </summary>
      private void ParseCommandLine(string commandLine)
      {
         command = string.Empty;
         arguments = string.Empty;

         Match m = quotedCmdNoArgs.Match(commandLine);
         if (m.Success)
         {
            command = m.Groups[1].Value;
            return;
         }

         m = normalCmdNoArgs.Match(commandLine);
         if (m.Success)
         {
            command = m.Groups[1].Value;
            return;
         }

         m = quotedCmdWithArgs.Match(commandLine);
         if (m.Success)
         {
            command = m.Groups[1].Value;
            arguments = m.Groups[2].Value;
            return;
         }

         m = normalCmdWithArgs.Match(commandLine);
         if (m.Success)
         {
            command = m.Groups[1].Value;
            arguments = m.Groups[2].Value;
            return;
         }
      }

      public override string ToString()
      {
         var sb = new StringBuilder();
         // Only a space triggers quoting, which restores the quotes that parsing stripped from a
         // path like the example above. Other special characters are left unquoted.
         bool needsQuotes = command.Contains(" ");
         if (needsQuotes) sb.Append('"');
         sb.Append(command);
         if (needsQuotes) sb.Append('"');
         if (!string.IsNullOrEmpty(arguments)) sb.Append(' ').Append(arguments);
         return sb.ToString();
      }
   }

   [Serializable()]
   public class FolderStatus
   {
      public bool Exists { get; set; }

      public bool IsWritable { get; set; }

      public bool IsUnknown { get; set; }

      public bool LibraryUnavailable { get; set; }

      /// <summary>
      /// Changes this same instance and returns it, so a caller can mark a status and return it in
      /// one expression.
      /// </summary>
      public FolderStatus AsUnknown()
      {
         IsUnknown = true;
         return this;
      }
   }
}
