/*
 * Tests of library calls that answer without a server: token info, listing and deletion through
 * the test storage, canned responses set as overrides, and VAT calls refused for want of a usable
 * token. xUnit builds a new class instance for each test, so every test starts with empty storage
 * and no overrides. The assembly attribute turns off parallel runs for SignInTests too.
 */
using System;
using System.Collections.Generic;
using Pegasus.HMRCRestInterfaces;
using Xunit;

// The library blocks on its own async calls, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Pegasus.HMRCRest.Tests
{
    // Calls that answer without a server.
    public class LocalTests
    {
        private readonly TestHostStorage _storage = new TestHostStorage();
        private readonly ApiControl _apiControl = new ApiControl();

        /// <summary>
        /// Saves a sandbox MtdVat token for user1 refreshed just now, so with ExpiresIn 14400 it
        /// needs no refresh for four hours and only issuedAt can make it unusable.
        /// </summary>
        private PersistableToken SaveToken(DateTime issuedAt)
        {
            var token = new PersistableToken
            {
                Identity = "user1", Usage = "MtdVat", ForSandbox = true, AccessToken = "access1", RefreshToken = "refresh1",
                ExpiresIn = 14400, IssuedAt = issuedAt, RefreshedAt = DateTime.Now, TokenType = "bearer", Scope = "read:vat write:vat"
            };
            _storage.SaveToken(token);
            return token;
        }

        [Fact]
        public void StoredTokensCanBeSeenListedAndDeleted()
        {
            var authentication = new Authentication(_storage, _apiControl);
            var token = SaveToken(DateTime.Now);

            var info = authentication.GetTokenInfo("user1", "MtdVat");
            Assert.True(info.Success);
            Assert.Equal("access1", info.Message);
            Assert.Same(token, info.ExtraData);
            // ListTokens hands its tokens back in ExtraData as an IEnumerable<IToken>.
            Assert.Single((IEnumerable<IToken>)authentication.ListTokens("user1", "MtdVat").ExtraData);

            Assert.Equal(ResponseType.Ok, authentication.DeleteToken("user1", "MtdVat").ResponseType);
            Assert.Empty(_storage.Tokens);

            // Once the token is gone, the test expects GetTokenInfo to give AuthenticationError
            // with 404, while a second DeleteToken gives NotFound.
            var missing = authentication.GetTokenInfo("user1", "MtdVat");
            Assert.False(missing.Success);
            Assert.Equal(ResponseType.AuthenticationError, missing.ResponseType);
            Assert.Equal(404, missing.ResponseCode);
            Assert.Equal(ResponseType.NotFound, authentication.DeleteToken("user1", "MtdVat").ResponseType);
            Assert.Empty((IEnumerable<IToken>)authentication.ListTokens("user1", "MtdVat").ExtraData);
        }

        [Fact]
        public void FixedResponseAnswersWithoutSending()
        {
            // No token is stored, so any call that reached the network would answer 401.
            var vat = new MtdVat(_storage, _apiControl);
            // The override is a type letter, a three-digit code, then the body; O with 200 is
            // expected to give a successful Ok result whose message is exactly the body.
            _apiControl.SetOverride("ResponseForGetObligations", "O200{\"obligations\":[]}");

            var result = vat.GetObligations("user1", "123456789", "2024-01-01", "2024-12-31", null);

            Assert.True(result.Success);
            Assert.Equal(ResponseType.Ok, result.ResponseType);
            Assert.Equal(200, result.ResponseCode);
            Assert.Equal("{\"obligations\":[]}", result.Message);
        }

        /// <summary>
        /// Each case expects a failed result, so success follows the letter and not the code: Z200
        /// still fails, and letters with no mapping, such as ? and Z, give Unknown.
        /// </summary>
        [Theory]
        [InlineData("R401", ResponseType.NeedsAuthorisation)]
        [InlineData("V404", ResponseType.Dormant)]
        [InlineData("X403", ResponseType.Rejected)]
        [InlineData("S503", ResponseType.Server)]
        [InlineData("?299", ResponseType.Unknown)]
        [InlineData("Z200", ResponseType.Unknown)]
        public void FixedResponseLettersMapToResponseTypes(string fake, ResponseType expected)
        {
            _apiControl.SetOverride("ResponseForGetPayments", fake + "body");

            var result = new MtdVat(_storage, _apiControl).GetPayments("user1", "123456789", "2024-01-01", "2024-12-31");

            Assert.False(result.Success);
            Assert.Equal(expected, result.ResponseType);
            // The expected code is the three characters after the letter, as in 401 from R401.
            Assert.Equal(int.Parse(fake.Substring(1)), result.ResponseCode);
            Assert.Equal("body", result.Message);
        }

        [Fact]
        public void VatCallNeedsAStoredTokenThatIsStillValid()
        {
            var vat = new MtdVat(_storage, _apiControl);

            var noToken = vat.GetReturn("user1", "123456789", "24A1");
            Assert.Equal(ResponseType.NeedsAuthorisation, noToken.ResponseType);
            Assert.Equal(401, noToken.ResponseCode);

            // Issued 19 months ago, past the 18 months after which NeedsReauthentication is true,
            // so a 401 with INVALID_CREDENTIALS is expected although a token is stored.
            SaveToken(DateTime.Now.AddMonths(-19));
            var tooOld = vat.GetReturn("user1", "123456789", "24A1");
            Assert.Equal(ResponseType.NeedsAuthorisation, tooOld.ResponseType);
            Assert.Equal(401, tooOld.ResponseCode);
            Assert.Contains("INVALID_CREDENTIALS", tooOld.Message);
        }
    }
}
