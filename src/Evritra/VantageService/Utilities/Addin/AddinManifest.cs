using Evritra.VantageService.Utilities.SerializeUtil;

namespace Evritra.VantageService.Utilities.Addin
{
    /// <summary>
    /// An add-in version, as chosen from the rollout and as kept in each add-in's AddinManifest.xml.
    /// </summary>
    public class AddinManifest : Serialization<AddinManifest>
    {
        public string Name { get; set; }
        public string Version { get; set; }
        public string File { get; set; }
        public string Hash { get; set; }
        public string ManifestHash { get; set; }
        public RunAs RunAs { get; set; }
        public bool IsRollback { get; set; }
    }
}
