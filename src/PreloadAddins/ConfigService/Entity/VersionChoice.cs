/*
 * One candidate version of a component: the version string, its rollout percent, and the file,
 * hash and manifestHash attributes as given in the XML.
 */
using System;
using System.Xml.Serialization;
using Evritra.VantageService.Utilities.Addin;
using Newtonsoft.Json;

namespace PreloadAddins.ConfigService.Entity
{
    public class VersionChoice : IRollAble
    {
        [XmlAttribute("version")]
        public string Version { get; set; }

        [XmlAttribute("percent")]
        public int Percent { get; set; }
        [XmlAttribute("hash")]
        public string Hash { get; set; }
        [XmlAttribute("file")]
        public string File { get; set; }
        [XmlAttribute("manifestHash")]
        public string ManifestHash { get; set; }
    }

}
