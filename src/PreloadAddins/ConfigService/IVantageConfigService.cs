/*
 * Exposes configuration as a subscription, string-keyed maps of front components and settings, and
 * a list of features.
 */
using Evritra.VantageService.Utilities;
using System.Collections.Generic;

namespace PreloadAddins.ConfigService
{
    public interface IVantageConfigService
    {
        VantageSubscription Subscription { get; }

        Dictionary<string, string> FrontComponents { get; }

        Dictionary<string, string> Settings { get; }

        List<string> Features { get; }
   }
}
