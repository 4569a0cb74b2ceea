/*
 * Applies the component rolling scheme to settings, where each stored pick is a setting value
 * instead of a version. GetSettingChoices keys a setting's choices by Value. UpdateRoll diffs the
 * setting maps, drops, draws and redraws picks, then sweeps out picks with no setting or out of
 * range. Roll keeps a previous value whose share grew or stayed the same, or shrank but survived
 * ShouldIUpdate, and otherwise calls ReRoll.
 */
using System.Collections.Generic;
using System.Linq;
using PreloadAddins.ConfigService.Algorithm.Diff;
using PreloadAddins.ConfigService.Algorithm.Roll;
using PreloadAddins.ConfigService.Entity;

namespace PreloadAddins.ConfigService.Algorithm
{
    public static class SettingExtensions
    {
        /// <summary>
        /// A repeated value keeps its last entry; a null setting or a null choice list gives null.
        /// </summary>
        public static Dictionary<string, SettingValue> GetSettingChoices(this Setting setting)
        {
            if (setting?.Choices == null)
                return null;
            var result = new Dictionary<string, SettingValue>();
            foreach (var sv in setting.Choices) 
                result[sv.Value] = sv;
            return result;
        }

        /// <summary>
        /// The caller's key-to-value map is changed in place. Modified keys always hold a stored
        /// pick, because un-picked keys are moved to Inserted.
        /// </summary>
        public static void UpdateRoll(this Dictionary<string, Setting> newVal, Dictionary<string, Setting> oldVal,
            Dictionary<string, string> choices)
        {
            var diff = DiffHelper.GetGeneralDiff(newVal, oldVal, choices.Keys.ToArray());
            foreach (var remove in diff.Removed)
                choices.Remove(remove);

            foreach (var insert in diff.Inserted)
                choices[insert] = Roll(newVal[insert]);

            foreach (var modified in diff.Modified)
                choices[modified] = Roll(newVal[modified], oldVal[modified], choices[modified]);

            var removedSettings = new List<string>();
            var outOfRangeSettings = new List<string>();
            // Keys are gathered first because the dictionary cannot be changed while it is
            // enumerated.
            foreach (var k in choices.Keys)
            {
                if (!newVal.Keys.Contains(k))
                {
                    removedSettings.Add(k);
                    continue;
                }

                var choice = newVal[k].Choices;
                if (!IsValidChoice(choices[k], choice))
                    outOfRangeSettings.Add(k);
            }

            foreach (var removedSetting in removedSettings)
                choices.Remove(removedSetting);

            foreach (var outOfRange in outOfRangeSettings)
                choices[outOfRange] = Roll(newVal[outOfRange]);
        }

        /// <summary>
        /// Example: shares A 70 and B 30. A pick of B leaves 30 and is valid, while an unknown pick
        /// leaves 0 and is invalid. A null pick with shares totalling 80 leaves 20 and is valid.
        /// </summary>
        private static bool IsValidChoice(string currentChoice, List<SettingValue> validChoices)
        {
            // A null list counts as an empty one.
            var rest = 100; //部署百分比
            foreach (var choice in validChoices ?? new List<SettingValue>())
            {
                if (choice.Value == currentChoice)
                    break;
                rest -= choice.Percent;
            }

            return rest > 0;
        }

        private static string Roll(this Setting setting, Setting oldSetting = null,
            string previousResult = null)
        {
            var choices = setting.GetSettingChoices();
            if (!choices?.Any() ?? true)
                return null;

            var oldChoices = oldSetting.GetSettingChoices();
            // Without old choices there is no earlier split to compare against, so the draw covers
            // all 100 slots.
            if (!oldChoices?.Any() ?? true)
                return choices.NewRoll();

            var diff = DiffHelper.GetChoiceDiff(choices, oldChoices);
            if (diff.Increased.Contains(previousResult))
                return previousResult;
            if (diff.Untouched.Contains(previousResult))
                return previousResult;
            if (previousResult != null && diff.Decreased.Contains(previousResult) &&
                !DiceBox.ShouldIUpdate(oldChoices[previousResult].Percent, choices[previousResult].Percent))
                return previousResult;

            // Reached when there is no previous value, the previous value was dropped, or it lost
            // the ShouldIUpdate draw.
            return choices.ReRoll(oldChoices);
        }
    }
}
