using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Evritra.VantageService.Utilities.LogUtil;

namespace Evritra.VantageService.Utilities.DeviceInformation
{
    /// <summary>
    /// Facts about this device: registry values, Windows edition and processor.
    /// </summary>
    public static class Device
    {
        public static class Registry
        {
            /// <summary>
            /// All values of the key, or null when the key is missing or cannot be read.
            /// </summary>
            public static Dictionary<string, string> QueryAll(string keyPath, bool use64BitView)
            {
                try
                {
                    using (var key = OpenKey(keyPath, use64BitView))
                    {
                        if (key == null)
                        {
                            return null;
                        }

                        var result = new Dictionary<string, string>();
                        foreach (var name in key.GetValueNames())
                        {
                            result[name] = Convert.ToString(key.GetValue(name));
                        }
                        return result;
                    }
                }
                catch (Exception e)
                {
                    Logger.Warn($"Exception while QueryAll({keyPath}). ErrMsg: {e.Message}");
                }
                return null;
            }

            /// <summary>
            /// The value as a string, or null when the key or value is missing.
            /// </summary>
            public static string QueryValue(string keyPath, string valueName, bool use64BitView)
            {
                try
                {
                    using (var key = OpenKey(keyPath, use64BitView))
                    {
                        return key?.GetValue(valueName)?.ToString();
                    }
                }
                catch (Exception e)
                {
                    Logger.Warn($"Exception while QueryValue({keyPath}, {valueName}). ErrMsg: {e.Message}");
                }
                return null;
            }

            /// <summary>
            /// keyPath starts with the hive name, e.g. HKEY_LOCAL_MACHINE\SOFTWARE\...
            /// </summary>
            private static RegistryKey OpenKey(string keyPath, bool use64BitView)
            {
                var separator = keyPath.IndexOf('\\');
                var hive = (RegistryHive)Enum.Parse(typeof(RegistryHive), keyPath.Substring(0, separator).Replace("HKEY_", "").Replace("_", ""), true);
                using (var baseKey = RegistryKey.OpenBaseKey(hive, use64BitView ? RegistryView.Registry64 : RegistryView.Registry32))
                {
                    return baseKey.OpenSubKey(keyPath.Substring(separator + 1));
                }
            }
        }

        public static class Os
        {
            /// <summary>
            /// Windows in S mode enforces the SKU code integrity policy.
            /// </summary>
            public static bool IsSMode => Registry.QueryValue(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\CI\Policy", "SkuPolicyRequired", true) == "1";
        }

        public static class Processor
        {
            /// <summary>
            /// The processor architecture in Windows' words: "AMD64", "x86", "ARM64" or "ARM".
            /// </summary>
            public static string ProcessorType
            {
                get
                {
                    switch (RuntimeInformation.OSArchitecture)
                    {
                        case Architecture.X64:
                            return "AMD64";
                        case Architecture.X86:
                            return "x86";
                        case Architecture.Arm64:
                            return "ARM64";
                        default:
                            return "ARM";
                    }
                }
            }
        }
    }
}
