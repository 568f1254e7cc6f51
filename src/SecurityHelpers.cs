/*
 * Supplies the bearer token for an identity and usage, read from host storage for either the
 * sandbox or the live service. A token flagged for refresh is refreshed once through
 * Authentication and then read again from storage. A missing token, a failed refresh, or a token
 * that needs reauthentication ends in an HMRCRestException marked ResponseIsLocal, which
 * HttpCaller turns into a failed result before any request is sent.
 */
using Pegasus.HMRCRestInterfaces;

namespace Pegasus.HMRCRest
{
    internal static class SecurityHelpers
    {
        internal static string RetrieveAccessTokenWithAutoRefresh(string usage, string identity, IHostStorage hostStorage, IHostLogging hostLogging, IApiControl apiControl)
        {
            var forSandbox = Utils.UsingSandboxService(apiControl);
            IToken token = hostStorage.GetToken(identity, usage, forSandbox);
            if (token == null)
            {
                throw new HMRCRestException(CommonConstants.NeedsAuthorisationJson)
                {
                    ResponseCode = 401,
                    ResponseContent = CommonConstants.NeedsAuthorisationJson,
                    ResponseIsLocal = true,
                };
            }
            // A token that needs both refresh and reauthentication skips the refresh and is caught
            // by the reauthentication check below.
            if (token.NeedsRefresh && !token.NeedsReauthentication)
            {
                var auth = new Authentication(hostStorage, hostLogging, apiControl);
                var refreshResult = auth.RefreshToken(identity, usage);
                if (refreshResult.ResponseType != ResponseType.Ok)
                {
                    // The failed refresh result's code and message are carried on, so HttpCaller
                    // recomputes the ResponseType from that code.
                    throw new HMRCRestException(refreshResult.Message)
                    {
                        ResponseCode = refreshResult.ResponseCode,
                        ResponseContent = refreshResult.Message,
                        ResponseIsLocal = true,
                    };
                }
                token = hostStorage.GetToken(identity, usage, forSandbox);
            }
            if (token.NeedsReauthentication)
            {
                throw new HMRCRestException(CommonConstants.NeedsAuthorisationJson)
                {
                    ResponseCode = 401,
                    ResponseContent = CommonConstants.NeedsAuthorisationJson,
                    ResponseIsLocal = true,
                };
            }
            return token.AccessToken;
        }
    }
}
