/*
 * Console entry point that brings the installed addins in line with the subscribed set. Main sets
 * up logging and calls Install, whose first read of VantageConfigService.Instance loads the
 * config. Install then deletes addin folders that are not subscribed, registers each subscribed
 * addin's catalog file and runs AddinInstall. A static constructor hooks assembly resolution,
 * which loads dependencies embedded as resources, and an unhandled-exception handler that logs and
 * holds the crashing thread.
 */
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.LogUtil;
using Evritra.VantageService.Utilities.LogUtil.Writers;
using PreloadAddins.ConfigService;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UnhandledExceptionEventArgs = System.UnhandledExceptionEventArgs;
using Evritra.Vantage.SetupUtility;
using Evritra.Vantage.SetupUtility.Utilities;

namespace PreloadAddins
{
    internal class Program
    {
        private static readonly List<string> UserAddins = new List<string>();
        private static readonly List<string> SystemAddins = new List<string>();
        private static readonly string InstallerPath = Assembly.GetExecutingAssembly().Location;

        /// <summary>
        /// For each addin, reads its AddinManifest.xml to get the installed version, then registers
        /// the catalog expected beside that version as &lt;addin&gt;.cat. A missing catalog is
        /// traced and skipped. Any exception, such as an absent manifest, is logged and the loop
        /// moves on to the next addin.
        /// </summary>
        private static void InstallCatfile(List<string> addinList)
        {
            foreach (var addin in addinList)
            {
                try
                {
                    var manifest = AddinManifest.FromXml(File.ReadAllText(VantageConfigUtil.AddinRootFolder + "\\" + addin + "\\AddinManifest.xml", Encoding.UTF8));
                    string catalogFile = VantageConfigUtil.AddinRootFolder + "\\\\" + addin + "\\\\" + manifest.Version + "\\\\" + addin + ".cat";
                    if (!File.Exists(catalogFile))
                    { Logger.Trace(addin + " catalogfile " + catalogFile + " not exist!"); continue; }
                    string catalogFileName = addin + ".cat";
                    Logger.Trace(CatalogFileUtil.AddCatalog(catalogFile, catalogFileName) ? "Add " + addin + " catalogfile sucess!" : "Add " + addin + " catalogfile unsucess!");
                }
                catch (Exception ex)
                {
                    Logger.Error(ex.Message);
                }
            }
        }
        /// <summary>
        /// Runs before Main, so both handlers are in place before any dependency is resolved.
        /// </summary>
        static Program()
        {
            AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
            AppDomain.CurrentDomain.AssemblyResolve += OnResolveAssembly;
        }

        /// <summary>
        /// Maps a requested assembly to an embedded resource name: "Name.dll", prefixed by the
        /// culture folder when the culture is not invariant, so Name with culture fr becomes
        /// "fr\Name.dll". Returns null when no such resource exists, so the normal load failure
        /// goes ahead.
        /// </summary>
        private static Assembly OnResolveAssembly(object sender, ResolveEventArgs args)
        {
            var executingAssembly = Assembly.GetExecutingAssembly();
            var assembly = new AssemblyName(args.Name);
            var path = assembly.Name + ".dll";
            if (!assembly.CultureInfo.Equals(System.Globalization.CultureInfo.InvariantCulture))
            {
                path = string.Format(@"{0}\{1}", assembly.CultureInfo, path);
            }

            // A dependency already loaded from resources is handed back (e.g. JsonLogic.Net asks
            // for an older Newtonsoft.Json), so the process never holds two copies of one assembly.
            var loaded = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(it => it.GetName().Name == assembly.Name && it.GetName().CultureInfo.Equals(assembly.CultureInfo));
            // The match ignores version, so any loaded copy with the same simple name and culture
            // is reused.
            if (loaded != null)
                return loaded;

            using (var stream = executingAssembly.GetManifestResourceStream(path))
            {
                if (stream == null)
                    return null;

                var assemblyRawBytes = new byte[stream.Length];
                stream.Read(assemblyRawBytes, 0, assemblyRawBytes.Length);
                return Assembly.Load(assemblyRawBytes);
            }
        }
        /// <summary>
        /// Deletes three folders for each addin: its install folder, its config folder and its data
        /// folder under the current user's local application data.
        /// </summary>
        public static void RemoveAddinFiles(IEnumerable<string> addins)
        {
            var localAppDataPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

            var localAddinDataPath = localAppDataPath + @"\Evritra\Vantage\AddinData";

            foreach (var addin in addins)
            {
                DirectoryUtil.TryDeleteDirectory(VantageConfigUtil.AddinRootFolder + "\\" + addin);
                DirectoryUtil.TryDeleteDirectory(VantageConfigUtil.AddinConfigRoot + "\\" + addin);

                DirectoryUtil.TryDeleteDirectory(localAddinDataPath + "\\" + addin);
            }
        }
        private static void DeleteAll(string[] addins)
        {
            try
            {
                RemoveAddinFiles(addins);
            }
            catch (Exception ex)
            {
                Logger.Warn(ex.Message);
            }
        }

