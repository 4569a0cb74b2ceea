/*
 * XML shape of one feature toggle: a name, a rollout percent attribute and the filter inherited
 * from FilterAble.
 */
using System.Xml.Serialization;

namespace PreloadAddins.ConfigService.Entity
{
    public class Feature : FilterAble, IRollAble
    {
        /// <summary>
        /// FeatureName
        /// </summary>
        [XmlAttribute("name")]
        public string Name { get; set; }

        [XmlAttribute(AttributeName = "percent")]
        public int Percent { get; set; }
    }

}
