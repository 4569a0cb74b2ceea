/*
 * Tests OsInfo's language, version, S mode and architecture values against registry values the
 * constructor writes through TestMachine. ReadOsInfo sets LANGUAGE and reads every property in a
 * new domain. It returns them space-separated in this order: EULA language, UI language, version,
 * S mode, ARM.
 */
using System;
using System.Runtime.InteropServices;
using Evritra.Vantage.SetupUtility.Utilities;
using Xunit;

namespace PreloadAddins.Tests
{
    /// <summary>
    /// OsInfo reads its values once, so each case runs in a new AppDomain, on registry values
    /// written before and the preferred language in LANGUAGE (the GlobalizationPreferences stand-in).
    /// </summary>
    public class OsInfoTests
    {
        public OsInfoTests()
        {
            const string currentVersion = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";
            TestMachine.SetLocalMachineValue(currentVersion, "CurrentMajorVersionNumber", 10);
            TestMachine.SetLocalMachineValue(currentVersion, "CurrentMinorVersionNumber", 0);
            TestMachine.SetLocalMachineValue(currentVersion, "CurrentBuildNumber", "22631");
            // The expected version joins major, minor, build and UBR as 10.0.22631.4169.
            TestMachine.SetLocalMachineValue(currentVersion, "UBR", 4169);
            // A SkuPolicyRequired value of 1 is what the expected S mode "True" rests on.
            TestMachine.SetLocalMachineValue(@"SYSTEM\CurrentControlSet\Control\CI\Policy", "SkuPolicyRequired", 1);
        }

        private static string ReadOsInfo(string language)
        {
            Environment.SetEnvironmentVariable("LANGUAGE", language);
            return TestMachine.RunInNewDomain(() => AppDomain.CurrentDomain.SetData("result",
                $"{OsInfo.PreferedEulanguage} {OsInfo.PreferredUiLanguage} {OsInfo.OsVersion} {OsInfo.IsSMode} {OsInfo.IsArm}"));
        }

        [Fact]
        public void OsInfoReadsTheRegistryAndThePreferredLanguage()
        {
            // The ARM value comes from the host's real architecture, so the expectation follows
            // the machine the test runs on.
            var isArm = RuntimeInformation.OSArchitecture == Architecture.Arm64;

            // Only the first entry of "de_DE:en" counts, and it maps to "de" for both EULA and UI
            // language.
            Assert.Equal($"de de 10.0.22631.4169 True {isArm}", ReadOsInfo("de_DE:en"));
        }

        /// <summary>
        /// Each case gives the EULA and UI codes. es_MX and no show that the two can differ.
        /// </summary>
        [Theory]
        [InlineData("zh_CN", "zh-hans zh-hans")]
        [InlineData("es_MX", "es-la es")]
        [InlineData("pt_BR", "pt-br pt-br")]
        [InlineData("no", "no nb")]
        public void PreferredLanguageMapsToEulaAndUiLanguage(string language, string expected)
        {
            Assert.StartsWith(expected + " ", ReadOsInfo(language));
        }
    }
}
