using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Printing;

namespace Dorveren.Cloud.Printing
{
	internal class PrintDestinationInfo<T> where T : PrintDestination
	{
		public List<PrintItem> PendingItems { get; private set; }

		public T PrintDestination { get; set; }

		public Task RunningTask { get; set; }

		public bool IsEnabled { get; set; }

		/// <summary>
		/// C'tor.
		/// </summary>
		/// <param name="printDestination">The Printer or FileShare associated with this PrintDestinationInfo. May be null (if the associated Printer or FileShare is not available).</param>
		public PrintDestinationInfo(T printDestination, bool isEnabled)
		{
			// Starts empty and is never replaced, so callers can add items without a null check.
			this.PendingItems = new List<PrintItem>();
			this.PrintDestination = printDestination;
			this.IsEnabled = isEnabled;
		}
	}

	internal class PrinterInfo : PrintDestinationInfo<Printer>
	{
		public PrinterInfo(Printer printer, bool isEnabled) : base(printer, isEnabled)
		{
		}

		public bool IsAvailable()
		{
			// Only NotAvailable or a missing printer counts as unavailable; Error, Offline and
			// ServerUnknown still count as available here.
			return this.PrintDestination != null && 
				   this.PrintDestination.Status != PrintQueueStatus.NotAvailable;
		}

		/// <summary>
		/// A printer is online unless its PrintQueueStatus is Error, NotAvailable, Offline or ServerUnknown.
		/// </summary>
		public bool IsOnline()
		{
			if (this.PrintDestination == null)
				return false;

			PrintQueueStatus status = this.PrintDestination.Status;
			// The status is a set of flags, so any of these reads as offline, also when combined
			// with another flag such as PaperOut.
			return (status & Printer.UNAVAILABLE_STATUS_FLAGS) == PrintQueueStatus.None;
		}
	}

	internal class FileShareInfo : PrintDestinationInfo<FileShare>
	{
		public FileShareInfo(FileShare fileShare, bool isEnabled) : base(fileShare, isEnabled)
		{
		}

		public bool IsAvailable()
		{
			if (this.PrintDestination == null)
				return false;
			// Status is held as text, so it is matched against the enum name case-insensitively;
			// any other text, including empty, counts as unavailable.
			return this.PrintDestination.Status.Equals(FileShareAvailabilityStatus.Available.ToString(), StringComparison.InvariantCultureIgnoreCase);
		}
	}
}
