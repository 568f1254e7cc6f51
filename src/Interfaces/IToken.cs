/*
 * Read-only view of a stored token, with flags for when it needs a refresh or a new sign-in.
 */
using System;

namespace Pegasus.HMRCRestInterfaces
{
    public interface IToken
    {
        string AccessToken { get; }
        string RefreshToken { get; }
        DateTime IssuedAt { get; }
        string Scope { get; }
        bool NeedsRefresh { get; }
        bool NeedsReauthentication { get; }
    }
}
