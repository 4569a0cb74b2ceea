/*
 * Runs the installers of preloaded add-ins and removes their older version folders. Each add-in
 * folder under VantageConfigUtil.AddinRootFolder holds AddinManifest.xml and version-named
 * subfolders, and the manifest's Version picks the current one. That subfolder's
 * AddinInstaller.dll runs through AddinInstallationLoader, getting another subfolder's name as the
 * previous version. Cleanup deletes every non-current subfolder, so it must run after installation
 * for that previous version to be found.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Addin;
using LogUtil = Evritra.VantageService.Utilities.LogUtil;
using AddinInstallationLoader = Evritra.Vantage.SetupUtility.Addin.AddinInstallationLoader;
using DirectoryUtil = Evritra.Vantage.SetupUtility.Utilities.DirectoryUtil;

namespace PreloadAddins
{
    public class AddinInstall
    {
        internal const string AddinInstallerName = "AddinInstaller.dll";

        /// <summary>
        /// True when no installed version can be read, for example a missing or unreadable
        /// manifest, or when the given version is strictly higher, such as 2.1.0 over 2.0.5. An
        /// equal version gives false, and a malformed addin.Version throws.
        /// </summary>
        public static bool ShouldInstall(AddinManifest addin)
        {
            var installed = GetAddinInstalledVersion(addin.Name);
            return installed == null || new Version(addin.Version) > installed;
        }

        public static void Execute(string[] addins)
        {
            var threads = new List<Thread>(addins.Length);
            foreach (var addin in addins)
            {
                // Each add-in's installer runs on its own background thread, so installers run
                // concurrently and do not keep the process alive.
                var thread = new Thread(() =>
                {
                    Execute(addin);
                })
                {
                    Name = $"{addin}-Install",
                    IsBackground = true
                };

                thread.Start();
                threads.Add(thread);
            }

            // Each Join waits up to 30 seconds, one after another, so the total wait can reach 30
            // seconds times the number of add-ins; threads still running afterward are abandoned.
            foreach (var thread in threads)
            {
                thread.Join(TimeSpan.FromSeconds(30));
            }
        }

        public static void CleanUpAddinInstallations(List<string> addins)
        {
            foreach (var addin in addins)
            {
                CleanPreviousInstallation(addin);
            }
        }

        private static void CleanPreviousInstallation(string addin)
        {
            try
            {
                var addinFolder = VantageConfigUtil.AddinRootFolder + "\\" + addin;
                var manifestFile = addinFolder + "\\AddinManifest.xml";
                if (!File.Exists(manifestFile))
                {
                    return;
                }

                var manifest = AddinManifest.FromXml(File.ReadAllText(manifestFile));
                foreach (var subfolder in new DirectoryInfo(addinFolder).GetDirectories())
                {
                    // Subfolder names are compared exactly with the manifest's version string, so
                    // only the current version's folder survives.
                    if (subfolder.Name != manifest.Version)
                    {
                        DirectoryUtil.TryDeleteDirectory(subfolder.FullName);
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Warn(ex.Message);
            }
        }

        private static void Execute(string addin)
        {
            try
            {
                var addinFolder = VantageConfigUtil.AddinRootFolder + "\\" + addin;
                var manifestFile = addinFolder + "\\AddinManifest.xml";
                if (!File.Exists(manifestFile))
                {
                    return;
                }
                
                var manifest = AddinManifest.FromXml(File.ReadAllText(manifestFile));
                // The installer must sit at the add-in folder, then the version subfolder, then
                // AddinInstaller.dll; a missing manifest or installer silently skips this add-in.
                var installerPath = addinFolder + "\\" + manifest.Version + "\\" + AddinInstallerName;
                if (!File.Exists(installerPath))
                {
                    return;
                }

                LogUtil.Logger.Trace($"Executing Installer of {addin}");

                // Read before installing, while the older version folders still exist.
                var previousVersion = GetAddinPreviousVersion(addinFolder, manifest.Version);

                using (var installationLoader = new AddinInstallationLoader(installerPath))
                {
                    installationLoader.Install(previousVersion);
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Warn(ex.Message);
            }
        }

        private static Version GetAddinInstalledVersion(string addinName)
        {
            try
            {
                return new Version(AddinManifest.FromXml(File.ReadAllText(VantageConfigUtil.AddinRootFolder + "\\" + addinName + "\\AddinManifest.xml")).Version);
            }
            catch (Exception)
            {
                // ignored
            }

            return null;
        }

        private static string GetAddinPreviousVersion(string addinFolder, string currentVersion)
        {
            try
            {
                // Returns the first subfolder name that differs from the current version, in the
                // order GetDirectories returns them, or null if there is none or an exception
                // occurs; with several older folders, that order decides which name is returned.
                foreach (var subfolder in new DirectoryInfo(addinFolder).GetDirectories())
                {
                    if (!subfolder.Name.Equals(currentVersion))
                    {

                        return subfolder.Name;
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Warn(ex.Message);
            }

            return null;
        }
    }
}
