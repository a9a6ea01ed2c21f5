using System;
using System.Net.Http;
using System.Security;
using System.Threading;
using Dorveren.LN.WebClient.Log;
using Thinktecture.IdentityModel.Client;


namespace Dorveren.LN.WebClient
{
    /// <summary>
    /// OAuth2Handler manages the OAuth 2.0 protocol and token maintenance to access Dorveren LN Web Services.
    /// </summary>
    public class OAuth2Handler : IDisposable
    {
        /// <summary>
        /// The TokenUpdate delegate.
        /// </summary>
        /// <param name="tokenValue">The new or updated token value. Passing null indicates that it has been revoked (e.g. at logout)</param>
        public delegate void TokenUpdate(String tokenValue);

        // ---- Properties ----
        
        /// <summary>
        /// Gets or sets the address of the OAuth 2.0 Authorization Server (without the endpoint suffix).
        /// </summary>
        /// <value>
        /// The address of the OAuth server.
        /// </value>
        public string OAuthServer { get; set; }

        private string m_tenant;
        
        /// <summary>
        /// Gets or sets the tenant.
        /// </summary>
        /// <remarks>
        /// The LN Tenant in the form <tenant>_<localization> eg TST_US. Setting this tenant will cause all requests sent by the WebClient 
        /// to that URI to include the appropriate tenant header.
        /// If the Web Service supports multi tenancy then each individual OAuth2Handler instance can be set to a different tenant. 
        /// In this way a client application can switch to a different tenant.
        ///  </remarks>
        public string Tenant 
        {
            get { return m_tenant; }
            set
            {
                m_tenant = value;
                // The tenant is pushed to the web client at once, so requests from that client
                // carry this tenant from then on.
                m_lnWebClient.Tenant = value;
            }
        }

        /// <summary>
        /// Gets or sets the client identifier.
        /// </summary>
        /// <value>
        /// Any string that unambiguously identifies a client application.
        /// The OAuth 2.0 Authorization Server must be configured to trust client ids and their associated client secrets.
        /// </value>
        public string ClientId { get; set; }

        /// <summary>
        /// Gets or sets the client secret.
        /// </summary>
        public string ClientSecret { get; set; }

        /// <summary>
        /// Gets or sets the service user name (used when authenticating using the registered resource owner credentials).
        /// </summary>
        /// <value>
        /// The service user name.
        /// </value>
        public string ServiceUser { get; set; }

        /// <summary>
        /// Gets or sets the service key (acts as the user password when authenticating using the registered resource owner credentials).
        /// </summary>
        /// <value>
        /// The service key.
        /// </value>
        public string ServiceKey { get; set; }

        /// <summary>
        /// Gets or sets the redirect URI (used when authenticating using the authorization code flow)
        /// </summary>
        /// <value>
        /// The redirect URI.
        /// </value>
        public Uri RedirectUri { get; set; }

        /// <summary>
        /// Event raised when refresh token is no longer valid. The application is expected to handle the event as follows: <list type="bullet">
        ///  <item> If an event is raised with a non-null token value, then the subscriber is expected to store the new token value e.g. to a file or some other durable store.</item>
        ///  <item> If an event is raised with a null token value, then the new token value is no longer valid e.g. the user explicitly logged out.
        ///     Don't renew the token and delete the previous token from the store so that automatic login in the future is not possible until the user logs in again</item>
        ///  </list>
        /// </summary>
        public event TokenUpdate RefreshTokenChanged = delegate { };

        /// <summary>
        /// Gets or sets the token endpoint suffix (e.g. token.oauth2)
        /// </summary>
        /// <value>
        /// The token endpoint suffix.
        /// </value>
        public string TokenEndpointSuffix { get; set; }        
        
        /// <summary>
        /// Gets or sets the revocation endpoint suffix.
        /// </summary>
        /// <value>
        /// The revocation endpoint suffix.
        /// </value>
        public string RevocationEndpointSuffix { get; set; }

        /// <summary>
        /// Gets or sets the authorization endpoint suffix.
        /// </summary>
        /// <value>
        /// The authorization endpoint suffix.
        /// </value>
        public string AuthorizationEndpointSuffix { get; set; }

