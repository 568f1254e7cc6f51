/*
 * Sign-in and token handling keyed by identity and usage. In the tests, the state and security
 * given to GetAuthenticationUrl are passed again to FetchToken after the browser visit. The other
 * calls refresh, inspect, list or delete the stored token, and fetch and refresh also have async
 * forms.
 */
using System.Threading.Tasks;

namespace Pegasus.HMRCRestInterfaces
{
    public interface IAuthentication
    {
        IResult GetAuthenticationUrl(string usage, string state, string security);
        IResult RefreshToken(string identity, string usage);
        IResult FetchToken(string identity, string usage, string state, string security);
        Task<IResult> RefreshTokenAsync(string identity, string usage);
        Task<IResult> FetchTokenAsync(string identity, string usage, string state, string security);
        IResult DeleteToken(string identity, string usage);
        IResult GetTokenInfo(string identity, string usage);
        IResult ListTokens(string identity, string usage);
    }
}
