/*
 * XML shape of the front-end section. Main apps are MainApp items inside an array element named
 * after the Entries property, and sub-apps sit under SubApps/SubApp, each as an
 * AbRollOutComponent.
 */
using System.Collections.Generic;
using Evritra.VantageService.Utilities.SerializeUtil;
using System.Xml.Serialization;
using Evritra.VantageService.Utilities.Addin;

namespace PreloadAddins.ConfigService.Entity
{
    public class FrontEndSubscription : Serialization<FrontEndSubscription>
    {
        [XmlArray]
        [XmlArrayItem("MainApp")]
        public List<AbRollOutComponent> Entries { get; set; }
        [XmlArray("SubApps")]
        [XmlArrayItem("SubApp")]
        public List<AbRollOutComponent> SubApps { get; set; }
    }


}
