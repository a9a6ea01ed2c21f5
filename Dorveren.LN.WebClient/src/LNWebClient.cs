using System;
using System.Linq;
using System.Net.Http;
using System.Xml.Serialization;
using System.Text;
using System.Threading.Tasks;
using System.Net;
using System.Xml;
using System.IO;
using Dorveren.LN.WebClient.Log;
using Dorveren.LN.WebClient.Bde;

namespace Dorveren.LN.WebClient
{
    /// <summary>
    /// HTTP client for the LN web service
    /// </summary>
    public class LNWebClient : IDisposable, IBDEProvider, IDLLProvider
    {
        /// <summary>
        /// Connects to the server
        /// </summary>
        public async Task ConnectAsync()
        {
            Logger.Info("ConnectAsync - Enter");
            if (!Connected)
            {
                // throws exceptions if not valid
                HttpClientHandler handler = new HttpClientHandler();

                switch (this.Authentication)
                {
                    case AuthenticationType.BASIC:
                        // check if mandatory
                        checkMandatoryProperty(this.User, "User");
                        checkMandatoryProperty(this.Password, "Password");
                        checkMandatoryProperty(this.Environment, "Environment");
                        handler.Credentials = new NetworkCredential(this.User, this.Password);
                        break;
                    case AuthenticationType.OAUTH2:
                        checkMandatoryProperty(this.BearerToken, "BearerToken");
                        break;
                }

                // instantiate; a client left by a failed connect is disposed first
                if (m_httpClient != null)
                {
                    m_httpClient.Dispose();
                }
                m_httpClient = new HttpClient(handler);
                // set the User-Agent
                m_httpClient.DefaultRequestHeaders.Add("User-Agent", "LNWebClient (" + m_applicationName + ")");

                // set the BearerToken
                if (this.Authentication == AuthenticationType.OAUTH2)
                {
                    // The BearerToken setter only updates the header when an HttpClient exists, so
                    // a token set before connecting is applied here once the client is built.
                    setBearerToken(m_bearerToken);
                }

                // set base url
                m_httpClient.BaseAddress = getEndpointUrl();
                // One hour, so long server calls and transfers are not cut off by the default
                // HttpClient timeout.
                m_httpClient.Timeout = new TimeSpan(1, 0, 0);

                // construct URL
                string query = CreateConnectQuery();

                // The query is relative and is resolved against BaseAddress, so BaseAddress must
                // be set before this call.
                HttpResponseMessage response = await m_httpClient.GetAsync(query);

                // read content
                HttpContent content = response.Content;

                if (response.IsSuccessStatusCode)
                {
                    // parse xml
                    XmlSerializer serializer = new XmlSerializer(typeof(ConnectResponse));
                    using (Stream stream = await content.ReadAsStreamAsync())
                    {
                        // Connected is only set after the body deserializes, so a malformed
                        // response leaves the client disconnected.
                        this.ConnectInfo = serializer.Deserialize(stream) as ConnectResponse;
                        // if we reach this point, the login(s) succeed
                        this.Connected = true;
                        // récupère le timeout côté serveur
                        if (ConnectInfo.Timeout > 0)
                        {
                            // démarre le timer périodique
                            StartIdleTask(ConnectInfo.Timeout / 2 * 1000);
                        }
                    }
                }
                else
                {
                    switch (response.StatusCode)
                    {
                        case HttpStatusCode.Unauthorized:
                            {
                                // authentication failed, parse error text
                                string errMsg = "Authentication failed";
                                ErrorResponse err = null;
                                try
                                {
                                    err = await getErrorResponseAsync(content);
                                }
                                catch (InvalidOperationException)
                                {
                                    // a body that is not the expected XML leaves the message without details
                                }
                                if (err != null && !string.IsNullOrEmpty(err.Message))
                                {
                                    errMsg += " (" + err.Message + ")";
                                }
                                // An Unauthorized login is reported as a SecurityException rather
                                // than an HttpRequestException, so callers can tell bad
                                // credentials from transport errors.
                                throw new System.Security.SecurityException(errMsg);
                            }
                        case HttpStatusCode.BadRequest:
                        case HttpStatusCode.InternalServerError:
                            {
                                ServerException ex = await handleErrorResponseAsync(content);
                                throw ex;
                            }

                        default:
                            // Any other non-success status throws HttpRequestException here;
                            // Connected stays false.
                            response.EnsureSuccessStatusCode();
                            break;
                    }
                }
            }
            Logger.Info("ConnectAsync - Leave");
        }