        static Dorveren.LN.WebClient.Log.ILogger Logger = LogManagerFactory.LogManager.GetLogger<OAuth2Handler>();
        
        private LNWebClient m_lnWebClient;
        private Thinktecture.IdentityModel.Client.TokenResponse m_tokenResponse;
        private Timer m_timer;
        private string m_state;


        /// <summary>
        /// Initialises a new instance of the class.
        /// </summary>
        /// <param name="lnWebClient">The LN WebClient instance.</param>
        public OAuth2Handler(LNWebClient lnWebClient)
        {
            m_lnWebClient = lnWebClient;
            // Constructing the handler switches the shared web client to OAuth 2.0 authentication.
            m_lnWebClient.Authentication = AuthenticationType.OAUTH2;
            // Defaults used unless LoadPropertiesFromJSON or the setters replace them.
            TokenEndpointSuffix = "token.oauth2";
            RevocationEndpointSuffix = "revoke_token.oauth2";
            AuthorizationEndpointSuffix = "authorization.oauth2";
        }

        /// <summary>
        /// Initializes the OAuth2Handler properties from JSON.
        /// </summary>
        /// <param name="ionApiJson">The JSON object containing the properties.</param>
        public void LoadPropertiesFromJSON(dynamic ionApiJson)
        {
            // Every property is overwritten, including the endpoint suffixes; a key absent from
            // the JSON object leaves the matching property null or raises a binder error,
            // depending on the object.
            OAuthServer = ionApiJson.pu;
            Tenant = ionApiJson.ti;
            ClientId = ionApiJson.ci;
            ClientSecret = ionApiJson.cs;
            ServiceUser = ionApiJson.saak;
            ServiceKey = ionApiJson.sask;
            // Assigning a string here relies on a runtime conversion to Uri; if the value is not
            // convertible, a binder exception is thrown at this line.
            RedirectUri = ionApiJson.ru;
            TokenEndpointSuffix = ionApiJson.ot;
            RevocationEndpointSuffix = ionApiJson.or;
            AuthorizationEndpointSuffix = ionApiJson.oa;
        }

        /// <summary>
        /// Does the resource owner grant to obtain a new access token (and possibly refresh token) from the authorization server.
        /// </summary>
        /// <remarks>
        /// This is referred to as logging in and the resource owner grant is used when the application can be trusted with the user's password.
        /// This function throws a suitable Exception on failure.
        /// </remarks>
        public void DoResourceOwnerGrant()
        {
            var oauth2Client = new OAuth2Client(TokenEndpoint, ClientId, ClientSecret);
            // Blocks on the async call with .Result; failures in the request surface as an
            // AggregateException, while error replies throw SecurityException from
            // HandleTokenResponse.
            m_tokenResponse = oauth2Client.RequestResourceOwnerPasswordAsync(ServiceUser, ServiceKey).Result;
            Logger.Info("DoResourceOwnerGrant - Response received");
            HandleTokenResponse();
        }

        /// <summary>
        /// Creates the authorization url for the Code Flow.
        /// </summary>
        /// <returns>The authorization url.</returns>
        public Uri CreateCodeFlowUrl() 
        {
            var authClient = new OAuth2Client(AuthorizationEndpoint);

            // The state is kept on the instance so DoAuthorizationCodeGrant can match it against
            // the response.
            m_state = Guid.NewGuid().ToString("N");
            var nonce = Guid.NewGuid().ToString("N");

            // The second argument is passed as null.
            var authorizeUrl = authClient.CreateCodeFlowUrl(
                ClientId,
                null,
                RedirectUri.AbsoluteUri,
                m_state, //state
                nonce);

            return new Uri(authorizeUrl);
        }

