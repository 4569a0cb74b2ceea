/*
 * Loads policy values from one registry key once and serves lookups by name from them.
 */
using Evritra.VantageService.Utilities.DeviceInformation;
using System.Collections.Generic;

namespace PreloadAddins.ADPolicy
{
    internal static class PolicyAgent
    {
        static Dictionary<string, string> Policies { get; } =
            Device.Registry.QueryAll(@"HKEY_LOCAL_MACHINE\SOFTWARE\Policies\Evritra\VantageService", true);

        public static string GetSetting(string key)
        {
            // Null is returned when the query gave no dictionary or the key is absent.
            if (null != Policies && Policies.ContainsKey(key))
            {
                return Policies[key];
            }

            return null;
        }
    }
}