        /// <summary>
        /// Header constant used to indicate that there is an execution exception 
        /// </summary>
        private const string DORVEREN_BDEEXCEPTION_HEADER = "X-Dorveren-BDEException";

        /// <summary>
        /// Executes an SmartBDE
        /// </summary>
        /// <param name="bdeName">The name of the BDE</param>
        /// <param name="bdeMethod">the BDE method</param>
        /// <param name="requestStream">The input stream</param>
        /// <returns>The output BDE stream or null if there are no data returned </returns>
        public async Task<Bde.BDEResponse> ExecuteBDEAsync(string bdeName, string bdeMethod, Stream requestStream)
        {
            // Rewinding lets a stream that was just written be sent whole; the stream must
            // therefore be seekable.
            requestStream.Position = 0;
            if (Logger.IsInfoEnabled)
            {
                Logger.Info("Execute BDE:'" + bdeName + "' method:'" + bdeMethod + "'");
                // ToPrettyXml restores the position afterwards, so logging does not consume the
                // request body.
                Logger.Info(ToPrettyXml(requestStream));
            }


            if (!Connected)
            {
                throw new InvalidOperationException("Not connected");
            }
            // send get request, prepare 
            StringBuilder query = new StringBuilder();

            query.Append("?method=bdecall");
            query.Append("&bdename=").Append(bdeName);
            query.Append("&bdemethod=").Append(bdeMethod);

            StreamContent content = new StreamContent(requestStream);


            HttpResponseMessage response = await m_httpClient.PostAsync(query.ToString(), content);

            HttpContent respContent = response.Content;

            if (response.IsSuccessStatusCode)
            {
                int bdeErrorCode = 0;
                // check of there is an execution error (the body is empty in this case)
                if (response.Headers.Contains(DORVEREN_BDEEXCEPTION_HEADER))
                {
                    var errs = response.Headers.GetValues(DORVEREN_BDEEXCEPTION_HEADER);
                    if (errs != null)
                    {
                        // only the first value is used
                        foreach (var err in errs)
                        {
                            // A non-numeric header value makes Convert.ToInt32 throw
                            // FormatException, which escapes to the caller.
                            bdeErrorCode = Convert.ToInt32(err); // throw exception if invalid parameter
                            break;
                        }
                    }
                }
                // even if there is an error the body is sent back

                Stream stream = await respContent.ReadAsStreamAsync();
                if (Logger.IsInfoEnabled)
                {
                    Logger.Info("Execute BDE response:'" + bdeName + "' method:'" + bdeMethod + "' returnValue:" + bdeErrorCode);
                    // Logging reads the response stream and seeks back, so the stream must
                    // support seeking for BDEResponse to see the data.
                    Logger.Info(ToPrettyXml(stream));
                }
                // The stream stays open: BDEWebClient reads the response from it after this
                // returns.
                return new Bde.BDEResponse(stream, bdeErrorCode);
            }
            // Only InternalServerError carries an XML error body; every other failure is raised by
            // EnsureSuccessStatusCode, so the final null return is not reached in practice.
            switch (response.StatusCode)
            {
                case HttpStatusCode.InternalServerError:
                    {
                        // read text
                        ServerException ex = await handleErrorResponseAsync(respContent);

                        // throw it back
                        throw ex;
                    }
                default: // secure
                    response.EnsureSuccessStatusCode();
                    break;
            }
            return null;
        }

