/*
 * Filter data for this tool, reporting the wildcard "*" for both region and locale.
 */
using Evritra.VantageService.Utilities.Jsonlogic.Model;

namespace PreloadAddins.ConfigService.Entity
{
    public class PreloadFilterData : DefaultFilterData
    {
        public string Region => "*";
        public string Locale => "*";
    }
}
