// Stand-in for the LN business server's web service and its OAuth2 authorization server (see
// README): HTTP on 127.0.0.1, basic logins with session cookies, bearer tokens it issued itself.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Xml.Linq;

namespace LNServer
{
    public class LnServer : IDisposable
    {
        private const string SESSION_COOKIE = "LNSESSION";

        private readonly ServerSettings settings;
        private readonly HttpListener listener = new HttpListener();
        private readonly DllService dll;
        private readonly BdeService bde;
        private readonly Dictionary<string, Session> sessions = new Dictionary<string, Session>();
        private readonly Dictionary<string, Token> tokens = new Dictionary<string, Token>();
        private readonly Dictionary<string, Token> codes = new Dictionary<string, Token>();

        public string BaseUrl { get; private set; }
        public string DataFolder { get; private set; }

        public LnServer(ServerSettings settings)
        {
            this.settings = settings;
            DataFolder = Path.GetFullPath(settings.DataFolder);
            BaseUrl = "http://127.0.0.1:" + settings.Port + "/";
            var mobileLocations = new Dictionary<string, int>();
            dll = new DllService(DataFolder, settings.FileTransferLibrary, mobileLocations);
            bde = new BdeService(mobileLocations);
        }

        public void Start()
        {
            listener.Prefixes.Add(BaseUrl);
            listener.Start();
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = await listener.GetContextAsync();
                    }
                    catch (Exception)
                    {
                        return;
                    }
                    var _ = Task.Run(() => Handle(context));
                }
            });
        }

        public void Dispose()
        {
            listener.Close();
        }

        private void Handle(HttpListenerContext context)
        {
            try
            {
                string path = context.Request.Url.AbsolutePath;
                if (path.EndsWith("/token.oauth2"))
                {
                    IssueToken(context);
                }
                else if (path.EndsWith("/authorization.oauth2"))
                {
                    Authorize(context);
                }
                else if (path.EndsWith("/revoke_token.oauth2"))
                {
                    Revoke(context);
                }
                else if (path.EndsWith("/servlet/webservice") || path.EndsWith("/LN/webservice"))
                {
                    WebService(context);
                }
                else
                {
                    Reply(context, 404, "text/plain", "Not found");
                }
            }
            catch (Exception e)
            {
                ReplyError(context, 500, e.Message);
            }
            finally
            {
                context.Response.Close();
            }
        }

        // ---- web service ----

        private void WebService(HttpListenerContext context)
        {
            NameValueCollection query = context.Request.QueryString;
            string method = query["method"];
            if (method == "connect")
            {
                Connect(context);
                return;
            }
            string user = SessionUser(context) ?? RequestUser(context);
            if (user == null)
            {
                Challenge(context, "Not logged in");
                return;
            }
            switch (method)
            {
                case "ping":
                    Reply(context, 200, "text/xml", "<pong/>");
                    break;
                case "disconnect":
                    lock (sessions)
                    {
                        sessions.Remove(SessionId(context) ?? "");
                    }
                    Reply(context, 200, "text/xml", "<disconnected/>");
                    break;
                case "dllcall":
                    Reply(context, 200, "text/xml", dll.Execute(XElement.Load(context.Request.InputStream)).ToString());
                    break;
                case "bdecall":
                    XElement result = bde.Execute(query["bdename"], query["bdemethod"], XElement.Load(context.Request.InputStream));
                    if (result.Name == "Result")
                    {
                        context.Response.AddHeader("X-Dorveren-BDEException", "1");
                    }
                    Reply(context, 200, "text/xml", result.ToString());
                    break;
                case "file_download":
                    byte[] content = dll.ReadDownload(query["filename"]);
                    context.Response.StatusCode = 200;
                    context.Response.ContentType = "application/octet-stream";
                    context.Response.OutputStream.Write(content, 0, content.Length);
                    break;
                case "file_upload":
                    Reply(context, 200, "text/plain", dll.StoreUpload(context.Request.InputStream));
                    break;
                default:
                    ReplyError(context, 400, "Unknown method '" + method + "'");
                    break;
            }
        }

        private void Connect(HttpListenerContext context)
        {
            string user = RequestUser(context);
            if (user == null)
            {
                Challenge(context, context.Request.Headers["Authorization"] == null ? "Authentication required" : "Invalid user name or password");
                return;
            }
            string environment = context.Request.QueryString["environment"];
            if (!string.IsNullOrEmpty(environment) && settings.Environments.Count > 0 && !settings.Environments.Contains(environment))
            {
                ReplyError(context, 400, "Unknown environment '" + environment + "'");
                return;
            }
            string sessionId = Guid.NewGuid().ToString("N");
            lock (sessions)
            {
                sessions[sessionId] = new Session { User = user, LastUse = DateTime.UtcNow };
            }
            context.Response.AppendCookie(new Cookie(SESSION_COOKIE, sessionId, "/"));
            var response = new XElement("ConnectResponse",
                new XElement("company", context.Request.QueryString["company"] ?? "0"),
                new XElement("companydesc", "Stand-in company"),
                new XElement("currentpack", "stand-in"),
                new XElement("firstdayofweek", 1),
                new XElement("lnuser", user),
                new XElement("userdesc", user),
                new XElement("timeout", settings.SessionTimeout));
            Reply(context, 200, "text/xml", response.ToString());
        }

        private string SessionId(HttpListenerContext context)
        {
            Cookie cookie = context.Request.Cookies[SESSION_COOKIE];
            return cookie == null ? null : cookie.Value;
        }

        /// <summary>
        /// The user of a live session; a request with a bearer token is judged by its token alone.
        /// </summary>
        private string SessionUser(HttpListenerContext context)
        {
            string id = SessionId(context);
            if (id == null || (context.Request.Headers["Authorization"] ?? "").StartsWith("Bearer "))
            {
                return null;
            }
            lock (sessions)
            {
                Session session;
                if (!sessions.TryGetValue(id, out session) || session.LastUse.AddSeconds(settings.SessionTimeout) < DateTime.UtcNow)
                {
                    return null;
                }
                session.LastUse = DateTime.UtcNow;
                return session.User;
            }
        }

        /// <summary>
        /// The user that the request's own Authorization header proves: a valid bearer token, or
        /// basic credentials of an account.
        /// </summary>
        private string RequestUser(HttpListenerContext context)
        {
            string authorization = context.Request.Headers["Authorization"] ?? "";
            if (authorization.StartsWith("Bearer "))
            {
                Token token = ValidToken(authorization.Substring(7).Trim(), false);
                return token == null ? null : token.User;
            }
            string[] credentials = BasicCredentials(context);
            return credentials != null && Known(settings.Accounts, credentials[0], credentials[1]) ? credentials[0] : null;
        }

        private static string[] BasicCredentials(HttpListenerContext context)
        {
            string authorization = context.Request.Headers["Authorization"] ?? "";
            if (!authorization.StartsWith("Basic "))
            {
                return null;
            }
            string decoded = Encoding.UTF8.GetString(Convert.FromBase64String(authorization.Substring(6).Trim()));
            string[] pair = decoded.Split(new[] { ':' }, 2);
            return pair.Length == 2 ? new[] { Uri.UnescapeDataString(pair[0]), Uri.UnescapeDataString(pair[1]) } : null;
        }

        private void Challenge(HttpListenerContext context, string message)
        {
            context.Response.AddHeader("WWW-Authenticate", "Basic realm=\"LN\"");
            ReplyError(context, 401, message);
        }

        // ---- OAuth2 ----

        private void IssueToken(HttpListenerContext context)
        {
            NameValueCollection form = HttpUtility.ParseQueryString(new StreamReader(context.Request.InputStream).ReadToEnd());
            string clientId = Client(context, form);
            if (clientId == null)
            {
                // When the client authenticated with the Authorization header, OAuth 2.0 requires
                // a 401 reply that carries a WWW-Authenticate header, which this stub doesn't
                // send.
                ReplyJson(context, 401, "{\"error\":\"invalid_client\"}");
                return;
            }
            string user = null;
            lock (tokens)
            {
                switch (form["grant_type"])
                {
                    case "password":
                        if (Known(settings.Accounts, form["username"], form["password"]))
                        {
                            user = form["username"];
                        }
                        break;
                    case "authorization_code":
                        Token code;
                        if (form["code"] != null && codes.TryGetValue(form["code"], out code) && code.ClientId == clientId && code.RedirectUri == form["redirect_uri"])
                        {
                            codes.Remove(form["code"]);
                            user = code.User;
                        }
                        break;
                    case "refresh_token":
                        Token refresh = ValidToken(form["refresh_token"], true);
                        if (refresh != null && refresh.ClientId == clientId)
                        {
                            refresh.Revoked = true;
                            user = refresh.User;
                        }
                        break;
                    default:
                        ReplyJson(context, 400, "{\"error\":\"unsupported_grant_type\"}");
                        return;
                }
                if (user == null)
                {
                    ReplyJson(context, 400, "{\"error\":\"invalid_grant\"}");
                    return;
                }
                string accessToken = NewToken(user, clientId, false);
                string refreshToken = NewToken(user, clientId, true);
                // This stub doesn't set Cache-Control: no-store on this token reply, which OAuth
                // 2.0 requires on every response that contains tokens.
                ReplyJson(context, 200, string.Format("{{\"access_token\":\"{0}\",\"token_type\":\"Bearer\",\"expires_in\":{1},\"refresh_token\":\"{2}\"}}",
                    accessToken, settings.TokenLifetime, refreshToken));
            }
        }

        /// <summary>
        /// The resource owner logs in with basic credentials; the browser is sent back to the
        /// redirect URI with a one-time code and the state.
        /// </summary>
        private void Authorize(HttpListenerContext context)
        {
            NameValueCollection query = context.Request.QueryString;
            string[] credentials = BasicCredentials(context);
            if (credentials == null || !Known(settings.Accounts, credentials[0], credentials[1]))
            {
                Challenge(context, "Login required");
                return;
            }
            string redirectUri = query["redirect_uri"];
            if (!settings.Clients.ContainsKey(query["client_id"] ?? "") || query["response_type"] != "code" || redirectUri == null)
            {
                ReplyError(context, 400, "invalid_request");
                return;
            }
            string code = Guid.NewGuid().ToString("N");
            lock (tokens)
            {
                // This stub keeps a code until it is redeemed, with no expiry, whereas OAuth 2.0
                // requires an authorization code to expire shortly after it is issued.
                codes[code] = new Token { User = credentials[0], ClientId = query["client_id"], RedirectUri = redirectUri };
            }
            context.Response.Redirect(redirectUri + (redirectUri.Contains("?") ? "&" : "?") + "code=" + code
                + "&state=" + Uri.EscapeDataString(query["state"] ?? ""));
        }

        private void Revoke(HttpListenerContext context)
        {
            NameValueCollection form = HttpUtility.ParseQueryString(new StreamReader(context.Request.InputStream).ReadToEnd());
            if (Client(context, form) == null)
            {
                ReplyJson(context, 401, "{\"error\":\"invalid_client\"}");
                return;
            }
            lock (tokens)
            {
                Token token;
                if (form["token"] != null && tokens.TryGetValue(form["token"], out token))
                {
                    token.Revoked = true;
                }
            }
            Reply(context, 200, "text/plain", "");
        }

        private string Client(HttpListenerContext context, NameValueCollection form)
        {
            string[] credentials = BasicCredentials(context) ?? new[] { form["client_id"], form["client_secret"] };
            return Known(settings.Clients, credentials[0], credentials[1]) ? credentials[0] : null;
        }

        /// <summary>
        /// Whether the name is one of the accounts or clients and the secret is its own.
        /// </summary>
        private static bool Known(Dictionary<string, string> secrets, string name, string secret)
        {
            string expected;
            return name != null && secrets.TryGetValue(name, out expected) && expected == secret;
        }

        private string NewToken(string user, string clientId, bool isRefresh)
        {
            string value = Guid.NewGuid().ToString("N");
            tokens[value] = new Token { User = user, ClientId = clientId, IsRefresh = isRefresh, Expires = DateTime.UtcNow.AddSeconds(settings.TokenLifetime) };
            return value;
        }

        private Token ValidToken(string value, bool isRefresh)
        {
            lock (tokens)
            {
                Token token;
                if (value != null && tokens.TryGetValue(value, out token) && token.IsRefresh == isRefresh && !token.Revoked
                    && (isRefresh || token.Expires > DateTime.UtcNow))
                {
                    return token;
                }
                return null;
            }
        }

        // ---- replies ----

        private static void ReplyError(HttpListenerContext context, int status, string message)
        {
            Reply(context, status, "text/xml", new XElement("error", new XElement("message", message)).ToString());
        }

        private static void ReplyJson(HttpListenerContext context, int status, string json)
        {
            Reply(context, status, "application/json", json);
        }

        private static void Reply(HttpListenerContext context, int status, string contentType, string body)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            context.Response.StatusCode = status;
            context.Response.ContentType = contentType + "; charset=utf-8";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
        }

        private class Session
        {
            public string User;
            public DateTime LastUse;
        }

        private class Token
        {
            public string User;
            public string ClientId;
            public string RedirectUri;
            public bool IsRefresh;
            public bool Revoked;
            public DateTime Expires;
        }
    }
}
