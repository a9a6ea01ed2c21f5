/*
 * Exercises OAuth2Handler against a TestServer. Each test builds a handler bound to an LNWebClient
 * and runs one grant: resource owner, resume from a refresh token, or authorization code. It then
 * checks that the client connects with the bearer token the handler put on it. Tests learn refresh
 * tokens only through the RefreshTokenChanged event. Dispose and DisposeKeepGrant decide whether
 * the tokens stay usable afterwards. Connects probes whether a given access token is still
 * accepted by using a fresh client that never runs a grant.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Security;
using System.Threading.Tasks;
using Dorveren.LN.WebClient;
using Xunit;

namespace DorverenCloudPrinting.Tests
{
    public class OAuth2HandlerTests
    {
        /// <summary>
        /// Builds a handler that points at the test server's oauth endpoint and carries its client
        /// credentials and service account, so the resource owner grant needs no other input. The
        /// redirect URI matches the callback the code flow test sends back.
        /// </summary>
        private static OAuth2Handler Handler(TestServer server, LNWebClient client)
        {
            return new OAuth2Handler(client)
            {
                OAuthServer = server.BaseUrl + "oauth",
                Tenant = "TENANT_TST",
                ClientId = TestServer.ClientId,
                ClientSecret = TestServer.ClientSecret,
                ServiceUser = TestServer.User,
                ServiceKey = TestServer.Password,
                RedirectUri = new Uri("http://localhost/callback")
            };
        }

        private static async Task<bool> Connects(TestServer server, string bearerToken)
        {
            var client = new LNWebClient(server.BaseUrl, "tests");
            // A handler is created for the client but no grant is run, so the token set on the
            // next line is the one the connection presents.
            Handler(server, client);
            client.BearerToken = bearerToken;
            try
            {
                await client.ConnectAsync();
                return client.Connected;
            }
            catch (SecurityException)
            {
                // A rejected token surfaces as SecurityException from ConnectAsync, and that
                // counts as not connected rather than as a test failure.
                return false;
            }
        }

        [Fact]
        public async Task ResourceOwnerGrantConnectsUntilDisposeRevokesTheTokens()
        {
            using (var server = new TestServer())
            {
                var client = new LNWebClient(server.BaseUrl, "tests");
                OAuth2Handler handler = Handler(server, client);
                var refreshTokens = new List<string>();
                // Every refresh token the handler publishes is recorded in order: index 0 comes
                // from the grant, index 1 from Dispose.
                handler.RefreshTokenChanged += refreshTokens.Add;

                handler.DoResourceOwnerGrant();
                await client.ConnectAsync();
                Assert.True(client.Connected);
                Assert.NotNull(refreshTokens[0]);

                string accessToken = client.BearerToken;
                // Dispose revokes the grant. It reports a null refresh token, the old access token
                // no longer connects, and the first refresh token can no longer resume access from
                // a new handler.
                handler.Dispose();
                Assert.Null(refreshTokens[1]);
                Assert.False(await Connects(server, accessToken));
                Assert.Throws<SecurityException>(() => Handler(server, new LNWebClient(server.BaseUrl, "tests")).DoResumeAccess(refreshTokens[0]));
            }
        }

        [Fact]
        public async Task DisposeKeepGrantLeavesTheRefreshTokenToResumeWith()
        {
            using (var server = new TestServer())
            {
                var first = Handler(server, new LNWebClient(server.BaseUrl, "tests"));
                string refreshToken = null;
                first.RefreshTokenChanged += token => refreshToken = token;
                first.DoResourceOwnerGrant();
                // Unlike Dispose, DisposeKeepGrant leaves the grant alive, so the last published
                // refresh token still resumes access from a new handler and client.
                first.DisposeKeepGrant();
                Assert.NotNull(refreshToken);

                var client = new LNWebClient(server.BaseUrl, "tests");
                Handler(server, client).DoResumeAccess(refreshToken);
                await client.ConnectAsync();
                Assert.True(client.Connected);
            }
        }

        [Fact]
        public void TokensAreRefreshedAtHalfTheirLifetime()
        {
            // A 2-second token lifetime means a refresh after about 1 second; the 5-second wait
            // for a second refresh token leaves room for a few cycles.
            using (var server = new TestServer(s => s.TokenLifetime = 2))
            {
                var client = new LNWebClient(server.BaseUrl, "tests");
                OAuth2Handler handler = Handler(server, client);
                var refreshTokens = new List<string>();
                // The event may fire on a thread other than the test's, so additions are made
                // under a lock.
                handler.RefreshTokenChanged += token => { lock (refreshTokens) refreshTokens.Add(token); };
                handler.DoResourceOwnerGrant();
                string first = client.BearerToken;

                Assert.True(TestServer.WaitFor(() => refreshTokens.Count >= 2, 5));
                // After a refresh the client carries a new access token, and a separate client
                // connects with it.
                Assert.NotEqual(first, client.BearerToken);
                Assert.True(Connects(server, client.BearerToken).Result);
                handler.Dispose();
            }
        }

        [Fact]
        public async Task CodeFlowGrantsForTheStateItIssued()
        {
            using (var server = new TestServer())
            {
                var client = new LNWebClient(server.BaseUrl, "tests");
                OAuth2Handler handler = Handler(server, client);
                // The URL carries a state value that the handler keeps; only a callback with that
                // state is accepted.
                Uri authorizationUrl = handler.CreateCodeFlowUrl();

                // the user logs in at the authorization server, which sends the browser back
                var browser = new HttpClient(new HttpClientHandler { Credentials = new NetworkCredential(TestServer.User, TestServer.Password), AllowAutoRedirect = false });
                // Auto-redirect is off, so the 302 to the callback is captured instead of
                // followed; its Location holds the code and the issued state.
                HttpResponseMessage redirect = await browser.GetAsync(authorizationUrl);
                Assert.Equal(HttpStatusCode.Redirect, redirect.StatusCode);

                // A forged state and an error callback both throw. Neither one uses up the issued
                // state, because the real redirect still grants afterwards.
                Assert.Throws<SecurityException>(() => handler.DoAuthorizationCodeGrant(new Uri("http://localhost/callback?code=x&state=forged")));
                Assert.Throws<SecurityException>(() => handler.DoAuthorizationCodeGrant(new Uri("http://localhost/callback?error=access_denied")));

                handler.DoAuthorizationCodeGrant(redirect.Headers.Location);
                await client.ConnectAsync();
                // The connection runs as the user who logged in through the browser, not just as
                // any granted user.
                Assert.Equal(TestServer.User, client.ConnectInfo.Lnuser);
            }
        }
    }
}
