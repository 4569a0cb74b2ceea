/*
 * XML shape of a filtered setting: a key and its candidate values. Each SettingValue pairs a Value
 * element with a rollout percent attribute.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

using Evritra.VantageService.Utilities.Addin;

namespace PreloadAddins.ConfigService.Entity
{
    public class Setting : FilterAble
    {
        [XmlAttribute("key")]
        public string Key { get; set; }
        [XmlArray("Choices")]
        [XmlArrayItem("Choice")]
        public List<SettingValue> Choices { get; set; }
    }

    public class SettingValue : IRollAble
    {
        [XmlElement("Value")]
        public string Value { get; set; }

        [XmlAttribute(AttributeName = "percent")]
        public int Percent { get; set; }
    }
}
