/*
 * Wraps an LN web client connection used for DLL function calls and file transfers with the
 * server. OpenConnectionAsync builds the client from LNConnectionParameters when none exists,
 * either from an OAuth2 settings JSON with a resource-owner grant or from URL, user and decrypted
 * password, then connects; a DLL client is layered on that same web client.
 * ExecuteDLLFunctionAsync and DownloadFromServerAsync each try once, and on failure close, reopen
 * and try a second time, rethrowing if that fails too. OpenConnectionAsync must run before the
 * call and transfer methods, since they use the clients it creates. Dispose disconnects and
 * releases the client and handler.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using log4net;
using Dorveren.LN.WebClient;
using Dorveren.LN.WebClient.Dll;
using System.Linq;
using System.Text;

namespace Dorveren.Cloud.Printing.LN
{
    public class LNConnection : IDisposable
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(LNConnection));
        /// <summary>
        /// Null until OpenConnectionAsync builds it, and null again after CloseConnectionAsync or a
        /// failed open, which makes the next open build a fresh client.
        /// </summary>
        private LNWebClient webClient;
        private OAuth2Handler oAuth2Handler;
        /// <summary>
        /// Created together with each new web client, so a reopen after CloseConnectionAsync also
        /// replaces it.
        /// </summary>
        private DLLWebClient dllClient;
        /// <summary>
        /// Makes a second Dispose call return without doing anything.
        /// </summary>
        private bool disposed = false;

        public LNConnectionParameters ConnectionParameters { get; private set; }

        public LNConnection(System.Xml.XmlNode connectionConfig)
        {
            ConnectionParameters = new LNConnectionParameters(connectionConfig);
        }

        public LNConnection(LNConnectionParameters connParams)
        {
            ConnectionParameters = connParams;
        }

        public async Task OpenConnectionAsync()
        {
            // Client setup runs only when no client exists; an existing but disconnected client is
            // only reconnected further down.
            if (webClient == null)
            {
                switch (ConnectionParameters.AuthenticationType)
                {
                    case Constants.AUTHENTICATION_TYPE_OAUTH2:
                        // The settings JSON is read dynamically; its "iu" value becomes the base
                        // URL, and the whole object is handed to the OAuth2 handler below.
                        dynamic ionapi = Newtonsoft.Json.JsonConvert.DeserializeObject(ConnectionParameters.IonapiJson);
                        String baseurl = ionapi.iu;
                        webClient = new LNWebClient(baseurl, Constants.APPLICATION_NAME);
                        webClient.Company = 0;
                        string environment = ConnectionParameters.Environment;
                        if (!String.IsNullOrEmpty(environment))
                        {
                            try
                            {
                                // The environment is applied only when the settings file has no
                                // "ti" value or it equals "dorveren" in any case; any other tenant
                                // keeps the client's default environment.
                                string ti = ionapi.ti;
                                if (String.IsNullOrEmpty(ti) || ti.Equals("dorveren", StringComparison.InvariantCultureIgnoreCase))
                                {
                                    webClient.Environment = environment;
                                }
                            }
                            catch
                            {
                                // If reading or comparing the "ti" value throws, the configured
                                // environment is applied anyway.
                                webClient.Environment = environment;
                            }
                        }
                        oAuth2Handler = new OAuth2Handler(webClient);
                        oAuth2Handler.LoadPropertiesFromJSON(ionapi);
                        // The properties are checked before the grant so that a missing one fails
                        // with a message naming it; on any failure both handler and client are
                        // disposed and reset to null, so a later call starts setup over.
                        try
                        {
                            ValidateOAuth2Properties();
                            oAuth2Handler.DoResourceOwnerGrant();
                        }
                        catch (Exception ex)
                        {
                            oAuth2Handler.Dispose();
                            oAuth2Handler = null;
                            webClient.Dispose();
                            webClient = null;
                            throw ex;
                        }
                        break;
                    default:
                        webClient = new LNWebClient(ConnectionParameters.BaseURL, Constants.APPLICATION_NAME);
                        webClient.Company = 0;
                        webClient.Environment = ConnectionParameters.Environment;
                        webClient.Command = ConnectionParameters.Command;
                        // The stored password is passed through the decryption helper before being
                        // given to the client.
                        webClient.Password = Adapter4Erp.impl.util.encryption.PasswordEncryption.getDecryptedPasswords(ConnectionParameters.Password);
                        webClient.User = ConnectionParameters.Username;
                        break;
                }
                // The DLL client wraps this same web client, so DLL calls go over this connection.
                dllClient = new DLLWebClient(webClient);
            }
            // Runs both after fresh setup and for an existing client that is no longer connected.
            if (!webClient.Connected)
            {
                try
                {
                    if (log.IsDebugEnabled)
                    {
                        log.DebugFormat("Open connection '{0}'", ConnectionParameters.ConnectionName);
                    }
                    await webClient.ConnectAsync();
                }
                catch (Exception e)
                {
                    // A failed connect discards handler and client, so the next call to this
                    // method repeats the whole setup.
                    log.Fatal("OpenConnection failed", e);
                    if (oAuth2Handler != null)
                    {
                        oAuth2Handler.Dispose();
                        oAuth2Handler = null;
                    }
                    webClient.Dispose();
                    webClient = null;
                    throw e;
                }
            }
        }
        /// <summary>
        /// Collects every null OAuth2 property, not only the first, and throws one
        /// InvalidOperationException naming them all; with no handler there is nothing to check.
        /// </summary>
        private void ValidateOAuth2Properties()
        {
            if (oAuth2Handler == null)
            {
                return;
            }
            List<string> missing = new List<string>();
            // Only null counts as missing; an empty string passes this check.
            if (oAuth2Handler.ServiceUser == null)
            {
                missing.Add("ServiceUser");
            }
            if (oAuth2Handler.ServiceKey == null)
            {
                missing.Add("ServiceKey");
            }
            if (oAuth2Handler.ClientId == null)
            {
                missing.Add("ClientId");
            }
            if (oAuth2Handler.ClientSecret == null)
            {
                missing.Add("ClientSecret");
            }
            if (oAuth2Handler.Tenant == null)
            {
                missing.Add("Tenant");
            }
            if (oAuth2Handler.OAuthServer == null)
            {
                missing.Add("OAuthServer");
            }
            if (missing.Count > 0)
            {
                StringBuilder message = new StringBuilder("Missing OAuth2 properties: ");
                foreach (string s in missing)
                {
                    message.Append(s).Append(", ");
                }
                // Drops the trailing ", " after the last name; e.g. with ClientId and Tenant
                // missing the message ends "ClientId, Tenant". This runs only when at least one
                // name was added, so the length never falls below the prefix.
                message.Length = message.Length - 2;
                throw new InvalidOperationException(message.ToString());
            }
        }
        public async Task CloseConnectionAsync()
        {
            if (webClient != null && webClient.Connected)
            {
                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("Close connection '{0}'", ConnectionParameters.ConnectionName);
                }
                await webClient.DisconnectAsync();
                // Dropping the client makes the next OpenConnectionAsync build new clients rather
                // than reconnect this one.
                webClient = null;
                if (oAuth2Handler != null)
                {
                    oAuth2Handler.Dispose();
                    oAuth2Handler = null;
                }
            }
            else
            {
                // Also reached when the client exists but is disconnected; it is then kept, so the
                // next open reconnects it.
                log.DebugFormat("Trying to close an already closed connection '{0}'", ConnectionParameters.ConnectionName);
            }
        }

        /// <summary>
        /// Builds one DLLCall and sends it through the DLL client; on the first failure it logs,
        /// closes, reopens and sends the same call object again, and only the second failure
        /// propagates to the caller.
        /// </summary>
        public async Task ExecuteDLLFunctionAsync(string dllName, string functionName, DLLType returnType, params DLLType[] parameters)
        {
            if (log.IsDebugEnabled)
            {
                // The parameter list for the log is built only when debug logging is on; it names
                // the generic type arguments of each parameter's type, so a parameter whose type
                // has one argument String adds "String", and non-generic parameter types add
                // nothing.
                String parametersString = "";
                if (parameters != null)
                {
                    foreach (DLLType t in parameters)
                    {
                        Type classType = t.GetType();
                        Type[] argumentTypes = classType.GetGenericArguments();
                        foreach (Type argument in argumentTypes)
                        {
                            if (String.IsNullOrEmpty(parametersString))
                            {
                                parametersString = argument.Name;
                            }
                            else
                            {
                                parametersString = parametersString + ", " + argument.Name;
                            }
                        }
                    }
                }
                if (String.IsNullOrEmpty(parametersString))
                {
                    log.DebugFormat("Executing function '{0}' in DLL '{1}'", functionName, dllName);
                }
                else
                {
                    log.DebugFormat("Executing function '{0}' in DLL '{1}' with parameters '{2}'", functionName, dllName, parametersString);
                }
            }
            DLLCall dllCall = new DLLCall();
            dllCall.DllName = dllName;
            dllCall.Function = functionName;
            // With a null return type the call's ReturnValue is left unset.
            if (returnType != null)
            {
                dllCall.ReturnValue = returnType;
            }
            dllCall.Parameters = parameters;
            bool success = false;
            try
            {
                await dllClient.ExecuteDLLAsync(dllCall);
                success = true;
            }
            catch (Exception e)
            {
                log.Fatal("Executing DLL function failed (will retry)", e);
            }
            if (!success)
            {
                try
                {
                    // Close then open forces a new client and DLL client when the old one was
                    // still connected; if it was already disconnected, close only logs and open
                    // reconnects the existing client.
                    await CloseConnectionAsync();
                    await OpenConnectionAsync();
                    await dllClient.ExecuteDLLAsync(dllCall);
                }
                catch (Exception e)
                {
                    log.Fatal("Executing DLL function failed (again)", e);
                    throw e;
                }
            }
        }

        /// <summary>
        /// Characters that DownloadToStream percent-encodes in file names.
        /// </summary>
        private static char[] SPECIAL_CHARS = {'%', '#', '&'};

        /// <summary>
        /// Returns the whole file in a new MemoryStream, rewound to position 0, which the caller
        /// then owns. Only the file name part of the path is sent to the server, so
        /// "C:\out\report.pdf" becomes "report.pdf".
        /// </summary>
        public async Task<System.IO.Stream> DownloadFromServerAsync(String filename)
        {
            Stream outStream = new MemoryStream();
            bool success = false;
            try
            {
                string serverFilename = System.IO.Path.GetFileName(filename);
                await webClient.DownloadFromServerAsync(serverFilename, outStream);
                success = true;
            }
            catch (Exception e)
            {
                log.Fatal("Downloading from server failed (will retry)", e);
            }
            if (!success)
            {
                // The retry writes into the same stream, emptied first, so no bytes of a partly
                // failed first attempt stay ahead of the new data.
                try
                {
                    outStream.SetLength(0);
                    await CloseConnectionAsync();
                    await OpenConnectionAsync();
                    string serverFilename = System.IO.Path.GetFileName(filename);
                    await webClient.DownloadFromServerAsync(serverFilename, outStream);
                }
                catch (Exception e)
                {
                    log.Fatal("Downloading from server failed (again)", e);
                    throw e;
                }
            }
            // Rewinding lets the caller read from the start; without it reads would begin at the
            // end and return nothing.
            outStream.Position = 0;
            return outStream;
        }

        /// <summary>
        /// Unlike DownloadFromServerAsync, this sends the file name as given without stripping the
        /// directory, and makes no retry; the caller supplies and owns the output stream.
        /// </summary>
        public Task DownloadToStream(string filename, Stream output)
        {
            string cleanedFilename = filename;
            if (filename.IndexOfAny(SPECIAL_CHARS) != -1)
            {
              // % is replaced first so the % signs added for # and & are not encoded again; e.g.
              // "a#1%" becomes "a#1%25", then "a%231%25".
              cleanedFilename = filename.Replace("%", "%25").Replace("#", "%23").Replace("&", "%26");
            }
            return webClient.DownloadFromServerAsync(cleanedFilename, output);
        }

        /// <summary>
        /// Returns the string the client's upload produces; no retry is made on failure.
        /// </summary>
        public Task<string> UploadFromStream(Stream input)
        {
            return webClient.UploadToServerAsync(input);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The cleanup of client and handler runs only when called from Dispose; a call with false
        /// only marks the object disposed.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposed)
            {
                return;
            }
            if (disposing)
            {
                if (webClient != null)
                {
                    if (webClient.Connected)
                    {
                        // The disconnect is waited for, so the client is disposed only after it
                        // has finished.
                        webClient.DisconnectAsync().Wait();
                    }
                    webClient.Dispose();
                    webClient = null;
                }
                if (oAuth2Handler != null)
                {
                    oAuth2Handler.Dispose();
                    oAuth2Handler = null;
                }
            }
            disposed = true;
        }
    }
}
