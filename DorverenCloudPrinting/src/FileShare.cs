/*
 * Print destination that is a folder reached by UNC path. It counts as available when the
 * directory exists at the moment it is checked. IsAvailable probes the share through Status and
 * caches the answer, and WasAvailable returns that answer without touching the share again.
 */
using System;
using System.Security.AccessControl;
using System.Security.Principal;
using System.IO;
using Dorveren.Cloud.Printing.Utils;
using log4net;
using System.DirectoryServices;

namespace Dorveren.Cloud.Printing
{
    public class FileShare : PrintDestination
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(FileShare));

        private static SecurityIdentifier authenticatedUsersSID = new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null);
        private static SecurityIdentifier networkServiceSID = new SecurityIdentifier(WellKnownSidType.NetworkServiceSid, null);

        public Boolean OverwriteExisting { get; set; }
        public String Command { get; set; }

        public bool DeleteFileAfterCommand { get; set; }
        public int CommandTimeout { get; set; }

        /// <summary>
        /// False until the first IsAvailable call.
        /// </summary>
        private bool cachedAvailability = false;

        public string Status
        {
            get
            {
                FileShareAvailabilityStatus result = FileShareAvailabilityStatus.Unknown;

                try
                {
                    // A missing or unreadable folder yields NonExistent, because Exists reports
                    // false instead of throwing. Unknown comes only from an exception, for example
                    // a null path.
                    DirectoryInfo di = new DirectoryInfo(this.UNCPath);
                    if (di.Exists)
                    {                        
                            result = FileShareAvailabilityStatus.Available;
                    }
                    else
                    {
                            result = FileShareAvailabilityStatus.NonExistent;
                    }
                }
                catch (Exception e)
                {
                    log.WarnFormat("Unable to get status of FileShare {0} : {1}", this.UNCPath, e.GetAllMessages());
                }

                return result.ToString();
            }
        }

        public override bool IsAvailable()
        {
            // Status is compared as text, ignoring case, so only the Available result gives true.
            cachedAvailability = this.Status.Equals(FileShareAvailabilityStatus.Available.ToString(), StringComparison.InvariantCultureIgnoreCase);

            return cachedAvailability;
        }

        public override bool WasAvailable()
        {
            return cachedAvailability;
        }
    }
}