        /// <summary>
        /// Does the authorization code grant to obtain a new access token (and possibly refresh token) from the authorization server.
        /// </summary>
        /// <param name="responseUri">The URI obtained after the user interacted with the OAuth sever using the authorization url.</param>
        /// <remarks>
        /// This function throws a suitable Exception on failure.
        /// </remarks>
        public void DoAuthorizationCodeGrant(Uri responseUri)
        {
            var authorizeResponse = new AuthorizeResponse(responseUri.AbsoluteUri);
            Logger.Info("DoAuthorizationCodeGrant - Authorization Response: " + authorizeResponse.Raw);
            if (string.IsNullOrEmpty(authorizeResponse.Error))
            {
                // State must equal the value issued by the last CreateCodeFlowUrl call on this
                // instance; a response from another instance, or one arriving before any URL was
                // created, is rejected.
                if (authorizeResponse.State != m_state) 
                {
                    var msg = "OAuth2 invalid state returned in response: " + authorizeResponse.Raw;
                    Logger.Error(msg);
                    throw new SecurityException(msg);
                }
                var oauth2Client = new OAuth2Client(TokenEndpoint, ClientId, ClientSecret);
                m_tokenResponse = oauth2Client.RequestAuthorizationCodeAsync(authorizeResponse.Code, RedirectUri.AbsoluteUri).Result;
                Logger.Info("DoAuthorizationCodeGrant - Response received");
                HandleTokenResponse();
            }
            else
            {
                var msg = "DoAuthorizationCodeGrant - Authorization Response Error: " + authorizeResponse.Error;
                Logger.Error(msg);
                throw new SecurityException(msg);
            }
        }

        /// <summary>
        /// Runs the RevokeTokens function.
        /// </summary>
        public void Dispose()
        {
            // The timer is stopped first so a refresh cannot replace the tokens while they are
            // being revoked.
            CancelTimer();
            RevokeTokens(false);
        }

        /// <summary>
        /// Runs the RevokeTokens function but preserves the refresh token.
        /// This allows the Session to be recovered using DoResumeAccess at a later time without the need to resupply the resource owner's credentials (e.g. username and password).
        /// Obviously this removes the need to resupply the resource owner's credentials. 
        /// </summary>
        public void DisposeKeepGrant()
        {
            CancelTimer();
            RevokeTokens(true);
        }

        /// <summary>
        /// Uses the supplied refresh token to obtain a new access token (and possibly a new refresh token) from the authorization server.
        /// </summary>
        /// <param name="refreshToken">A refresh token obtained previously using the resource owner credentials grant type or authorization code grant type</param>
        public void DoResumeAccess(string refreshToken)
        {
            Logger.Info("DoResumeAccess");
            var oauth2Client = new OAuth2Client(TokenEndpoint, ClientId, ClientSecret);
            m_tokenResponse = oauth2Client.RequestRefreshTokenAsync(refreshToken).Result;
            Logger.Info("DoResumeAccess - Response received");
            HandleTokenResponse();
        }

        /// <summary>
        /// Uses the refresh (renew) token to obtain a new access token (and possibly refresh token) from the authorization server.
        /// </summary>
        /// <param name="dummy">This is a standard parameter required due to the use of a Timer</param>
        private void RefreshToken(object dummy)
        {
            // Does nothing when no tokens were ever obtained or no refresh token was issued.
            if ((m_tokenResponse != null) && (m_tokenResponse.RefreshToken != null))
            {
                // This runs on the timer's thread, where no caller could handle a failure, so it
                // is logged here.
                try
                {
                    var oauth2Client = new OAuth2Client(TokenEndpoint, ClientId, ClientSecret);
                    // The reply replaces m_tokenResponse even when it is an error, so RevokeTokens
                    // later skips revocation for an errored response.
                    m_tokenResponse = oauth2Client.RequestRefreshTokenAsync(m_tokenResponse.RefreshToken).Result;
                    Logger.Info("RefreshToken - Response received");
                    HandleTokenResponse();
                }
                catch (Exception ex)
                {
                    Logger.Error("RefreshToken Exception", ex);
                }
            }
        }

