using System;
using System.IO;
using Microsoft.Win32;
using Xunit;

// The tests share process-wide state (ProgramData, Mono's registry), so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PreloadAddins.Tests
{
    /// <summary>
    /// A temporary machine: ProgramData folders and Mono's registry under one temp folder.
    /// Touch it before the first registry access, so the registry lands there.
    /// </summary>
    internal static class TestMachine
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "preload-tests-" + Guid.NewGuid().ToString("N"));

        static TestMachine()
        {
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Root, "registry"));
        }

        /// <summary>
        /// A new empty folder, set as ProgramData.
        /// </summary>
        public static string NewProgramData()
        {
            var folder = Path.Combine(Root, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            Environment.SetEnvironmentVariable("ProgramData", folder);
            return folder;
        }

        /// <summary>
        /// The cached rollout config under a ProgramData folder.
        /// </summary>
        public static string CacheFile(string programData)
        {
            return Path.Combine(programData, "Evritra/Vantage/SystemData/ConfigService/ConfigCache.json");
        }

        public static void SetLocalMachineValue(string keyPath, string name, object value)
        {
            using (var key = Registry.LocalMachine.CreateSubKey(keyPath))
            {
                key.SetValue(name, value);
            }
        }

        /// <summary>
        /// Runs the action in a new AppDomain, so the program's static state starts afresh as in a
        /// new process, and returns the string it stored with AppDomain.SetData("result").
        /// </summary>
        public static string RunInNewDomain(CrossAppDomainDelegate action)
        {
            var domain = AppDomain.CreateDomain("run", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                domain.DoCallBack(action);
                return (string)domain.GetData("result");
            }
            finally
            {
                AppDomain.Unload(domain);
            }
        }
    }
}
