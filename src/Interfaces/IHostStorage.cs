using System.Collections.Generic;

namespace Pegasus.HMRCRestInterfaces
{
    /// <summary>
    /// Implemented by the host program, which keeps the tokens and hands it in.
    /// </summary>
    public interface IHostStorage
    {
        IToken GetToken(string identity, string usage, bool forSandbox);
        void SaveToken(PersistableToken token);
        bool DeleteToken(string identity, string usage, bool forSandbox);
        IEnumerable<IToken> ListTokens(string identity, string usage, bool forSandbox);
    }
}
