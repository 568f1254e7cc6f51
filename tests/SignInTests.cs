/*
 * Tests of the library's sign-in and refresh against the local server, which StandInHost starts
 * afresh for each test and Dispose stops. They check the authorize URL, that the signed-in token
 * reaches host storage, and that fetching before sign-in stores nothing. They also check refresh
 * with a good, unknown or missing token, and that a blocking refresh ends on a thread whose
 * context never runs posted work.
 */
using System;
using System.Threading;
using Pegasus.HMRCRestInterfaces;
using Xunit;

namespace Pegasus.HMRCRest.Tests
{
    public class SignInTests : IDisposable
    {
        private readonly StandInHost _host = new StandInHost();

        public void Dispose() => _host.Dispose();

        [Fact]
        public void SignInSavesTheTokenThroughTheHostStorage()
        {
            var url = _host.Authentication.GetAuthenticationUrl("MtdVat", "state1", "security1");
            Assert.Equal(ResponseType.Ok, url.ResponseType);
            // The redirect to /setcode matters because that route is where the local server puts
            // the token into the box for this state.
            Assert.StartsWith(_host.Address + "/oauth/authorize?response_type=code&client_id=", url.Message);
            Assert.EndsWith("&redirect_uri=" + Uri.EscapeDataString(_host.Address + "/setcode"), url.Message);

            var result = _host.SignIn("user1");

            Assert.True(result.Success);
            Assert.Equal("Token acquired", result.Message);
            var token = _host.StoredToken("user1");
            Assert.Equal("read:vat write:vat", token.Scope);
            Assert.Equal(14400, token.ExpiresIn);
            Assert.False(token.NeedsRefresh);
        }

        [Fact]
        public void FetchTokenBeforeTheUserSignsInFails()
        {
            _host.Authentication.GetAuthenticationUrl("MtdVat", "state1", "security1");

            // With no browser visit the box holds no token, so the local server's /gettoken
            // answers 404 and nothing may be saved.
            var result = _host.Authentication.FetchToken("user1", "MtdVat", "state1", "security1");

            Assert.False(result.Success);
            Assert.Equal("Unable to fetch token(A)", result.Message);
            Assert.Empty(_host.Storage.Tokens);
        }

        [Fact]
        public void RefreshTokenSavesANewAccessTokenAndKeepsIssuedAt()
        {
            _host.SignIn("user1");
            var old = _host.StoredToken("user1");
            // Moving IssuedAt back shows that a refresh keeps the first sign-in time, so the
            // 18-month NeedsReauthentication clock runs from sign-in and not from the last
            // refresh.
            old.IssuedAt = DateTime.Now.AddDays(-10);

            var result = _host.Authentication.RefreshToken("user1", "MtdVat");

            Assert.Equal(ResponseType.Ok, result.ResponseType);
            var token = _host.StoredToken("user1");
            Assert.NotEqual(old.AccessToken, token.AccessToken);
            Assert.NotEqual(old.RefreshToken, token.RefreshToken);
            Assert.Equal(old.IssuedAt, token.IssuedAt);
            Assert.Equal(old.Scope, token.Scope);
        }

        [Fact]
        public void RefreshTokenThatTheRelayDoesNotKnowFails()
        {
            _host.SignIn("user1");
            // The local server's /refreshtoken answers 400 for a refresh token it never issued,
            // and the test expects that to surface as ExternalError.
            _host.StoredToken("user1").RefreshToken = "unknown";

            var result = _host.Authentication.RefreshToken("user1", "MtdVat");

            Assert.False(result.Success);
            Assert.Equal(ResponseType.ExternalError, result.ResponseType);
            Assert.Contains("AZURE_FAILURE", result.Message);
        }

        [Fact]
        public void RefreshTokenWithNoStoredTokenNeedsAuthorisation()
        {
            var result = _host.Authentication.RefreshToken("user1", "MtdVat");

            Assert.False(result.Success);
            Assert.Equal(ResponseType.NeedsAuthorisation, result.ResponseType);
            Assert.Equal(401, result.ResponseCode);
        }

        // A UI thread that waits for the call, so nothing posted back to it runs until the call ends.
        private class WaitingUiContext : SynchronizationContext
        {
            /// <summary>
            /// Dropping every posted callback means any continuation resumed on this context never
            /// runs, so a refresh that waits for one blocks until the 20-second Join gives up.
            /// </summary>
            public override void Post(SendOrPostCallback d, object state) { }
        }

        [Fact]
        public void RefreshTokenFromAUiThreadDoesNotHang()
        {
            _host.SignIn("user1");
            IResult result = null;
            // A background thread can't keep the test process alive if the refresh hangs.
            var ui = new Thread(() =>
            {
                SynchronizationContext.SetSynchronizationContext(new WaitingUiContext());
                result = _host.Authentication.RefreshToken("user1", "MtdVat");
            }) { IsBackground = true };

            ui.Start();

            Assert.True(ui.Join(TimeSpan.FromSeconds(20)));
            Assert.Equal(ResponseType.Ok, result.ResponseType);
        }
    }
}