        /// <summary>
        /// Runs on a background task that is waited for, so deletion is finished before the catalog
        /// registration and install that follow.
        /// </summary>
        private static void RemoveFilteredAddins(string[] applicableAddins)
        {
            Task.Run(() =>
            {
                try
                {
                    var addinsConfigRoot = new DirectoryInfo(VantageConfigUtil.AddinRootFolder);

                    // If there is no addin root folder, the task ends without deleting anything.
                    if (!addinsConfigRoot.Exists)
                    {
                        return;
                    }

                    var existingAddins = addinsConfigRoot.GetDirectories().Select(it => it.Name);
                    Logger.Trace("existingAddins is " + string.Join(" ", existingAddins.ToArray()));
                    // The match is case-insensitive: with folders A, b and C and applicable ["B"],
                    // A and C are deleted.
                    string[] filteredAddin = existingAddins.Where(it => !applicableAddins.Any(p => p.Equals(it, StringComparison.InvariantCultureIgnoreCase))).ToArray();
                    if (filteredAddin.Any())
                    {
                        Logger.Trace("filteredAddin is " + string.Join(" ", filteredAddin));
                        DeleteAll(filteredAddin);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Warn(ex.Message);
                }
            }).Wait();
        }

        /// <summary>
        /// addinsFolder is only logged. If the subscription was not loaded, reading Addins throws
        /// and the warning is logged, so nothing is removed, registered or installed.
        /// </summary>
        private static void Install(string addinsFolder)
        {
            Logger.Trace("Start to install from " + addinsFolder);

            try
            {
                // A lazy query over the Addins array, so each ToArray or ToList below
                // re-enumerates it.
                var applicableAddins = VantageConfigService.Instance.Subscription.Addins.Select(o => o.Name);

                Logger.Debug("applicableAddins is " + string.Join(" ", applicableAddins.ToArray()));

                RemoveFilteredAddins(applicableAddins.ToArray());

                InstallCatfile(applicableAddins.ToList());

                AddinInstall.Execute(applicableAddins.ToArray());
            }
            catch (Exception ex)
            {
                Logger.Warn(ex.Message);
            }
        }

        private static void Main(string[] args)
        {
            var addinPath = VantageConfigUtil.AddinRootFolder;
            // A null root becomes an empty string, which Install only logs.
            addinPath = addinPath ?? "";

            Logger.Setup("PreLoadAddins...");
            Logger.Setup(new ConsoleWriter(), Logger.Level.Trace);
            Install(addinPath);
        }

        /// <summary>
        /// Logs the exception as fatal, then sleeps the handler thread for 30 minutes. For a
        /// terminating exception this delays the runtime's shutdown by that long.
        /// </summary>
        private static void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            if (e.IsTerminating)
            {
                Logger.Fatal("runtime crashing !!!!");
            }

            if (e.ExceptionObject is Exception ex)
            {
                Logger.Fatal(ex.Message);
            }
            // block this crash
            Thread.Sleep(TimeSpan.FromMinutes(30));
        }


    }


}
