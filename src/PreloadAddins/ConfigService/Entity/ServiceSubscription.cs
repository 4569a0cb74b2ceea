/*
 * XML shape of the subscription section: service components under Services/Service and addin
 * components under Addins/Addin, each an AbRollOutComponent with its own version choices.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;

namespace PreloadAddins.ConfigService.Entity
{
    public class ServiceSubscription : Serialization<ServiceSubscription>
    {
        [XmlArray("Services")]
        [XmlArrayItem("Service")]
        public List<AbRollOutComponent> Services { get; set; }
        [XmlArray("Addins")]
        [XmlArrayItem("Addin")]
        public List<AbRollOutComponent> Addins { get; set; }
    }
}
