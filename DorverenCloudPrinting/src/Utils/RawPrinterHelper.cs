using System;
using System.IO;
using System.Printing;

namespace Dorveren.Cloud.Printing.Utils
{
    public static class RawPrinterHelper
    {
        /// <summary>
        /// Sends the stream unchanged as one job to the print queue at the UNC path (\\server\queue).
        /// A failure gives an unsuccessful result with the error's code and message.
        /// </summary>
        public static PrintResult SendStreamToPrinter(string uncPath, Stream stream)
        {
            try
            {
                string[] parts = uncPath.Split(new char[] { '\\' }, 2, StringSplitOptions.RemoveEmptyEntries);
                using (PrintServer printServer = new PrintServer("\\\\" + parts[0]))
                using (PrintQueue printQueue = new PrintQueue(printServer, parts[1], PrintSystemDesiredAccess.UsePrinter))
                using (PrintSystemJobInfo job = printQueue.AddJob(Constants.APPLICATION_NAME))
                {
                    stream.CopyTo(job.JobStream);
                    job.JobStream.Close();
                }
                return new PrintResult(true);
            }
            catch (Exception e)
            {
                return new PrintResult(false, e.HResult, e.GetAllMessages());
            }
        }
    }
}
