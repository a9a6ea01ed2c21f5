// Stand-in for Thinktecture.IdentityModel.Client (not served by any registry): only the members
// that OAuth2Handler calls, each handed on to the served IdentityModel package.
using System;
using System.Net.Http;
using System.Threading.Tasks;
using IdentityModel.Client;

namespace Thinktecture.IdentityModel.Client
{
    public class OAuth2Client
    {
        private static readonly HttpClient http = new HttpClient();
        private readonly string address;
        private readonly string clientId;
        private readonly string clientSecret;

        public OAuth2Client(Uri address)
            : this(address, null, null)
        {
        }

        public OAuth2Client(Uri address, string clientId, string clientSecret)
        {
            this.address = address.AbsoluteUri;
            this.clientId = clientId;
            this.clientSecret = clientSecret;
        }

        public string CreateCodeFlowUrl(string clientId, string scope, string redirectUri, string state, string nonce)
        {
            return new RequestUrl(address).CreateAuthorizeUrl(clientId, "code", scope, redirectUri, state, nonce);
        }

        public async Task<TokenResponse> RequestResourceOwnerPasswordAsync(string userName, string password)
        {
            return new TokenResponse(await http.RequestPasswordTokenAsync(new PasswordTokenRequest
            {
                Address = address, ClientId = clientId, ClientSecret = clientSecret, UserName = userName, Password = password
            }));
        }

        public async Task<TokenResponse> RequestAuthorizationCodeAsync(string code, string redirectUri)
        {
            return new TokenResponse(await http.RequestAuthorizationCodeTokenAsync(new AuthorizationCodeTokenRequest
            {
                Address = address, ClientId = clientId, ClientSecret = clientSecret, Code = code, RedirectUri = redirectUri
            }));
        }

        public async Task<TokenResponse> RequestRefreshTokenAsync(string refreshToken)
        {
            return new TokenResponse(await http.RequestRefreshTokenAsync(new RefreshTokenRequest
            {
                Address = address, ClientId = clientId, ClientSecret = clientSecret, RefreshToken = refreshToken
            }));
        }
    }

    public class TokenResponse
    {
        private readonly global::IdentityModel.Client.TokenResponse response;

        internal TokenResponse(global::IdentityModel.Client.TokenResponse response)
        {
            this.response = response;
        }

        public bool IsError { get { return response.IsError; } }
        public bool IsHttpError { get { return response.ErrorType == ResponseErrorType.Http; } }
        public string HttpErrorReason { get { return response.HttpErrorReason; } }
        public string Raw { get { return response.Raw; } }
        public string AccessToken { get { return response.AccessToken; } }
        public string RefreshToken { get { return response.RefreshToken; } }
        public long ExpiresIn { get { return response.ExpiresIn; } }
    }

    public class AuthorizeResponse
    {
        private readonly global::IdentityModel.Client.AuthorizeResponse response;

        public AuthorizeResponse(string raw)
        {
            response = new global::IdentityModel.Client.AuthorizeResponse(raw);
        }

        public string Raw { get { return response.Raw; } }
        public string Error { get { return response.Error; } }
        public string State { get { return response.State; } }
        public string Code { get { return response.Code; } }
    }

    public static class HttpClientExtensions
    {
        public static void SetBasicAuthentication(this HttpClient client, string userName, string password)
        {
            AuthorizationHeaderExtensions.SetBasicAuthentication(client, userName, password);
        }
    }
}
