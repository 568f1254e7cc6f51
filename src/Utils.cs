/*
 * Small helpers built on the API control overrides: whether the live or sandbox service is used,
 * the base address that follows from that, and one-letter codes for the service and application.
 * They also set the process-wide TLS protocols.
 */
using System.Collections.Generic;
using System.Net;
using Pegasus.HMRCRestInterfaces;

namespace Pegasus.HMRCRest
{
    internal static class Utils
    {
        private static readonly List<string> ValsForTrue = new List<string> { "true", "t", "yes", "y", "1" };
        private static readonly List<string> ValsForFalse = new List<string> { "false", "f", "no", "n", "0" };

        /// <summary>
        /// Case-insensitive membership test with null treated as empty. Null is therefore neither
        /// true nor false, and so is any text outside both lists, such as "maybe".
        /// </summary>
        public static bool IsTrue(this string value)
        {
            return ValsForTrue.Contains((value ?? string.Empty).ToLower());
        }

        public static bool IsFalse(this string value)
        {
            return ValsForFalse.Contains((value ?? string.Empty).ToLower());
        }

        internal static string GetBaseUri(IApiControl apiControl)
        {
            // A BaseAddress override, such as a stand-in server, replaces HMRC's addresses.
            var baseAddress = apiControl.GetOverride("BaseAddress");
            if (baseAddress != null) { return baseAddress; }
            if (!UsingLiveService(apiControl)) { return CommonConstants.SandboxBaseAddress; }
            return CommonConstants.LiveBaseAddress;
        }

        /// <summary>
        /// Only a truthy "Live" override selects the live service; a missing override or any other
        /// value means sandbox.
        /// </summary>
        internal static bool UsingLiveService(IApiControl apiControl)
        {
            var useLive = apiControl.GetOverride("Live");
            return useLive.IsTrue();
        }

        internal static bool UsingSandboxService(IApiControl apiControl)
        {
            return !UsingLiveService(apiControl);
        }

        internal static string GetServiceLetter(IApiControl apiControl)
        {
            if (!UsingLiveService(apiControl)) { return "s"; }
            return "p";
        }

        internal static string GetAppLetter(IApiControl apiControl)
        {
            var appType = apiControl.GetOverride("Application") ?? "?";
            // A missing override gives "?", while an empty override string makes Substring throw.
            return appType.Substring(0, 1).ToLowerInvariant();
        }

        internal static void EnableBestTlsLevel()
        {
            // The bitwise OR keeps the protocols already enabled and adds the configured ones; the
            // setting applies to the whole process.
            ServicePointManager.SecurityProtocol = ServicePointManager.SecurityProtocol | CommonConstants.AutoAllowTlsLevel;
        }
    }
}
