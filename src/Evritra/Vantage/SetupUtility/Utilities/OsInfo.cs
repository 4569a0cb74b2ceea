/*
 * Reports facts about the running Windows system: S mode, ARM architecture, the OS version read
 * from the registry, and the language used to pick a EULA and a UI language. IsSMode, OsVersion
 * and PreferedEulanguage are computed once when the class is first used and then cached.
 * PreferredUiLanguage maps the cached EULA language to a UI code on each get.
 */
using System;
using System.Globalization;
using System.Linq;
using Windows.System.UserProfile;
using Microsoft.Win32;
using Evritra.VantageService.Utilities.DeviceInformation;

namespace Evritra.Vantage.SetupUtility.Utilities
{
    public static class OsInfo
    {
        public static string PreferredUiLanguage
        {
            get
            {
                // Maps EULA codes that differ from UI codes: 'no' becomes 'nb' and 'es-la' becomes
                // 'es', while any other value, including null, passes through unchanged.
                switch (PreferedEulanguage)
                {
                    case "no":
                        return "nb";
                    case "pt-pt":
                        return "pt";
                    case "es-la":
                        return "es";
                    case "sr":
                        return "sr-Latn";
                    default:
                        return PreferedEulanguage;
                }
            }
        }

        public static bool IsSMode { get; } = Device.Os.IsSMode;

        public static Version OsVersion { get; } = GetOsVersion();

        public static string PreferedEulanguage { get; } = GetEulaLanguage();

        public static bool IsArm
        {
            get
            {
                // Evaluated on every get, unlike the cached properties, by comparing the processor
                // type string exactly with 'ARM64'.
                return Device.Processor.ProcessorType == "ARM64";
            }
        }

        private static Version GetOsVersion()
        {
            // Combines the major, minor, build and UBR values under the CurrentVersion key into
            // one dotted string, so 10, 0, 19045 and 3803 give 10.0.19045.3803.
            using (var regKey =
                Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion"))
            {
                var majorVersion = regKey?.GetValue("CurrentMajorVersionNumber");
                var minorVersion = regKey?.GetValue("CurrentMinorVersionNumber");
                var buildVersion = regKey?.GetValue("CurrentBuildNumber");
                var patchVersion = regKey?.GetValue("UBR");
                
                return new Version($"{majorVersion}.{minorVersion}.{buildVersion}.{patchVersion}");
            }
        }
        
        private static string GetEulaLanguage()
        {
            // Clearing the cached data makes CurrentUICulture reflect the current system settings
            // rather than values cached earlier in the process.
            CultureInfo.CurrentUICulture.ClearCachedData();

            var language = CultureInfo.CurrentUICulture.Name;

            // When the user's Windows language preference list is not empty, its first entry
            // overrides the UI culture.
            var userProfileLanguage = GlobalizationPreferences.Languages.FirstOrDefault();

            if (userProfileLanguage != null)
            {
                language = new CultureInfo(userProfileLanguage).Name;
            }

            if (string.IsNullOrEmpty(language))
            {
                return null;
            }
            

            // Lower-cases the tag, then reduces it to a EULA code. Chinese is grouped by region,
            // both Portuguese tags are kept, and Spanish other than 'es-es' becomes 'es-la', so
            // 'es-mx' and even a bare 'es' give 'es-la'. Any other tag keeps only the part before
            // the first hyphen, so 'de-at' gives 'de'.
            var eulaLanguage = language.ToLowerInvariant();
            switch (eulaLanguage)
            {
                // Chinese
                case "zh-cn":
                case "zh-sg":
                    eulaLanguage = "zh-hans";
                    break;

                case "zh-tw":
                case "zh-hk":
                case "zh-mo":
                    eulaLanguage = "zh-hant";
                    break;

                // exceptions
                case "pt-br":
                // Both Portuguese variants reach the break unchanged, so 'pt-br' and 'pt-pt' stay
                // distinct.
                case "pt-pt":

                    // all other language
                    break;
                default:
                    if (eulaLanguage.StartsWith("es") && eulaLanguage != "es-es")
                    {
                        eulaLanguage = "es-la";
                    }
                    else
                    {
                        var parts = eulaLanguage.Split('-');
                        if (parts.Length >= 1)
                        {
                            eulaLanguage = parts[0];
                        }
                    }
                    break;
            }

            return eulaLanguage;
        }
    }
}
