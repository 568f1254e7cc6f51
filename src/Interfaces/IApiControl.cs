/*
 * Named string overrides, set by name and read singly or gathered by name prefix.
 */
using System.Collections.Generic;

namespace Pegasus.HMRCRestInterfaces
{
    public interface IApiControl
    {
        void SetOverride(string name, string value);
        string GetOverride(string name);
        Dictionary<string, string> GetOverridesWithPrefix(string prefix);
    }
}
