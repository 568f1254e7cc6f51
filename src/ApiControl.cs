/*
 * Keeps named string overrides in a dictionary that the rest of the library reads for base
 * addresses, a decryption password and request headers. Looking up a name that was never set
 * returns null rather than throwing.
 */
using System.Collections.Generic;
using System.Linq;
using Pegasus.HMRCRestInterfaces;

namespace Pegasus.HMRCRest
{
    public class ApiControl : IApiControl
    {
        private Dictionary<string, string> _overrides;

        public ApiControl()
        {
            _overrides = new Dictionary<string, string>();
        }

        public void SetOverride(string name, string value)
        {
            if (_overrides.ContainsKey(name))
                _overrides.Remove(name);

            // The test is false for both null and empty values, so such a value only clears the
            // name and stores nothing.
            if (0 < value?.Length)
                _overrides.Add(name, value);
        }

        public string GetOverride(string name)
        {
            if (_overrides.ContainsKey(name))
                return _overrides[name];

            return null;
        }

        public Dictionary<string, string> GetOverridesWithPrefix(string prefix)
        {
            return _overrides.Where(kvp => kvp.Key.StartsWith(prefix))
                .ToDictionary(i => i.Key, i => i.Value);
        }
    }
}