        private void HandleTokenResponse()
        {
            if (!m_tokenResponse.IsError)
            {
                // The bearer token is installed on every successful response, including ones
                // without a refresh token.
                m_lnWebClient.BearerToken = m_tokenResponse.AccessToken;
                // Only a response with a positive lifetime and a refresh token schedules renewal;
                // without either, the access token is used until it expires and nothing is
                // reissued.
                if (m_tokenResponse.ExpiresIn > 0 && m_tokenResponse.RefreshToken != null)
                {
                    // Subscribers are told of the refresh token before the timer is set, so a
                    // durable copy exists even if a later refresh fails.
                    RefreshTokenChanged(m_tokenResponse.RefreshToken);
                    var timerCallback = new TimerCallback(RefreshToken);
                    // Any earlier timer is disposed before the new one is created; otherwise a
                    // stale timer could still fire a second refresh with an outdated token.
                    CancelTimer();
                    // Schedule token refresh to occur half life time before access token expires
                    var dueTime = m_tokenResponse.ExpiresIn * 1000 / 2;
                    // Timer takes an int due time in milliseconds, so anything past Int32.MaxValue
                    // (about 24.8 days) is clamped rather than allowed to wrap negative.
                    if (dueTime > Int32.MaxValue)
                    {
                        dueTime = Int32.MaxValue;
                    }
                    // One-shot timer: the period is Infinite, and each successful refresh
                    // reschedules through HandleTokenResponse, so only one timer is live at a
                    // time.
                    m_timer = new Timer(timerCallback, null, (int)dueTime, Timeout.Infinite);
                }
            }
            else
            {
                var msg = "OAuth2 error response: ";
                if (m_tokenResponse.IsHttpError)
                {
                    msg += "HTTP Error: " + m_tokenResponse.HttpErrorReason;
                }
                else
                {
                    msg += m_tokenResponse.Raw;
                }
                Logger.Error(msg);
                // Every failed grant or refresh ends here; on the timer thread RefreshToken catches
                // this exception, as there is no caller of a login method to raise it to.
                throw new SecurityException(msg);
            }
        }

        private void CancelTimer()
        {
            if (m_timer != null)
            {
                m_timer.Dispose();
                m_timer = null;
            }
        }

        private void RevokeTokens(bool keepRefreshToken) 
        {
            // Nothing is revoked after an error response, because its token fields are not used.
            if ((m_tokenResponse != null) && (!m_tokenResponse.IsError))
            {
                try
                {
                    if (m_tokenResponse.AccessToken != null)
                    {
                        // The access token is always revoked, even when the refresh token is kept
                        // for DoResumeAccess.
                        RevokeToken(m_tokenResponse.AccessToken, "access_token");
                    }
                    if (!keepRefreshToken && (m_tokenResponse.RefreshToken != null)) {
                        RevokeToken(m_tokenResponse.RefreshToken, "refresh_token");
                        // Raised only after the revoke request returns; if it throws, subscribers
                        // are not told and the stored refresh token remains.
                        RefreshTokenChanged(null);
                    }
                }
                catch (Exception ex) {
                    Logger.Error("RevokeTokens Exception", ex);
                }
            }
        }

        private bool RevokeToken(string token, string tokenType)
        {
            Logger.Info("RevokeToken, type: '" + tokenType + "'");
            using (var httpClient = new HttpClient())
            {
                // Client credentials are sent as HTTP Basic authentication on the revocation request.
                httpClient.SetBasicAuthentication(ClientId, ClientSecret);
                var body = new System.Collections.Generic.Dictionary<string, string> { { "token", token }, { "token_type_hint", tokenType } };
                // The success flag is returned but a failed status does not throw, so RevokeTokens
                // still signals null afterwards.
                using (var res = httpClient.PostAsync(RevocationEndpoint, new FormUrlEncodedContent(body)).Result)
                {
                    return res.IsSuccessStatusCode;
                }
            }
        }

        Uri TokenEndpoint
        {
            get
            {
                var suffix = OAuthServer.EndsWith("/") ? "" : "/";
                return new Uri(OAuthServer + suffix + TokenEndpointSuffix);
            }
        }


        Uri RevocationEndpoint
        {
            get
            {
                var suffix = OAuthServer.EndsWith("/") ? "" : "/";
                return new Uri(OAuthServer + suffix + RevocationEndpointSuffix);
            }
        }

        Uri AuthorizationEndpoint
        {
            get
            {
                var suffix = OAuthServer.EndsWith("/") ? "" : "/";
                return new Uri(OAuthServer + suffix + AuthorizationEndpointSuffix);
            }
        }
    }

}
