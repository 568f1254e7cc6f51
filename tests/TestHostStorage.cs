/*
 * Keeps tokens in a public in-memory list and finds them by the triple of identity, usage and
 * sandbox flag. Saving through SaveToken first removes any token with the same triple, so a save
 * replaces an entry rather than adding a second one.
 */
using System.Collections.Generic;
using System.Linq;
using Pegasus.HMRCRestInterfaces;

namespace Pegasus.HMRCRest.Tests
{
    // The test's own host storage: tokens kept in memory, as a host program would keep them.
    public class TestHostStorage : IHostStorage
    {
        public readonly List<PersistableToken> Tokens = new List<PersistableToken>();

        public IToken GetToken(string identity, string usage, bool forSandbox)
        {
            // Returns null when no token matches all three keys.
            return Tokens.FirstOrDefault(t => t.Identity == identity && t.Usage == usage && t.ForSandbox == forSandbox);
        }

        public void SaveToken(PersistableToken token)
        {
            // Without this removal, GetToken's FirstOrDefault would keep returning the older token
            // for the same triple.
            DeleteToken(token.Identity, token.Usage, token.ForSandbox);
            Tokens.Add(token);
        }

        public bool DeleteToken(string identity, string usage, bool forSandbox)
        {
            return Tokens.RemoveAll(t => t.Identity == identity && t.Usage == usage && t.ForSandbox == forSandbox) > 0;
        }

        public IEnumerable<IToken> ListTokens(string identity, string usage, bool forSandbox)
        {
            // ToList copies the matches, so later saves or deletes do not change the sequence
            // already handed out.
            return Tokens.Where(t => t.Identity == identity && t.Usage == usage && t.ForSandbox == forSandbox).ToList();
        }
    }
}
