/*
 * Tests AddinInstall.ShouldInstall and CleanUpAddinInstallations against add-in folders under a
 * fresh program-data root. Installed writes the manifest holding the installed version, plus any
 * version subfolders, which is the state both methods read.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Evritra.VantageService.Utilities.Addin;
using Xunit;

namespace PreloadAddins.Tests
{
    /// <summary>
    /// AddinInstall against the AddinManifest.xml installed under the add-in root.
    /// </summary>
    public class AddinInstallTests
    {
        private readonly string _addins = Path.Combine(TestMachine.NewProgramData(), "Evritra/Vantage/Addins");

        private void Installed(string name, string version, params string[] versionFolders)
        {
            Directory.CreateDirectory(Path.Combine(_addins, name));
            File.WriteAllText(Path.Combine(_addins, name, "AddinManifest.xml"), $"<AddinManifest><Name>{name}</Name><Version>{version}</Version></AddinManifest>");
            foreach (var folder in versionFolders)
                Directory.CreateDirectory(Path.Combine(_addins, name, folder));
        }

        [Fact]
        public void ShouldInstallOnlyWhatIsMissingOrNewer()
        {
            Installed("AddinA", "2.0.5");

            // Installed is 2.0.5. A higher offered version installs, while equal and lower
            // versions do not, and an add-in with no folder at all installs.
            Assert.True(AddinInstall.ShouldInstall(new AddinManifest { Name = "AddinA", Version = "2.1" }));
            Assert.False(AddinInstall.ShouldInstall(new AddinManifest { Name = "AddinA", Version = "2.0.5" }));
            Assert.False(AddinInstall.ShouldInstall(new AddinManifest { Name = "AddinA", Version = "2.0" }));
            Assert.True(AddinInstall.ShouldInstall(new AddinManifest { Name = "AddinNone", Version = "1.0" }));
        }

        [Fact]
        public void CleanUpKeepsOnlyTheManifestsVersionFolder()
        {
            Installed("AddinA", "1.1", "1.0", "1.1", "1.2");

            // AddinNone has no folder, so cleanup must tolerate a listed add-in that is not
            // installed.
            AddinInstall.CleanUpAddinInstallations(new List<string> { "AddinA", "AddinNone" });

            // Folders 1.0 and 1.2 are removed, even though 1.2 is newer. Only the folder matching
            // the manifest's 1.1 remains.
            Assert.Equal(new[] { "1.1" }, Directory.GetDirectories(Path.Combine(_addins, "AddinA")).Select(Path.GetFileName));
        }
    }
}