        /// <summary>
        ///  Executes a request file to DLL
        /// </summary>
        /// <param name="requestStream">The requestStream the reqest stream formated from IDMAP</param>
        /// <returns>The output which is a IDMAP formatted response or null if there are no data returned</returns>
        public async Task<Stream> ExecuteDLLAsync(Stream requestStream)
        {
            requestStream.Position = 0;
            if (Logger.IsInfoEnabled)
            {
                Logger.Info("Execute DLL:");
                Logger.Info(ToPrettyXml(requestStream));
            }
            if (!Connected)
            {
                throw new InvalidOperationException("Not connected");
            }
            // send get request, prepare 
            string query = "?method=dllcall";
            StreamContent content = new StreamContent(requestStream);
            HttpResponseMessage response = await m_httpClient.PostAsync(query, content);

            HttpContent respContent = response.Content;

            if (response.IsSuccessStatusCode)
            {

                // even if there is an error the body is sent back
                Stream stream = await respContent.ReadAsStreamAsync();
                if (Logger.IsInfoEnabled)
                {
                    Logger.Info("Execute DLL response:");
                    Logger.Info(ToPrettyXml(stream));
                }
                // Unlike the BDE call the stream is not disposed; the caller owns it and must
                // dispose it.
                return stream;
            }
            switch (response.StatusCode)
            {
                case HttpStatusCode.InternalServerError:
                    {
                        // read text
                        ServerException ex = await handleErrorResponseAsync(respContent);

                        // throw it back
                        throw ex;
                    }
                default: // secure
                    response.EnsureSuccessStatusCode();
                    break;
            }
            return null;
        }


        /// <summary>
        /// Disconnects from the server
        /// </summary>
        public async Task DisconnectAsync()
        {
            Logger.Info("DisconnectAsync - Enter");
            // m_disconnectPending stops a second call from sending another disconnect while the
            // first is awaited, and also stops the ping chain from firing during logout.
            if (Connected && !m_disconnectPending)
            {
                // whatever happen finish disconnect
                try
                {
                    // Set before the request so the ping callback sees it immediately.
                    m_disconnectPending = true;
                    // send call to disconnect
                    await m_httpClient.GetAsync("?method=disconnect");
                }
                catch (Exception)
                {
                }

                finally
                {
                    // cleanup
                    if (m_httpClient != null)
                    {
                        // The client is disposed and cleared even when the disconnect request
                        // throws, so Connected never stays true with no usable HttpClient.
                        m_httpClient.Dispose();
                        m_httpClient = null;
                    }

                    // finish disconnect
                    Connected = false;
                    m_disconnectPending = false;
                }
            }
            Logger.Info("DisconnectAsync - Leave");
        }

        /// <summary>
        /// Disposes the client; a connected client is disconnected before this returns
        /// </summary>
        public void Dispose()
        {
            Logger.Info("Dispose - Enter");
            if (this.Connected)
            {
                // Run on the thread pool, so waiting here cannot block the disconnect's own
                // continuation on the caller's synchronization context.
                Task.Run(() => DisconnectAsync()).Wait();
            }
            Logger.Info("Dispose - Leave");
        }

