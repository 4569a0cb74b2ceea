/*
 * Keeps an on/off flag per feature across config refreshes, so a device stays in its group while
 * the rollout percent moves. UpdateRoll diffs the feature maps, drops removed features, draws new
 * ones with Percent chance of true and redraws modified ones relative to their old Percent. It
 * then redraws any flag that contradicts a 0 or 100 percent setting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PreloadAddins.ConfigService.Algorithm.Diff;
using PreloadAddins.ConfigService.Algorithm.Roll;
using PreloadAddins.ConfigService.Entity;

namespace PreloadAddins.ConfigService.Algorithm
{
    public static class FeatureExtensions
    {
        private const string FeatureOn = "true";

        public static void UpdateRoll(this Dictionary<string, Feature> newVal, Dictionary<string, Feature> oldVal, Dictionary<string, bool> features)
        {
            var diff = DiffHelper.GetGeneralDiff(newVal, oldVal, features.Keys.ToArray());
            foreach (var remove in diff.Removed)
                features.Remove(remove);

            foreach (var insert in diff.Inserted)
                features[insert] = Roll(newVal[insert]);

            foreach (var modified in diff.Modified)
            {
                // A modified feature can lack a stored flag; TryGetValue then yields false, so it
                // is treated as off.
                features.TryGetValue(modified, out var previousResult);
                features[modified] = Roll(newVal[modified], oldVal[modified], previousResult);
            }                

            var removedFeatures = new List<string>();
            var outOfRangeFeatures = new List<string>();
            foreach (var k in features.Keys)
            {
                if (!newVal.Keys.Contains(k))
                {
                    removedFeatures.Add(k);
                    continue;
                }

                // An on flag at 0 percent or an off flag at 100 percent cannot match the setting,
                // so it is drawn again.
                if ((features[k] && newVal[k].Percent <= 0) || (!features[k] && newVal[k].Percent >= 100))
                    outOfRangeFeatures.Add(k);
            }

            foreach (var removedFeature in removedFeatures)
                features.Remove(removedFeature);

            foreach (var outOfRange in outOfRangeFeatures)
                features[outOfRange] = Roll(newVal[outOfRange]);
        }

        /// <summary>
        /// Fills Percent of 100 slots with "true"; a share above 100 is capped by the dice size.
        /// </summary>
        private static bool Roll(this Feature feature)
        {
            var result = new Dice(100);
            result.AddChoice(FeatureOn, feature.Percent);
            return string.Equals(DiceBox.Roll(result), FeatureOn, StringComparison.Ordinal);
        }

        /// <summary>
        /// Example: off at 20, now 50 gives a dice of 80 with 30 on-slots, so the off devices turn
        /// on with chance 30/80 and overall 50 percent end up on. On at 50, now 30 stays on with
        /// chance 30/50.
        /// </summary>
        private static bool Roll(this Feature feature, Feature old, bool chosen)
        {
            if (chosen)
            {
                if (feature.Percent > old.Percent)
                    return true;
                return !DiceBox.ShouldIUpdate(old.Percent, feature.Percent);
            }

            if (feature.Percent < old.Percent)
                return false;
            var result = new Dice(100 - old.Percent);
            result.AddChoice(FeatureOn, feature.Percent - old.Percent);
            return string.Equals(DiceBox.Roll(result), FeatureOn, StringComparison.Ordinal);
        }
    }
}
