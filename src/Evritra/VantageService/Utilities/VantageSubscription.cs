using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.SerializeUtil;

namespace Evritra.VantageService.Utilities
{
    /// <summary>
    /// The service and add-in versions chosen for this device.
    /// </summary>
    public class VantageSubscription : Serialization<VantageSubscription>
    {
        public UpdateComponent Service { get; set; }

        public AddinManifest[] Addins { get; set; }
    }
}
