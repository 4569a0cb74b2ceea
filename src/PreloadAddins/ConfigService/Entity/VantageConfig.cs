/*
 * Two models of the configuration. VantageConfig is the XML document with subscription, front-end,
 * feature and setting sections. VantageConfigCache is the JSON file that stores the chosen results
 * beside the raw XML and its ETag.
 */
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace PreloadAddins.ConfigService.Entity
{
    public class VantageConfigCache : Serialization<VantageConfigCache>
    {
        /// <summary>
        /// Maps a component name to its chosen version. The reserved service key selects the
        /// service, and every other key names an addin.
        /// </summary>
        public Dictionary<string,string> Subscription { get;  set; }

        public Dictionary<string, string> MicroFrontEnd { get; set; }

        public Dictionary<string, bool> Feature { get; set; }

        public Dictionary<string, string> Settings { get; set; }
        public string ETag { get; set; }
        /// <summary>
        /// Raw XML text of the last VantageConfig, parsed again on load.
        /// </summary>
        public string Cache { get; set; }
    }

    #region model

    public class VantageConfig : Serialization<VantageConfig>
    {
        public ServiceSubscription Subscription { get; set; }
        public FrontEndSubscription FrontEnd { get; set; }

        [XmlArray("Features")]
        [XmlArrayItem("Feature")]
        public List<Feature> Features { get; set; }
        [XmlArray("Settings")]
        [XmlArrayItem("Setting")]
        public List<Setting> Settings { get; set; }
    }
    #endregion
}
