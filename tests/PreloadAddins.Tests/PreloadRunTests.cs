/*
 * End-to-end tests that run PreloadAddins.exe under mono with ProgramData, SystemRoot and
 * XDG_DATA_HOME redirected into a fresh test root, then inspect its console output and the files
 * it leaves behind. LayOutAddin builds each add-in folder and compiles a small installer whose
 * Install records the previous version it is given. WriteCache seeds the config cache before the
 * run. Run copies the exe, starts it and fails the test on a timeout or a non-zero exit, showing
 * the output.
 */
using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.IO;
using Microsoft.CSharp;
using PreloadAddins.ConfigService.Entity;
using Xunit;

namespace PreloadAddins.Tests
{
    /// <summary>
    /// PreloadAddins.exe started as the README starts it, from a folder that
    /// holds only the exe and the wintrust stand-in, so its dependencies come from its resources.
    /// </summary>
    public class PreloadRunTests
    {
        /// <summary>
        /// This path sits under the redirected SystemRoot set in Run, where registered catalogs are
        /// expected to land.
        /// </summary>
        private const string CatRoot = "win/System32/CatRoot/{F750E6C3-38EE-11D1-85E5-00C04FC295EE}";
        private readonly string _programData = TestMachine.NewProgramData();
        private string Addins => Path.Combine(_programData, "Evritra/Vantage/Addins");

        /// <summary>
        /// An add-in folder with its manifest, an old and a current version folder, the catalog and an
        /// installer that writes the previous version it is given to "name.installed".
        /// </summary>
        private void LayOutAddin(string name, string oldVersion, string version, bool withCatalog = true)
        {
            // The catalog and installer go into the current version folder. oldVersion is an empty
            // folder, and the test expects its name to reach the installer as the previous
            // version.
            var current = Directory.CreateDirectory(Path.Combine(Addins, name, version)).FullName;
            Directory.CreateDirectory(Path.Combine(Addins, name, oldVersion));
            File.WriteAllText(Path.Combine(Addins, name, "AddinManifest.xml"), $"<AddinManifest><Name>{name}</Name><Version>{version}</Version></AddinManifest>");
            if (withCatalog)
                File.WriteAllText(Path.Combine(current, name + ".cat"), "catalog of " + name);

            // The generated Install writes previous, or "none" when it is null, to
            // <name>.installed under the ProgramData of the process that runs it.
            var compiled = new CSharpCodeProvider().CompileAssemblyFromSource(
                new CompilerParameters { OutputAssembly = Path.Combine(_programData, name + ".Installer.dll") },
                "public class Installer { public void Install(string previous) { System.IO.File.WriteAllText(" +
                $"System.Environment.GetEnvironmentVariable(\"ProgramData\") + \"/{name}.installed\", previous ?? \"none\"); }} }}");
            // This check stops the test if compilation fails, before copying an assembly that was
            // never produced.
            Assert.False(compiled.Errors.HasErrors);
            // The installer is placed as AddinInstaller.dll inside the current version folder,
            // where the run is expected to pick it up.
            File.Copy(compiled.PathToAssembly, Path.Combine(current, "AddinInstaller.dll"));
        }

        private void WriteCache(string json)
        {
            var cacheFile = TestMachine.CacheFile(_programData);
            Directory.CreateDirectory(Path.GetDirectoryName(cacheFile));
            File.WriteAllText(cacheFile, json);
        }

        private string Run()
        {
            var app = Directory.CreateDirectory(Path.Combine(_programData, "app")).FullName;
            var built = AppDomain.CurrentDomain.BaseDirectory;
            foreach (var file in new[] { "PreloadAddins.exe", "libwintrust.so" })
                File.Copy(Path.Combine(built, file), Path.Combine(app, file));

            var start = new ProcessStartInfo("mono", Path.Combine(app, "PreloadAddins.exe"))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                WorkingDirectory = app
            };
            // SystemRoot receives CatRoot and XDG_DATA_HOME holds the home AddinData folder,
            // keeping the run's writes inside the test root.
            start.EnvironmentVariables["ProgramData"] = _programData;
            start.EnvironmentVariables["SystemRoot"] = Path.Combine(_programData, "win");
            start.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(_programData, "home");
            // MONO_IOMAP=all lets mono map Windows-style paths, with backslashes and any letter
            // case, onto the file system.
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (var process = Process.Start(start))
            {
                // Output is read to the end before waiting, so a full stdout pipe cannot stall the
                // child. The 60-second wait and the exit code check both report the output on
                // failure.
                var output = process.StandardOutput.ReadToEnd();
                Assert.True(process.WaitForExit(60000), output);
                Assert.True(process.ExitCode == 0, output);
                return output;
            }
        }

