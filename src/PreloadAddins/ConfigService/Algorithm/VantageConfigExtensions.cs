/*
 * Builds name-keyed maps of the applicable entries in a VantageConfig and supplies the two draw
 * functions the rolling code shares. Each getter keeps only entries whose Applicable check passes,
 * and a later entry with the same name replaces an earlier one. NewRoll draws over 100 slots in
 * proportion to each choice's share. ReRoll draws only over the share left unassigned or freed
 * since the old config.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PreloadAddins.ConfigService.Algorithm.Diff;
using PreloadAddins.ConfigService.Algorithm.Roll;
using PreloadAddins.ConfigService.Entity;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.DeviceInformation;
using LogUtil = Evritra.VantageService.Utilities.LogUtil;

namespace PreloadAddins.ConfigService.Algorithm
{
    public static class VantageConfigExtensions
    {
        /// <summary>
        /// Services and add-ins share one map, so an add-in with a service's name replaces it.
        /// Add-ins also receive the registry filter for their name.
        /// </summary>
        public static Dictionary<string, AbRollOutComponent> GetSubscription(this VantageConfig config)
        {
            if (config?.Subscription == null)
                return null;
            var result = new Dictionary<string, AbRollOutComponent>();
            if (config.Subscription.Services != null)
                foreach (var component in config.Subscription.Services.Where(item => item.Applicable()))
                    result[component.Name] = component;
            if (config.Subscription.Addins != null)
                foreach (var addin in config.Subscription.Addins.Where(item => item.Applicable(GetAddinExtraFilter(item.Name))))
                    result[addin.Name] = addin;
            return result;
        }

        /// <summary>
        /// Entries and sub-apps share one map; a sub-app with an entry's name replaces that entry.
        /// </summary>
        public static Dictionary<string, AbRollOutComponent> GetFrontEnd(this VantageConfig config)
        {
            if (config?.FrontEnd == null)
                return null;
            var result = new Dictionary<string, AbRollOutComponent>();
            if (config.FrontEnd.Entries != null)
                foreach (var entry in config.FrontEnd.Entries.Where(item => item.Applicable()))
                    result[entry.Name] = entry;

            if (config.FrontEnd.SubApps != null)
                foreach (var item in config.FrontEnd.SubApps.Where(item => item.Applicable()))
                    result[item.Name] = item;

            return result;
        }

        public static Dictionary<string, Feature> GetFeatures(this VantageConfig config)
        {
            if (config?.Features == null)
                return null;
            var result = new Dictionary<string, Feature>();
            foreach (var feature in config.Features.Where(feature => feature.Applicable()))
                result[feature.Name] = feature;
            return result;
        }
        /// <summary>
        /// Settings are keyed by Key rather than by Name.
        /// </summary>
        public static Dictionary<string, Setting> GetSettings(this VantageConfig config)
        {
            if (config?.Settings == null)
                return null;
            var result = new Dictionary<string, Setting>();
            foreach (var setting in config.Settings.Where(item => item.Applicable()))
                result[setting.Key] = setting;
            return result;
        }

        /// <summary>
        /// Any exception while reading the registry is logged and gives null, so the add-in is
        /// checked with no extra filter.
        /// </summary>
        internal static string GetAddinExtraFilter(string addinName)
        {
            try
            {
                return Device.Registry.QueryValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Evritra\\VantageService\\AddinFilters",
                    addinName, false);
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn($"Exception while GetAddinExtraFilter({addinName}). ErrMsg: {e.Message}");
            }
            return null;
        }

        /// <summary>
        /// Example: old A 60 and B 20, new A 40, B 30 and C 10. The dice total is 20 unassigned
        /// plus 20 freed from A, which is 40, with 10 slots each for B and C. So B and C each come
        /// with chance 1/4 and null with chance 1/2.
        /// </summary>
        internal static string ReRoll<T>(this Dictionary<string, T> newChoices, Dictionary<string, T> oldChoices)
            where T : IRollAble
        {
            var diff = DiffHelper.GetChoiceDiff(newChoices, oldChoices);
            var affectedChoices = new Dictionary<string, int>();
            foreach (var add in diff.Inserted)
                affectedChoices[add] = newChoices[add].Percent;
            foreach (var increased in diff.Increased)
                affectedChoices[increased] = newChoices[increased].Percent - oldChoices[increased].Percent;

            // The dice total is the share left unassigned in the old config, plus the shares of
            // removed choices, plus the amounts by which other shares shrank.
            var diceTotal = oldChoices.Values.Aggregate(100, (current, val) => current - val.Percent) +
                            diff.Removed.Sum(removed => oldChoices[removed].Percent) +
                            diff.Decreased.Sum(decreased => oldChoices[decreased].Percent - newChoices[decreased].Percent);

            var dice = new Dice(diceTotal);
            foreach (var choice in affectedChoices)
                dice.AddChoice(choice.Key, choice.Value);

            return DiceBox.Roll(dice);
        }

        /// <summary>
        /// Example: shares 60 and 30 leave 10 empty slots, so the draw returns null with chance 10
        /// in 100.
        /// </summary>
        internal static string NewRoll<T>(this Dictionary<string, T> component) where T : IRollAble
        {
            var result = new Dice(100);
            foreach (var kv in component) 
                result.AddChoice(kv.Key, kv.Value.Percent);
            return DiceBox.Roll(result);
        }
    }
}
