/*
 * XML shape of one rollable component: a name, the version choices to pick from, a runAs attribute
 * and a forceRollback flag that is read into IsRollback, plus the Filter inherited from
 * FilterAble.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using Evritra.VantageService.Utilities.Addin;
using Newtonsoft.Json;

namespace PreloadAddins.ConfigService.Entity
{
    public class AbRollOutComponent : FilterAble
    {
        [XmlAttribute("name")]
        public string Name { get; set; }
        [XmlArray("Choices")]
        [XmlArrayItem("Choice")]
        public List<VersionChoice> Choices { get; set; }
        [XmlAttribute("runAs")]
        public RunAs RunAs { get; set; }
        [XmlAttribute("forceRollback")]
        public bool IsRollback { get; set; }
    }
}
