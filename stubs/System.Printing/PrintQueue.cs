// Stand-in for the Windows print spooler as System.Printing shows it (Mono has no System.Printing):
// each queue \\server\queue is the folder <spool>/server/queue, where <spool> is the folder that the
// environment variable PRINT_SPOOL_FOLDER names (default: <temp>/spool). A job added to a queue
// becomes a file in its folder; the queue's status is read from the file "status" there (names of
// PrintQueueStatus, e.g. "Paused, Error"; no file: None).
using System.IO;

namespace System.Printing
{
    /// <summary>
    /// Queue status flags, at the values that Windows gives them.
    /// </summary>
    [Flags]
    public enum PrintQueueStatus
    {
        None = 0,
        Paused = 0x1,
        Error = 0x2,
        PendingDeletion = 0x4,
        PaperJam = 0x8,
        PaperOut = 0x10,
        ManualFeed = 0x20,
        PaperProblem = 0x40,
        Offline = 0x80,
        IOActive = 0x100,
        Busy = 0x200,
        Printing = 0x400,
        OutputBinFull = 0x800,
        NotAvailable = 0x1000,
        Waiting = 0x2000,
        Processing = 0x4000,
        Initializing = 0x8000,
        WarmingUp = 0x10000,
        TonerLow = 0x20000,
        NoToner = 0x40000,
        PagePunt = 0x80000,
        UserIntervention = 0x100000,
        OutOfMemory = 0x200000,
        DoorOpen = 0x400000,
        ServerUnknown = 0x800000,
        PowerSave = 0x1000000
    }

    public enum PrintSystemDesiredAccess
    {
        UsePrinter = 8,
        EnumerateServer = 131074
    }

    public enum PrintQueueIndexedProperty
    {
        QueueStatus = 14
    }

    public class PrintServer : IDisposable
    {
        internal string Folder { get; private set; }

        public PrintServer(string path)
        {
            string spool = Environment.GetEnvironmentVariable("PRINT_SPOOL_FOLDER");
            Folder = Path.Combine(string.IsNullOrEmpty(spool) ? Path.Combine(Path.GetTempPath(), "spool") : spool, path.TrimStart('\\'));
        }

        public PrintServer(string path, PrintSystemDesiredAccess desiredAccess)
            : this(path)
        {
        }

        public void Dispose()
        {
        }
    }

    public class PrintQueue : IDisposable
    {
        private readonly string folder;

        public PrintQueue(PrintServer printServer, string printQueueName, PrintSystemDesiredAccess desiredAccess)
        {
            folder = Path.Combine(printServer.Folder, printQueueName);
            if (!Directory.Exists(folder))
            {
                throw new InvalidOperationException("An exception occurred while creating the PrintQueue object: the queue '" + printQueueName + "' does not exist");
            }
        }

        public PrintQueue(PrintServer printServer, string printQueueName, PrintQueueIndexedProperty[] propertyFilter)
            : this(printServer, printQueueName, PrintSystemDesiredAccess.UsePrinter)
        {
        }

        public PrintQueueStatus QueueStatus
        {
            get
            {
                if (!Directory.Exists(folder))
                {
                    return PrintQueueStatus.NotAvailable;
                }
                string statusFile = Path.Combine(folder, "status");
                return File.Exists(statusFile)
                    ? (PrintQueueStatus)Enum.Parse(typeof(PrintQueueStatus), File.ReadAllText(statusFile).Trim())
                    : PrintQueueStatus.None;
            }
        }

        public PrintSystemJobInfo AddJob(string jobName)
        {
            string name = string.Format("{0:yyyyMMddHHmmssfff}-{1}-{2}.prn", DateTime.Now, jobName, Guid.NewGuid().ToString("N").Substring(0, 8));
            return new PrintSystemJobInfo(File.Create(Path.Combine(folder, name)));
        }

        public void Dispose()
        {
        }
    }

    public class PrintSystemJobInfo : IDisposable
    {
        internal PrintSystemJobInfo(Stream jobStream)
        {
            JobStream = jobStream;
        }

        public Stream JobStream { get; private set; }

        public void Dispose()
        {
            JobStream.Dispose();
        }
    }
}
