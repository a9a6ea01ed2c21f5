using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace Dorveren.Cloud.Printing.LN
{
  /**
   * A simple store that stores key-value pairs where the key is
   * the concatenation of file path name and download folder name,
   * and the value is the name of a temporary file on the LN
   * appdata/download folder that could not be removed from that
   * location and should remain in the store to try deletion more
   * than once:
   *
   * Key e.g.   MyPackingSlip.pdf|MyPackingSlips [filePath | downloadFolderName]
   * Value e.g. '/appdata/download/files/tBjXq8_2yUSzfJGlYRH4Kg.tmp'
   * 
   */
  public class FailedDownloads
  {
    /// <summary>
    /// Concurrent because the background retry task and download calls use it at the same time.
    /// </summary>
    private ConcurrentDictionary<string, string> entries = new ConcurrentDictionary<string, string>();
   
    public bool Empty
    {
      get
      {
        return entries.IsEmpty;
      }
    }

    public int Count
    {
      get
      {
        return entries.Count;
      }
    }

    /// <summary>
    /// TryAdd keeps the first entry for a key; a second failure for the same file and folder does
    /// not replace the stored temp name.
    /// </summary>
    public void Add(DownloadFolder folder, string filePath, string tempFileName)
    {
      entries.TryAdd(Key(folder, filePath), tempFileName);
    }

    public void RemoveByKey(DownloadFolder folder, string filePath)
    {
      string removedTmpFile;
      entries.TryRemove(Key(folder, filePath), out removedTmpFile);
    }

    /// <summary>
    /// Removes the first entry with that temp name. First throws when nothing matches, and the
    /// empty catch turns that into a no-op.
    /// </summary>
    public void RemoveByValue(string tempFileName)
    {
      try
      {
        KeyValuePair <string,string> e = entries.First(x => tempFileName.Equals(x.Value));
        string removedTmpFile;
        entries.TryRemove(e.Key, out removedTmpFile);
      }
      catch
      {
      }
    }

    public string TempFile(DownloadFolder folder, string filePath)
    {
      string tempFileName;
      if (entries.TryGetValue(Key(folder, filePath), out tempFileName))
      {
        return tempFileName;
      }
      return null;
    }

    /// <summary>
    /// Live view of the values; entries may change while it is being enumerated.
    /// </summary>
    public IEnumerable<string> ValueIterator()
    {
      return entries.Values;
    }

    /// <summary>
    /// Folder name comes last, e.g. "a.pdf|Slips". A "|" inside a name could make two different
    /// pairs share one key.
    /// </summary>
    private string Key(DownloadFolder folder, string filePath)
    {
      return filePath + "|" + folder.Name;
    }

  }

}
