/*
 * Drives MtdVat against a StandInHost and checks each result's ResponseType, ResponseCode and JSON
 * body. The constructor signs in user1 on a fresh host. Tests that need another host call Start,
 * which disposes the current host and rebuilds MtdVat on the new host's Storage and ApiControl.
 * Some tests pass middleware to the host to rewrite answers or record request headers. Others
 * change settings through ApiControl.SetOverride before calling MtdVat.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json.Linq;
using Pegasus.HMRCRestInterfaces;
using Xunit;

namespace Pegasus.HMRCRest.Tests
{
    /// <summary>
    /// xUnit makes a new instance for each test, so every test starts with its own host, and
    /// Dispose runs after each one.
    /// </summary>
    public class VatTests : IDisposable
    {
        private const string Vrn = "123456789";
        private StandInHost _host;
        private MtdVat _vat;

        public VatTests()
        {
            Start(new StandInHost());
        }

        public void Dispose() => _host.Dispose();

        /// <summary>
        /// The null-conditional dispose lets the constructor's first call run before any host
        /// exists.
        /// </summary>
        private void Start(StandInHost host)
        {
            _host?.Dispose();
            _host = host;
            _host.SignIn("user1");
            // MtdVat is rebuilt so that its calls use the new host's storage and settings, not
            // those of the disposed host.
            _vat = new MtdVat(_host.Storage, _host.ApiControl);
        }

        /// <summary>
        /// Sets vatDueSales, totalVatDue and netVatDue to the same amount, with nothing reclaimed,
        /// so the figures agree. For example, 250.5 gives 250.5 in all three, with
        /// totalValueSalesExVAT fixed at 5000.
        /// </summary>
        private static string VatReturn(string periodKey, decimal netVatDue)
        {
            return new JObject
            {
                ["periodKey"] = periodKey, ["vatDueSales"] = netVatDue, ["vatDueAcquisitions"] = 0, ["totalVatDue"] = netVatDue,
                ["vatReclaimedCurrPeriod"] = 0, ["netVatDue"] = netVatDue, ["totalValueSalesExVAT"] = 5000, ["totalValuePurchasesExVAT"] = 0,
                ["totalValueGoodsSuppliedExVAT"] = 0, ["totalAcquisitionsExVAT"] = 0, ["finalised"] = true
            }.ToString();
        }

        [Fact]
        public void ObligationsListTheQuartersAndFilterByStatus()
        {
            // Only 24A2 is submitted, so the "F" query below should find exactly that quarter.
            Assert.Equal(201, _vat.SubmitReturn("user1", Vrn, VatReturn("24A2", 100)).ResponseCode);

            var all = _vat.GetObligations("user1", Vrn, "2024-01-01", "2024-12-31", null);
            Assert.Equal(ResponseType.Ok, all.ResponseType);
            var obligations = (JArray)JObject.Parse(all.Message)["obligations"];
            // A full year is expected to list four quarters in order. 24A1 is still open ("O") and
            // is due on 2024-05-07.
            Assert.Equal(new[] { "24A1", "24A2", "24A3", "24A4" }, obligations.Select(o => (string)o["periodKey"]));
            Assert.Equal("2024-05-07", (string)obligations[0]["due"]);
            Assert.Equal("O", (string)obligations[0]["status"]);

            // The "F" filter keeps only the fulfilled quarter, and that quarter carries a received
            // field.
            var fulfilled = _vat.GetObligations("user1", Vrn, "2024-01-01", "2024-12-31", "F");
            var only = Assert.Single((JArray)JObject.Parse(fulfilled.Message)["obligations"]);
            Assert.Equal("24A2", (string)only["periodKey"]);
            Assert.NotNull(only["received"]);
        }

        [Fact]
        public void SubmittedReturnCanBeViewed()
        {
            var submitted = _vat.SubmitReturn("user1", Vrn, VatReturn("24A1", 250.5m));
            Assert.True(submitted.Success);
            Assert.Equal(201, submitted.ResponseCode);
            Assert.NotNull(JObject.Parse(submitted.Message)["formBundleNumber"]);

            var viewed = _vat.GetReturn("user1", Vrn, "24A1");
            Assert.Equal(ResponseType.Ok, viewed.ResponseType);
            var body = JObject.Parse(viewed.Message);
            Assert.Equal("24A1", (string)body["periodKey"]);
            // The decimal cast compares the exact amount, 250.5, with no floating-point rounding.
            Assert.Equal(250.5m, (decimal)body["netVatDue"]);
            Assert.Equal(5000m, (decimal)body["totalValueSalesExVAT"]);
        }

        [Fact]
        public void LiabilitiesFollowSubmittedReturns()
        {
            _vat.SubmitReturn("user1", Vrn, VatReturn("24A1", 300));

            // The single liability should start on 2024-01-01, the start of 24A1, and its
            // originalAmount should equal the 300 net VAT that was submitted.
            var result = _vat.GetLiabilities("user1", Vrn, "2024-01-01", "2024-12-31");

            Assert.Equal(ResponseType.Ok, result.ResponseType);
            var liability = Assert.Single((JArray)JObject.Parse(result.Message)["liabilities"]);
            Assert.Equal("2024-01-01", (string)liability["taxPeriod"]["from"]);
            Assert.Equal(300m, (decimal)liability["originalAmount"]);
        }

        [Fact]
        public void PaymentsComeFromThePaymentsFile()
        {
            string file = Path.GetTempFileName();
            // Both payments carry the same VRN. Only the 2024-05-03 payment falls in the requested
            // 2024 range, so Assert.Single checks the date filtering.
            File.WriteAllText(file, "[{\"vrn\":\"123456789\",\"amount\":42.5,\"received\":\"2024-05-03\"},{\"vrn\":\"123456789\",\"amount\":7,\"received\":\"2023-05-03\"}]");
            Start(new StandInHost(null, "--payments", file));

            var result = _vat.GetPayments("user1", Vrn, "2024-01-01", "2024-12-31");

            Assert.Equal(ResponseType.Ok, result.ResponseType);
            var payment = Assert.Single((JArray)JObject.Parse(result.Message)["payments"]);
            Assert.Equal(42.5m, (decimal)payment["amount"]);
            Assert.Equal("2024-05-03", (string)payment["received"]);
            File.Delete(file);
        }

        [Fact]
        public void HmrcErrorsMapToResponseTypes()
        {
            _vat.SubmitReturn("user1", Vrn, VatReturn("24A1", 10));
            // A second return for the same period should come back as 403 with
            // DUPLICATE_SUBMISSION, and that maps to Rejected.
            var duplicate = _vat.SubmitReturn("user1", Vrn, VatReturn("24A1", 10));
            Assert.Equal(ResponseType.Rejected, duplicate.ResponseType);
            Assert.Equal(403, duplicate.ResponseCode);
            Assert.Contains("DUPLICATE_SUBMISSION", duplicate.Message);

            // 24A3 was never submitted, so its 404 maps to Dormant.
            var unknownPeriod = _vat.GetReturn("user1", Vrn, "24A3");
            Assert.Equal(ResponseType.Dormant, unknownPeriod.ResponseType);
            Assert.Equal(404, unknownPeriod.ResponseCode);

            // A five-digit VRN is refused with 400 and VRN_INVALID, and that maps to
            // NeedsAuthorisation.
            var badVrn = _vat.GetObligations("user1", "12345", "2024-01-01", "2024-12-31", null);
            Assert.Equal(ResponseType.NeedsAuthorisation, badVrn.ResponseType);
            Assert.Equal(400, badVrn.ResponseCode);
            Assert.Contains("VRN_INVALID", badVrn.Message);
        }

        [Fact]
        public void PagesThatAreNotHmrcsAreFailedResults()
        {
            // A gateway or proxy in front of HMRC answers with pages of its own.
            Start(new StandInHost(app => app.Use((context, next) =>
            {
                string path = context.Request.Path.Value;
                if (path.EndsWith("/liabilities"))
                {
                    context.Response.StatusCode = 502;
                    return context.Response.WriteAsync("<html>Bad gateway</html>");
                }
                if (path.EndsWith("/payments"))
                {
                    context.Response.StatusCode = 403;
                    return context.Response.WriteAsync("{\"message\":\"Forbidden\"}");
                }
                return next(context);
            })));

            var badGateway = _vat.GetLiabilities("user1", Vrn, "2024-01-01", "2024-12-31");
            Assert.False(badGateway.Success);
            // The 502 maps to Server, and the raw HTML page is kept in Message.
            Assert.Equal(ResponseType.Server, badGateway.ResponseType);
            Assert.Contains("<html>", badGateway.Message);

            var forbidden = _vat.GetPayments("user1", Vrn, "2024-01-01", "2024-12-31");
            Assert.False(forbidden.Success);
            // A 403 with no HMRC error code still maps to NeedsAuthorisation.
            Assert.Equal(ResponseType.NeedsAuthorisation, forbidden.ResponseType);
        }

        [Fact]
        public void AccessTokenThatHasRunOutIsRefreshedBeforeTheCall()
        {
            // The token is backdated five hours so that the call has to refresh it before it runs.
            var token = _host.StoredToken("user1");
            token.RefreshedAt = DateTime.Now.AddHours(-5);

            var result = _vat.GetObligations("user1", Vrn, "2024-01-01", "2024-03-31", null);

            Assert.Equal(ResponseType.Ok, result.ResponseType);
            // The held token's AccessToken is compared with the stored one, so a refresh must have
            // replaced it with a different value.
            Assert.NotEqual(token.AccessToken, _host.StoredToken("user1").AccessToken);
            Assert.False(_host.StoredToken("user1").NeedsRefresh);
        }

        [Fact]
        public void SettingsReachTheServerAsHeaders()
        {
            // Read where the request arrives, before the stand-in answers it.
            var received = new Dictionary<string, string>();
            // Copies every request header into received, then passes the request on unchanged.
            Start(new StandInHost(app => app.Use((context, next) =>
            {
                foreach (var header in context.Request.Headers)
                    received[header.Key] = header.Value.ToString();
                return next(context);
            })));
            // The device-ID setting is expected to arrive as the Gov-Client-Device-ID header. The
            // scenario setting is expected to arrive as Gov-Test-Scenario.
            _host.ApiControl.SetOverride("AFH.Gov-Client-Device-ID", "device-1");
            _host.ApiControl.SetOverride("ScenarioForGetObligations", "QUARTERLY_NONE_MET");

            _vat.GetObligations("user1", Vrn, "2024-01-01", "2024-03-31", null);

            Assert.Equal("device-1", received["Gov-Client-Device-ID"]);
            Assert.Equal("QUARTERLY_NONE_MET", received["Gov-Test-Scenario"]);
            // No override sets the connection method, yet the header is still expected with
            // DESKTOP_APP_DIRECT.
            Assert.Equal("DESKTOP_APP_DIRECT", received["Gov-Client-Connection-Method"]);
        }

        [Fact]
        public void LiveDoesNotUseTheSandboxToken()
        {
            // With Live set, the token from sign-in is expected not to be used, so the call should
            // fail with 401 and NeedsAuthorisation.
            _host.ApiControl.SetOverride("Live", "true");

            var result = _vat.GetObligations("user1", Vrn, "2024-01-01", "2024-03-31", null);

            Assert.Equal(ResponseType.NeedsAuthorisation, result.ResponseType);
            Assert.Equal(401, result.ResponseCode);
        }
    }
}
