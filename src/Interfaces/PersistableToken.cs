using System;

namespace Pegasus.HMRCRestInterfaces
{
    public class PersistableToken : IToken
    {
        public string Identity { get; set; }
        public string Usage { get; set; }
        public bool ForSandbox { get; set; }
        public string AccessToken { get; set; }
        public string RefreshToken { get; set; }
        public long ExpiresIn { get; set; }
        public DateTime IssuedAt { get; set; }
        public DateTime RefreshedAt { get; set; }
        public string TokenType { get; set; }
        public string Scope { get; set; }

        // The access token runs out ExpiresIn seconds after it was last refreshed.
        public bool NeedsRefresh => DateTime.Now >= RefreshedAt.AddSeconds(ExpiresIn);

        // HMRC's refresh tokens last 18 months from the sign-in, after which the user must sign in again.
        public bool NeedsReauthentication => DateTime.Now > IssuedAt.AddMonths(18);
    }
}