        /// <summary>
        /// Gets the connect status
        /// </summary>
        public bool Connected
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets or sets the authentication type
        /// </summary>
        public AuthenticationType Authentication
        {
            get;
            set;
        }
        /// <summary>
        /// Gets or sets the tenant
        /// </summary>
        internal string Tenant
        {
            get;
            set;
        }
        /// <summary>
        /// Gets or sets the user
        /// </summary>
        public string User
        {
            get;
            set;
        }
        /// <summary>
        /// Gets or sets the password
        /// </summary>
        public string Password
        {
            get;
            set;
        }
        /// <summary>
        /// Gets or sets the bearer token
        /// </summary>
        public string BearerToken
        {
            get
            {
                return m_bearerToken;
            }
            set
            {
                m_bearerToken = value;
                // When connected this replaces the Authorization header for all later requests.
                setBearerToken(value);
            }
        }
        /// <summary>
        /// Gets or sets the environment
        /// </summary>
        public string Environment
        {
            get;
            set;
        }
        /// <summary>
        /// Gets or sets the company
        /// </summary>
        public int Company
        {
            get;
            set;
        }
        /// <summary>
        /// Gets or sets the command
        /// </summary>
        public string Command
        {
            get;
            set;
        }
        /// <summary>
        /// Gets the connect info
        /// </summary>
        public ConnectResponse ConnectInfo
        {
            get;
            private set;
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="baseurl">The HTTP URL of the server</param>
        /// <param name="applicationName">The name of the application</param>
        public LNWebClient(string baseurl, string applicationName)
        {
            m_baseURL = new Uri(baseurl);
            m_applicationName = applicationName;
            // -1 means no company, and CreateConnectQuery then omits the company parameter.
            this.Company = -1; // none
        }

        /// <summary>
        /// Gets the endpoint URL for calls
        /// http://host/path/servlet/webservice or http://host/path/&lt;tenant&gt;/LN/webservice
        /// </summary>
        private Uri getEndpointUrl()
        {
            string path = m_baseURL.AbsolutePath;
            string separator = path.EndsWith("/") ? "" : "/";
            if (string.IsNullOrEmpty(Tenant))
            {
                // no tenant (old mode)
                return new Uri(m_baseURL, path + separator + "servlet/webservice");
            }
            return new Uri(m_baseURL, path + separator + Tenant + "/LN/webservice");
        }

        /// <summary>
        /// Throws exception if property value is null
        /// </summary>
        /// <param name="propertyValue"></param>
        private void checkMandatoryProperty(string propertyValue, string propertyName)
        {
            if (string.IsNullOrEmpty(propertyValue))
            {
                throw new InvalidOperationException("Missing property value for property:" + propertyName);
            }
        }

        /// <summary>
        /// Create connect query
        /// </summary>
        private string CreateConnectQuery()
        {
            // construct URL
            StringBuilder query = new StringBuilder();

            query.Append("?method=connect");

            if (!string.IsNullOrEmpty(this.Environment))
            {
                query.Append("&environment=").Append(Uri.EscapeDataString(this.Environment));
            }

            // Company is an int, so it needs no escaping, unlike environment and command.
            if (this.Company != -1)
            {
                query.Append("&company=").Append(this.Company);
            }

            if (!string.IsNullOrEmpty(this.Command))
            {
                query.Append("&command=").Append(Uri.EscapeDataString(this.Command));
            }

            return query.ToString();
        }

        /// <summary>
        /// Gets an pretty XML from the ip Stream
        /// </summary>
        /// <param name="input">The stream</param>
        private string ToPrettyXml(Stream input)
        {
            // The position is saved and restored so the caller can still read the stream after it
            // is logged.
            long savePosition = input.Position;

            // Create a Read only stream 
            XmlReaderSettings settings = new XmlReaderSettings();
            // Fragment level lets logging accept content with several root elements or no XML
            // declaration.
            settings.ConformanceLevel = ConformanceLevel.Fragment;
            XmlReader reader = XmlReader.Create(input, settings);

            StringBuilder output = new StringBuilder();
            
            // Create an agnostic Pretty-Print XML Writer using the Settings object to format the string output
            XmlWriterSettings formatter = new XmlWriterSettings();
            formatter.Indent = true;
            using (XmlWriter writer = XmlWriter.Create(output, formatter))
            {
                // Parse the file and display each of the nodes.
                writer.WriteNode(reader, false);
            }
            // set back in the previous position
            input.Position = savePosition;

            return output.ToString();
        }

        /// <summary>
        /// Opens a file for read
        /// </summary>
        /// <param name="filename">The filename</param>
        /// <returns>The Stream</returns>
        private async Task<Stream> OpenForReadAsync(string filename)
        {
            Logger.Info("OpenForReadAsync file:" + filename);

            if (!Connected)
            {
                throw new InvalidOperationException("Not connected");
            }
            // send get request, prepare 
            string query = "?method=file_download&filename=" + filename;
            // ResponseHeadersRead returns once headers arrive, so large downloads are streamed
            // rather than buffered in memory.
            HttpResponseMessage response = await m_httpClient.GetAsync(query, HttpCompletionOption.ResponseHeadersRead);

            HttpContent respContent = response.Content;

            if (response.IsSuccessStatusCode)
            {
                Stream stream = await respContent.ReadAsStreamAsync();
                Logger.Info("OpenForReadAsync succeeds");
                return stream;
            }
            switch (response.StatusCode)
            {
                case HttpStatusCode.InternalServerError:
                    {
                        // read text
                        ServerException ex = await handleErrorResponseAsync(respContent);

                        // throw it back
                        throw ex;
                    }
                default: // secure
                    // The response was read headers only, so it is disposed to release its
                    // connection.
                    using (response)
                    {
                        response.EnsureSuccessStatusCode();
                    }
                    break;
            }
            return null;
        }

        /// <summary>
        /// Downloads a file from server
        /// </summary>
        /// <param name="fileName">The file name on the server</param>
        /// <param name="ostream">The output stream</param>
        public async Task DownloadFromServerAsync(string fileName, Stream ostream)
        {
            var stream = await OpenForReadAsync(fileName);
            // The download stream is disposed after copying, which releases the underlying HTTP
            // response.
            using (stream)
            {
                await stream.CopyToAsync(ostream);
            }
        }

        /// <summary>
        ///  Upload a file to server
        /// </summary>
        /// <param name="istream">The stream</param>
        /// <returns>The upload file id</returns>
        public async Task<string> UploadToServerAsync(Stream istream)
        {
            Logger.Info("UploadToServerAsync");

            if (!Connected)
            {
                throw new InvalidOperationException("Not connected");
            }
            string query = "?method=file_upload";

            // The upload body is sent from the stream's current position, not rewound as in the
            // BDE and DLL calls.
            StreamContent content = new StreamContent(istream);
            HttpResponseMessage response = await m_httpClient.PostAsync(query, content);
            HttpContent respContent = response.Content;
            if (response.IsSuccessStatusCode)
            {
                string fileId = await respContent.ReadAsStringAsync();
                Logger.Info("Uploaded file:" + fileId);
                return fileId;
            }
            switch (response.StatusCode)
            {
                case HttpStatusCode.InternalServerError:
                    {
                        // read text
                        ServerException ex = await handleErrorResponseAsync(respContent);

                        // throw it back
                        throw ex;
                    }
                default: // secure
                    response.EnsureSuccessStatusCode();
                    break;
            }
            // Not reached in practice, since non-success statuses throw above.
            return "";

        }
        /// <summary>
        /// Periodic task to ping the server every delay milliseconds while connected
        /// </summary>
        /// <param name="delay">the delay between two ping</param>
        private void StartIdleTask(int delay) 
        {
            Logger.Debug("StartIdleTask, delay:" + delay);
            // Each ping schedules the next one only after it finishes, so pings never overlap; the
            // chain stops once Connected is false or a disconnect is pending.
            // The chain belongs to this connection's HttpClient, so it also stops once a
            // reconnect has made a new one.
            HttpClient client = m_httpClient;
            Task.Delay(delay).GetAwaiter().OnCompleted(async () =>
            {
                if (Connected && !m_disconnectPending && m_httpClient == client)
                {
                    try
                    {
                        Logger.Debug("Send ping");
                        await m_httpClient.GetAsync("?method=ping");
                    }
                    catch (Exception ex)
                    {
                        Logger.Error("ping failed", ex);
                    }
                    // A failed ping does not end the chain; the next ping is still scheduled while
                    // the client stays connected.
                    StartIdleTask(delay);
                }
            });
        }

        /// <summary>
        /// Handles an error response by building a ServerException
        /// </summary>
        /// <param name="content">The err content</param>
        /// <returns>The ServerException</returns>
        private async Task<ServerException> handleErrorResponseAsync(HttpContent content)
        {
            // read xml
            ErrorResponse eresp = await getErrorResponseAsync(content);

            if (eresp != null)
            {
                return new ServerException(eresp);
            }
            // Used when the error body deserializes to something other than ErrorResponse; a body
            // that is not valid XML throws from the deserializer instead.
            return new ServerException("Unknown InternalServerError");
        }

        /// <summary>
        /// Evaluates the ErrorResponse from an HTTP content
        /// </summary>
        /// <param name="content">The content</param>
        /// <returns>The ErrorResponse</returns>
        private async Task<ErrorResponse> getErrorResponseAsync(HttpContent content)
        {
            XmlSerializer errSerializer = new XmlSerializer(typeof(ErrorResponse));
            using (Stream stream = await content.ReadAsStreamAsync())
            {
                return errSerializer.Deserialize(stream) as ErrorResponse;
            }
        }

        /// <summary>
        /// sets the bearer token to the http request header Authorization
        /// </summary>
        /// <param name="token">The bearer token</param>
        private void setBearerToken(string token)
        {
            if (m_httpClient != null)
            {
                m_httpClient.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            }
        }

        private Uri m_baseURL;
        private string m_applicationName;
        private HttpClient m_httpClient;
        private bool m_disconnectPending;
        private string m_bearerToken = null;

        /// <summary>
        /// a class-level logger
        /// </summary>
        private static ILogger Logger = LogManagerFactory.LogManager.GetLogger<LNWebClient>();
    }
}
