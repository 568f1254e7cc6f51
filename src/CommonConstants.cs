/*
 * Holds the fixed base addresses, relative paths, media type, usage and scenario names, and error
 * messages shared across the library.
 */
using System.Net;

namespace Pegasus.HMRCRest
{
    internal static class CommonConstants
    {
        /// <summary>
        /// Written with single quotes and converted to double quotes once at type initialisation.
        /// RefreshTokenAsync returns this message when no token is stored, and AzureFailure when
        /// the relay reply holds no token data.
        /// </summary>
        internal static readonly string NeedsAuthorisationJson = "{ 'code' : 'INVALID_CREDENTIALS', 'message' : 'Invalid Authentication information provided' }".Replace('\'', '"');
        internal static readonly string AzureFailure = "{ 'code' : 'AZURE_FAILURE', 'message' : 'Unable to get result from Azure' }".Replace('\'', '"');

        // Base addresses
        internal const string LiveBaseAddress    = "https://api.service.hmrc.gov.uk/";
        internal const string SandboxBaseAddress = "https://test-api.service.hmrc.gov.uk/";

        internal const string MediaType10Json = "application/vnd.hmrc.1.0+json";

        // OAuth endpoints
        internal const string BaseForAzure = "https://mtd-relay.example";
        /// <summary>
        /// Relative paths: AuthorizeAddressPart is appended directly to the result of
        /// Utils.GetBaseUri, while OAuthAddressPart is resolved against the HttpClient's base
        /// address.
        /// </summary>
        internal const string AuthorizeAddressPart = "oauth/authorize";
        internal const string OAuthAddressPart = "oauth/token";
        /// <summary>
        /// Used only when no BaseForAzure override is set; with one, the redirect is built from the
        /// override plus "/setcode".
        /// </summary>
        internal const string RedirectForAzure = "https://mtd-relay.example/setcode";

        // API names
        internal const string UsageForMtdVat = "MtdVat";

        // MtdVat addresses
        internal const string VatAddressPart = "organisations/vat";

        // MtdVat scenario names
        internal const string ScenarioMtdGetObligations = "GetObligations";
        internal const string ScenarioMtdSubmitReturn = "SubmitReturn";
        internal const string ScenarioMtdGetReturn = "GetReturn";
        internal const string ScenarioMtdGetLiabilities = "GetLiabilities";
        internal const string ScenarioMtdGetPayments = "GetPayments";


        internal const SecurityProtocolType AutoAllowTlsLevel = SecurityProtocolType.Tls12;
    }
}
