using System;

namespace Evritra.VantageService.Utilities
{
    /// <summary>
    /// Vantage folders under %ProgramData%, read from the environment on each access.
    /// </summary>
    public static class VantageConfigUtil
    {
        public static string ConfigurationRoot => Environment.GetEnvironmentVariable("ProgramData") + @"\Evritra\Vantage";

        public static string AddinRootFolder => ConfigurationRoot + @"\Addins";

        public static string AddinConfigRoot => ConfigurationRoot + @"\AddinConfig";
    }
}