        private bool Exists(string path) => Directory.Exists(Path.Combine(_programData, path)) || File.Exists(Path.Combine(_programData, path));

        [Fact]
        public void PreloadRunRemovesStaleAddinsRegistersCatalogsAndRunsInstallers()
        {
            TestMachine.SetLocalMachineValue(@"SOFTWARE\Policies\Evritra\VantageService", "disabledAddins", "AddinC");
            LayOutAddin("AddinA", "1.0", "1.1");
            LayOutAddin("AddinB", "2.0", "2.1", withCatalog: false);
            LayOutAddin("AddinC", "3.0", "3.1");
            LayOutAddin("AddinOld", "0.9", "1.0");
            Directory.CreateDirectory(Path.Combine(_programData, "Evritra/Vantage/AddinConfig/AddinOld"));
            Directory.CreateDirectory(Path.Combine(_programData, "home/Evritra/Vantage/AddinData/AddinOld"));
            // AddinC is disabled by policy, AddinB has no catalog, and AddinOld is absent from the
            // config but has config and data folders. The cache holds only the XML, so every pick
            // is rolled during this run.
            WriteCache(new VantageConfigCache
            {
                Cache = "<VantageConfig><Subscription><Addins>" +
                        "<Addin name=\"AddinA\"><Filter><![CDATA[{\"==\": [{\"var\": \"Region\"}, \"*\"]}]]></Filter><Choices><Choice version=\"1.1\" percent=\"100\" /></Choices></Addin>" +
                        "<Addin name=\"AddinB\"><Choices><Choice version=\"2.1\" percent=\"100\" /></Choices></Addin>" +
                        "<Addin name=\"AddinC\"><Choices><Choice version=\"3.1\" percent=\"100\" /></Choices></Addin>" +
                        "</Addins></Subscription></VantageConfig>"
            }.ToIntentedJson());

            var output = Run();

            // AddinC is left out by policy and AddinOld because the config does not name it.
            Assert.Contains("applicableAddins is AddinA AddinB", output);
            // Stale add-ins are deleted before the catalogs are registered.
            Assert.DoesNotContain("AddinOld", output.Substring(output.IndexOf("Add AddinA catalogfile sucess!")));
            // AddinA's and AddinB's installers received their old versions, and AddinC's never
            // ran.
            Assert.Equal("1.0", File.ReadAllText(Path.Combine(_programData, "AddinA.installed")));
            Assert.Equal("2.0", File.ReadAllText(Path.Combine(_programData, "AddinB.installed")));
            Assert.False(Exists("AddinC.installed"));
            Assert.Equal("catalog of AddinA", File.ReadAllText(Path.Combine(_programData, CatRoot, "AddinA.cat")));
            // AddinB has no catalog: it is skipped there, and its installer still ran above.
            Assert.False(Exists(CatRoot + "/AddinB.cat"));
            // All of AddinOld's folders, under Addins, AddinConfig and the redirected home, are
            // removed, and so is disabled AddinC's add-in folder.
            Assert.False(Exists("Evritra/Vantage/Addins/AddinOld"));
            Assert.False(Exists("Evritra/Vantage/AddinConfig/AddinOld"));
            Assert.False(Exists("home/Evritra/Vantage/AddinData/AddinOld"));
            Assert.False(Exists("Evritra/Vantage/Addins/AddinC"));
            Assert.True(Exists("Evritra/Vantage/Addins/AddinA/1.1/AddinInstaller.dll"));
            // The run writes the picks it rolled back into the cache file.
            var saved = VantageConfigCache.FromJson(File.ReadAllText(TestMachine.CacheFile(_programData)));
            Assert.Equal("1.1", saved.Subscription["AddinA"]);
            Assert.Equal("2.1", saved.Subscription["AddinB"]);
        }

        [Fact]
        public void BrokenCacheIsLoggedAndNoAddinIsTouched()
        {
            LayOutAddin("AddinA", "1.0", "1.1");
            // With an unparseable cache the run still exits 0 and logs the failure. Old version
            // folders stay and no installer runs.
            WriteCache("{ not json");

            Assert.Contains("failed to load Config", Run());
            Assert.True(Exists("Evritra/Vantage/Addins/AddinA/1.0"));
            Assert.False(Exists("AddinA.installed"));
        }
    }
}
