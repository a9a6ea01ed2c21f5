/*
 * Holds the settings for one connection as plain strings, stored exactly as given. The full
 * constructor only copies its arguments into the properties, and EncryptedPassword keeps whatever
 * form the caller supplies, since nothing here checks, decodes or decrypts a value.
 */
using System;

namespace Dorveren.Cloud.Printing
{
   public class LNConnectionData
   {
      public string AuthenticationType { get; set; }

      public string BaseURL { get; set; }

      public string Environment { get; set; }

      public string Username { get; set; }

      public string EncryptedPassword { get; set; }

      public string Command { get; set; }

      public string IonapiJson { get; set; }

      public string ConnectionName { get; set; }

      /// <summary>
      /// Leaves every property null until it is set.
      /// </summary>
      public LNConnectionData()
      {
      }

      public LNConnectionData(
          string authenticationType,
          string baseURL,
          string environment,
          string username,
          string encryptedPassword,
          string command,
          string ionapiJson,
          string connectionName
      )

      {
         AuthenticationType = authenticationType;
         BaseURL = baseURL;
         Environment = environment;
         Username = username;
         EncryptedPassword = encryptedPassword;
         Command = command;
         IonapiJson = ionapiJson;
         ConnectionName = connectionName;
      }
   }
}
