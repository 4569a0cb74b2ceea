/*
 * Tests how VantageConfigService turns a cached XML config into add-in, feature, setting and
 * front-end picks, and how those picks are saved in VantageConfigCache between runs. Addin and
 * Config build the XML, WriteCache and ReadCache move the cache file, and RunService reads the
 * service in a fresh domain and flattens its state into one comparable string. The last tests call
 * UpdateRoll directly on choice dictionaries to check how stored picks survive a changed or
 * missing split.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PreloadAddins.ConfigService;
using PreloadAddins.ConfigService.Algorithm;
using PreloadAddins.ConfigService.Entity;
using Xunit;

namespace PreloadAddins.Tests
{
    /// <summary>
    /// VantageConfigService.Instance on a ConfigCache.json the test writes, each run in
    /// a new AppDomain as the program's own run would be.
    /// </summary>
    public class ConfigServiceTests
    {
        /// <summary>
        /// Percents of 100 and 0 make the feature rolls deterministic, so the expected "On" output
        /// does not depend on chance.
        /// </summary>
        private const string Features = "<Features><Feature name=\"On\" percent=\"100\" /><Feature name=\"Off\" percent=\"0\" /></Features>";
        private const string Settings = "<Settings><Setting key=\"Theme\"><Choices><Choice percent=\"100\"><Value>dark</Value></Choice></Choices></Setting></Settings>";
        private const string FrontEnd = "<FrontEnd><Entries><MainApp name=\"Main\"><Choices><Choice version=\"3.0\" percent=\"100\" /></Choices></MainApp></Entries></FrontEnd>";

        private static string Addin(string name, string choices, string filter = null)
        {
            var xml = $"<Addin name=\"{name}\">";
            if (filter != null)
                xml += $"<Filter><![CDATA[{filter}]]></Filter>";
            // Example: "1.0:1 1.1:99" is split on spaces and then colons into two Choice elements,
            // version 1.0 at percent 1 and version 1.1 at percent 99. An entry without a colon
            // throws IndexOutOfRangeException at it[1].
            xml += "<Choices>" + string.Concat(choices.Split(' ').Select(it => it.Split(':')).Select(it => $"<Choice version=\"{it[0]}\" percent=\"{it[1]}\" />")) + "</Choices>";
            return xml + "</Addin>";
        }

        /// <summary>
        /// Passing an empty rest drops features, settings and front end, which is why several
        /// expected strings end in " |  |  | ".
        /// </summary>
        private static string Config(string addins, string rest = Features + Settings + FrontEnd)
        {
            return $"<VantageConfig><Subscription><Addins>{addins}</Addins></Subscription>{rest}</VantageConfig>";
        }

        private static void WriteCache(string programData, VantageConfigCache cache)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(TestMachine.CacheFile(programData)));
            File.WriteAllText(TestMachine.CacheFile(programData), cache.ToIntentedJson());
        }

        private static VantageConfigCache ReadCache(string programData)
        {
            return VantageConfigCache.FromJson(File.ReadAllText(TestMachine.CacheFile(programData)));
        }

        /// <summary>
        /// What the service offers after one run: add-ins, features, settings and front end.
        /// </summary>
        private static string RunService()
        {
            // The service is read inside a new domain so each call starts from the cache file as
            // written, and the flattened result comes back through the domain's "result" data
            // slot.
            return TestMachine.RunInNewDomain(() =>
            {
                var service = VantageConfigService.Instance;
                // The output is add-ins as Name=Version, then the enabled feature names, then
                // settings and front-end entries as Key=Value, with the sections joined by " | ".
                AppDomain.CurrentDomain.SetData("result", string.Join(" | ",
                    string.Join(" ", service.Subscription.Addins.Select(it => it.Name + "=" + it.Version)),
                    string.Join(" ", service.Features),
                    string.Join(" ", service.Settings.Select(it => it.Key + "=" + it.Value)),
                    string.Join(" ", service.FrontComponents.Select(it => it.Key + "=" + it.Value))));
            });
        }

        [Fact]
        public void FirstRunRollsAndSavesEveryChoice_NextRunKeepsThem()
        {
            var programData = TestMachine.NewProgramData();
            WriteCache(programData, new VantageConfigCache { Cache = Config(Addin("AddinA", "1.0:100")) });

            Assert.Equal("AddinA=1.0 | On | Theme=dark | Main=3.0", RunService());
            var saved = ReadCache(programData);
            Assert.Equal("1.0", saved.Subscription["AddinA"]);
            // Both features are saved, and Off is stored as false rather than omitted.
            Assert.Equal(new Dictionary<string, bool> { ["On"] = true, ["Off"] = false }, saved.Feature);

            // A new config gives 1.0 only 1%: the saved pick still stands.
            saved.Cache = Config(Addin("AddinA", "1.0:1 1.1:99"));
            WriteCache(programData, saved);
            Assert.Equal("AddinA=1.0 | On | Theme=dark | Main=3.0", RunService());
            Assert.Equal("1.0", ReadCache(programData).Subscription["AddinA"]);
        }

        [Fact]
        public void SavedChoicesThatNoLongerFitAreRerolledOrDropped()
        {
            var programData = TestMachine.NewProgramData();
            WriteCache(programData, new VantageConfigCache
            {
                Cache = Config(Addin("AddinA", "1.1:100") + Addin("AddinB", "2.1:100 2.0:0")),
                Subscription = new Dictionary<string, string> { ["AddinA"] = "0.9", ["AddinB"] = "2.0", ["AddinGone"] = "1.0" },
                Feature = new Dictionary<string, bool> { ["On"] = false, ["Off"] = true, ["FeatureGone"] = true },
                Settings = new Dictionary<string, string> { ["Theme"] = "light", ["SettingGone"] = "x" },
                MicroFrontEnd = new Dictionary<string, string> { ["Main"] = "2.0", ["AppGone"] = "1.0" },
            });

            // The saved AddinA 0.9 is not offered and AddinB's 2.0 is offered at 0%, so both are
            // rerolled to the only live choice. The saved On=false, Theme=light and Main=2.0 give
            // way to the config's 100% values. Every "Gone" key names something absent from the
            // config and must vanish from the saved cache.
            Assert.Equal("AddinA=1.1 AddinB=2.1 | On | Theme=dark | Main=3.0", RunService());
            var saved = ReadCache(programData);
            Assert.Equal(new[] { "AddinA", "AddinB" }, saved.Subscription.Keys.OrderBy(it => it));
            Assert.Equal(new[] { "Off", "On" }, saved.Feature.Keys.OrderBy(it => it));
            Assert.Equal(new[] { "Theme" }, saved.Settings.Keys);
            Assert.Equal(new[] { "Main" }, saved.MicroFrontEnd.Keys);
        }

        [Fact]
        public void FiltersRegistryFiltersAndPolicyDecideWhichAddinsApply()
        {
            // Registry filters under AddinFilters are keyed by add-in name and supply filters for
            // ExtraHidden and ExtraShown, which carry none in the config. Per the expected output,
            // the "*" comparisons pass and the "en-us" and "US" ones fail.
            TestMachine.SetLocalMachineValue(@"SOFTWARE\Evritra\VantageService\AddinFilters", "ExtraHidden", "{\"==\": [{\"var\": \"Locale\"}, \"en-us\"]}");
            TestMachine.SetLocalMachineValue(@"SOFTWARE\Evritra\VantageService\AddinFilters", "ExtraShown", "{\"==\": [{\"var\": \"Locale\"}, \"*\"]}");
            TestMachine.SetLocalMachineValue(@"SOFTWARE\Policies\Evritra\VantageService", "disabledAddins", "AddinC, AddinD");
            var programData = TestMachine.NewProgramData();
            // Broken's filter is truncated JSON. The expected output and saved keys both leave it
            // out, so a filter that cannot be parsed counts as not applying.
            WriteCache(programData, new VantageConfigCache
            {
                Cache = Config(
                    Addin("Shown", "1.0:100", "{\"==\": [{\"var\": \"Region\"}, \"*\"]}") +
                    Addin("Hidden", "1.0:100", "{\"==\": [{\"var\": \"Region\"}, \"US\"]}") +
                    Addin("Broken", "1.0:100", "{\"==\": [") +
                    Addin("ExtraHidden", "1.0:100") +
                    Addin("ExtraShown", "1.0:100") +
                    Addin("AddinC", "1.0:100") +
                    Addin("AddinD", "1.0:100") +
                    Addin("Addin", "1.0:100"), "")
            });

            // "Addin" is part of a listed name but not listed itself, so it is delivered.
            Assert.Equal("Shown=1.0 ExtraShown=1.0 Addin=1.0 |  |  | ", RunService());
            // Filtered add-ins get no choice; a disabled one keeps its choice but is not delivered.
            Assert.Equal(new[] { "Addin", "AddinC", "AddinD", "ExtraShown", "Shown" }, ReadCache(programData).Subscription.Keys.OrderBy(it => it));
        }

        [Fact]
        public void APickInTheShareNoChoiceCoversDeliversThatAddinOnly()
        {
            var programData = TestMachine.NewProgramData();
            // AddinHalf offers only a 50% share and its saved pick is null. The test expects that
            // null pick to be kept on save and the add-in not to be delivered.
            WriteCache(programData, new VantageConfigCache
            {
                Cache = Config(Addin("AddinA", "1.0:100") + Addin("AddinHalf", "1.0:50"), ""),
                Subscription = new Dictionary<string, string> { ["AddinA"] = "1.0", ["AddinHalf"] = null },
            });

            Assert.Equal("AddinA=1.0 |  |  | ", RunService());
            Assert.Null(ReadCache(programData).Subscription["AddinHalf"]);
        }

        [Fact]
        public void NullChoiceListsKeepTheStoredPickAndDeliverNothing()
        {
            var components = new Dictionary<string, AbRollOutComponent>
            {
                ["Evritra Vantage Service"] = new AbRollOutComponent { Name = "Evritra Vantage Service" },
                ["AddinNone"] = new AbRollOutComponent { Name = "AddinNone" },
            };
            var picks = new Dictionary<string, string> { ["Evritra Vantage Service"] = "1.0", ["AddinNone"] = "1.0" };
            // The same dictionary is passed as both the new and the old config, so no split has
            // changed and only the absent Choices lists matter.
            components.UpdateRoll(components, picks);
            Assert.Equal(new[] { "1.0", "1.0" }, picks.Values);
            // Neither the service entry nor AddinNone lists any choice, so there is nothing to
            // look up and both lookups are expected to yield null.
            Assert.Null(components.GetService("1.0"));
            Assert.Null(components.GetAddin("AddinNone", "1.0"));

            var settings = new Dictionary<string, Setting> { ["Empty"] = new Setting { Key = "Empty" } };
            var values = new Dictionary<string, string> { ["Empty"] = "x" };
            // A setting with no Choices leaves the stored value "x" as it was.
            settings.UpdateRoll(settings, values);
            Assert.Equal("x", values["Empty"]);
        }

        [Fact]
        public void ChangedSplitKeepsAPickWhoseShareGrewOrStayed()
        {
            // Grown's 1.0 share rises from 10 to 11 and Same's stays at 10, while 1.2 takes up the
            // rest; both stored 1.0 picks are expected to stand.
            var oldConfig = VantageConfig.FromXml(Config(Addin("Grown", "1.0:10 1.1:10") + Addin("Same", "1.0:10 1.1:10"), "")).GetSubscription();
            var newConfig = VantageConfig.FromXml(Config(Addin("Grown", "1.0:11 1.1:10 1.2:79") + Addin("Same", "1.0:10 1.1:10 1.2:80"), "")).GetSubscription();
            var choices = new Dictionary<string, string> { ["Grown"] = "1.0", ["Same"] = "1.0" };

            newConfig.UpdateRoll(oldConfig, choices);

            Assert.Equal("1.0", choices["Grown"]);
            Assert.Equal("1.0", choices["Same"]);
        }
    }
}
