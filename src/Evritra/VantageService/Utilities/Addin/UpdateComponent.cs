namespace Evritra.VantageService.Utilities.Addin
{
    /// <summary>
    /// The service version chosen from the rollout.
    /// </summary>
    public class UpdateComponent
    {
        public string Name { get; set; }
        public string File { get; set; }
        public string Hash { get; set; }
        public string Version { get; set; }
    }
}
