namespace Dorveren.Cloud.Printing
{
    /// <summary>
    /// Result of checking a file share's folder; FileShare.Status reports it as text.
    /// </summary>
    public enum FileShareAvailabilityStatus
    {
        Unknown,
        Available,
        NonExistent
    }
}
