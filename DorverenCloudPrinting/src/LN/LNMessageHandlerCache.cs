/*
 * Keeps one LNMessageHandler per connection name in a static dictionary. Each handler is created
 * on first request and shared by all later callers. Clear closes every handler and empties the
 * cache, so the next Get builds fresh ones.
 */
using System.Collections.Generic;
using System.Xml;
using Dorveren.Cloud.Printing.Utils;
using log4net;
using Newtonsoft.Json;

namespace Dorveren.Cloud.Printing.LN
{
  /**
   * Caches connections, so thread pool threads can resuse connections etc.
   */
  public class LNMessageHandlerCache
  {
    private static readonly ILog log = LogManager.GetLogger(typeof(LNMessageHandlerCache));
    /// <summary>
    /// Plain Dictionary, so every access locks it; threads may call at the same time.
    /// </summary>
    private static Dictionary<string, LNMessageHandler> handlers = new Dictionary<string, LNMessageHandler>();


    /// <summary>
    /// The connection's name attribute is the key. A missing attribute throws inside the try and
    /// leaves the key empty, so all unnamed configurations share one handler. A later configuration
    /// with a name already cached gets the existing handler, not one built from it.
    /// </summary>
    public static LNMessageHandler Get(XmlNode connectionConfig)
    {
      string connectionName = "";
      try
      {
        connectionName = connectionConfig.Attributes[Constants.ATTR_NAME].Value;
      }
      catch
      {
      }

      lock (handlers)
      {
        if (!handlers.ContainsKey(connectionName))
        {
          log.DebugFormat("Adding new message handler for connection '{0}'", connectionName);
          handlers[connectionName] = new LNMessageHandler(connectionConfig);
        }

        log.DebugFormat("Retrieved message handler for connection '{0}'", connectionName);
        return handlers[connectionName];
      }
    }

    public static void Clear()
    {
      log.Debug("Removing all message handlers from cache");
      lock (handlers)
      {
        foreach (LNMessageHandler handler in handlers.Values)
        {
          // The close is started without awaiting its task.
          handler.CloseConnectionAsync();
        }
        handlers.Clear();
      }
    }
  }
}
