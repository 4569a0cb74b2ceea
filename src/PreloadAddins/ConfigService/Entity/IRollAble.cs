/*
 * Declares an integer Percent, marked for the XML attribute name "percent".
 */
using System.Xml.Serialization;

namespace PreloadAddins.ConfigService.Entity
{
    public interface IRollAble
    {
        [XmlAttribute(AttributeName = "percent")]
        int Percent { get; set; }
    }
}
