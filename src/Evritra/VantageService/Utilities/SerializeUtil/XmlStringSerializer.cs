using System.IO;
using System.Xml.Serialization;

namespace Evritra.VantageService.Utilities.SerializeUtil
{
    public static class XmlStringSerializer
    {
        /// <summary>
        /// The object's XML as a string, serialized by its runtime type.
        /// </summary>
        public static string Serialize(object value)
        {
            using (var writer = new StringWriter())
            {
                new XmlSerializer(value.GetType()).Serialize(writer, value);
                return writer.ToString();
            }
        }
    }
}
