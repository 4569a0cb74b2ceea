/*
 * Base class for config entries that carry an optional JSON logic filter. The filter is kept as
 * one raw string and exposed two ways: as a JSON token for Json.NET and as a CDATA Filter element
 * for XML. Applicable evaluates it against shared static data that reports a wildcard region and
 * locale.
 */
using System.Xml;
using System.Xml.Serialization;
using Evritra.VantageService.Utilities.Jsonlogic;
using Evritra.VantageService.Utilities.Jsonlogic.Model;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PreloadAddins.ConfigService.Entity
{
    public class FilterAble
    {
        private static readonly LogicProcessor Processor = new LogicProcessor();

        private static readonly IEvritraFilterDataProvidor DataSource = new PreloadFilterData();

        [JsonIgnore]
        [XmlIgnore]
        public string Filter { get; set; }

        [JsonProperty("filter")]
        [XmlIgnore]
        public JToken JFilter
        {
            // Parses on every read, so an invalid Filter string throws during JSON serialization.
            get => string.IsNullOrWhiteSpace(Filter) ? null : JToken.Parse(Filter);
            set => Filter = value?.ToString(Newtonsoft.Json.Formatting.Indented);
        }

        [JsonIgnore]
        [XmlElement("Filter")]
        public XmlCDataSection FilterXmlCData { get => Filter == null ? null : new XmlDocument().CreateCDataSection(Filter); set => Filter = value?.Value; }

        public bool Applicable(string extraFilter = null) => EvaluateFilter(Filter) && EvaluateFilter(extraFilter);

        /// <summary>
        /// A blank or null filter means no restriction and yields true. A parse or evaluation
        /// exception yields false, so a malformed filter excludes the entry.
        /// </summary>
        private bool EvaluateFilter(string filter)
        {
            if (string.IsNullOrWhiteSpace(filter))
            {
                return true;
            }

            try
            {
                return Processor.Evaluate(JToken.Parse(filter), DataSource).IsTruthy();
            }
            catch
            {
                return false;
            }
        }
    }
}
