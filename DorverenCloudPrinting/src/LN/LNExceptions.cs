using System;

namespace Dorveren.Cloud.Printing.LN
{
  /** 
   * General exception type for file transfer using LN tools
   */
  [Serializable()]
  public class FileTransferException : Exception
  {
    /// <summary>
    /// Base type for transfer failures; callers catch this to treat one file as failed and go on.
    /// </summary>
    public FileTransferException(string message) : base(message)
    {
    }

    public FileTransferException(string message, Exception innerException) : base(message, innerException)
    {
    }
  }

  /** 
   * Specialized exception: LN connector was able to connect to the application server, but errors were reported by LN
   */
  [Serializable()]
  public class BackendException : FileTransferException
  {
    /// <summary>
    /// The server was reached but reported an error of its own.
    /// </summary>
    public BackendException(string message) : base(message)
    {
    }
  }

  /**
   * <summary>Specialized exception: LN tools seem to be an older version that does not support all required functions </summary>
   */
  [Serializable]
  public class LibraryUnavailableException : FileTransferException
  {
    /// <summary>
    /// Thrown when the server side lacks the required library; callers rethrow it rather than
    /// treating it as a per-file failure.
    /// </summary>
    public LibraryUnavailableException() : base("Library 'ttdllsvcfilexf' not available")
    {
    }
  }
}
