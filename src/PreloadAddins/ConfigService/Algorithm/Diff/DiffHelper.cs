/*
 * Compares configuration maps in two ways. GetGeneralDiff sorts named entries into inserted,
 * removed and modified, finding changes by comparing XML serializations, and reconciles the result
 * against the keys that already hold a stored pick. GetChoiceDiff sorts version choices by how
 * their Percent moved. Both return an empty result when the new map is null and treat a null old
 * map as everything inserted.
 */
using System.Collections.Generic;
using System.Linq;
using Evritra.VantageService.Utilities.SerializeUtil;
using PreloadAddins.ConfigService.Entity;

namespace PreloadAddins.ConfigService.Algorithm.Diff
{
    public static class DiffHelper
    {
        /// <summary>
        /// currentKeys are the keys the caller already holds a pick for. Passing them makes the
        /// result line up with the stored picks as well as with the old config.
        /// </summary>
        public static GeneralDiff GetGeneralDiff<T>(
            this Dictionary<string, T> newConfig,
            Dictionary<string, T> oldConfig, string[] currentKeys = null)
        {
            if (newConfig == null)
                return new GeneralDiff();
            if (oldConfig == null)
            {
                var allInserted = new GeneralDiff();
                allInserted.Inserted.AddRange(newConfig.Keys.ToList());
                if (currentKeys != null)
                    allInserted.Removed.AddRange(currentKeys.Where(key => !newConfig.ContainsKey(key)));
                return allInserted;
            }
            var result = new GeneralDiff();
            foreach (var oldKV in oldConfig)
                if (!newConfig.ContainsKey(oldKV.Key))
                    result.Removed.Add(oldKV.Key);
            foreach (var newkv in newConfig)
            {
                if (!oldConfig.ContainsKey(newkv.Key))
                    result.Inserted.Add(newkv.Key);
                else if (newkv.Value.ToXml() != oldConfig[newkv.Key].ToXml())
                    result.Modified.Add(newkv.Key);
            }

            // A stored pick whose key left the new config is removed. A new-config key with no
            // stored pick is reported as inserted and taken out of Modified, so it gets a fresh
            // draw.
            if (currentKeys != null)
            {
                foreach (var key in currentKeys)
                    if (!newConfig.ContainsKey(key) && !result.Removed.Contains(key))
                        result.Removed.Add(key);
                foreach (var kv in newConfig)
                    if (!currentKeys.Contains(kv.Key) && !result.Inserted.Contains(kv.Key))
                    {
                        // The exact-type check keeps modified Feature entries in Modified even
                        // without a stored flag; FeatureExtensions then reads the missing flag as
                        // false.
                        if (kv.Value.GetType() == typeof(Feature) && result.Modified.Contains(kv.Key))
                            continue;
                        result.Inserted.Add(kv.Key);
                        result.Modified.Remove(kv.Key);
                    }
            }

            return result;
        }

        /// <summary>
        /// Example: old A 50 and B 50, new A 30 and C 70, gives Removed B, Inserted C and Decreased
        /// A.
        /// </summary>
        public static ChoiceDiff GetChoiceDiff<T>(this Dictionary<string, T> newChoices, Dictionary<string,T> oldChoices)
            where T : IRollAble
        {
            if (newChoices == null)
                return new ChoiceDiff();
            if (oldChoices == null)
            {
                var allInserted = new ChoiceDiff();
                allInserted.Inserted.AddRange(newChoices.Keys.ToList());
                return allInserted;
            }
            var result = new ChoiceDiff();
            foreach (var oldkv in oldChoices.Where(item => !newChoices.ContainsKey(item.Key)))
                result.Removed.Add(oldkv.Key);

            foreach (var newkv in newChoices)
            {
                if (!oldChoices.ContainsKey(newkv.Key))
                    result.Inserted.Add(newkv.Key);
                else if (newkv.Value.Percent > oldChoices[newkv.Key].Percent)
                    result.Increased.Add(newkv.Key);
                else if (newkv.Value.Percent < oldChoices[newkv.Key].Percent)
                    result.Decreased.Add(newkv.Key);
                else result.Untouched.Add(newkv.Key);
            }

            return result;
        }

        private static string ToXml<T>(this T t)
        {
            return XmlStringSerializer.Serialize(t);
        }
    }

    public class GeneralDiff
    {
        public List<string> Inserted { get; } = new List<string>();
        public List<string> Removed { get; } = new List<string>();
        public List<string> Modified { get; } = new List<string>();
    }
}
