/*
 * Keeps one version pick per rollout component stable across config refreshes and turns those
 * picks into delivery records. UpdateRoll diffs the new and old component maps and edits the
 * caller's name-to-version map in place. It drops picks for removed components, draws picks for
 * inserted ones and redraws picks for modified ones through Roll. It then makes a second pass that
 * drops picks with no component and redraws any pick IsValidChoice rejects. GetService and
 * GetAddin later look up the stored version in the subscription map to build an UpdateComponent or
 * AddinManifest.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Evritra.VantageService.Utilities.Addin;
using PreloadAddins.ADPolicy;
using PreloadAddins.ConfigService.Algorithm.Diff;
using PreloadAddins.ConfigService.Algorithm.Roll;
using PreloadAddins.ConfigService.Entity;

namespace PreloadAddins.ConfigService.Algorithm
{
    public static class AbComponentExtensions
    {
        /// <summary>
        /// Keys the component's choices by Version, so a repeated version keeps its last entry; a
        /// null component or a null choice list gives null.
        /// </summary>
        public static Dictionary<string, VersionChoice> GetVersionChoices(this AbRollOutComponent component)
        {
            if (component?.Choices == null)
                return null;
            var result = new Dictionary<string, VersionChoice>();
            foreach (var vc in component.Choices)
                result[vc.Version] = vc;

            return result;
        }

        /// <summary>
        /// Every key in diff.Modified already has a stored pick, because GetGeneralDiff moves keys
        /// missing from the current picks into Inserted; that is why choices[modified] can be read
        /// here.
        /// </summary>
        public static void UpdateRoll(
            this Dictionary<string, AbRollOutComponent> newVal,
            Dictionary<string, AbRollOutComponent> oldVal,
            Dictionary<string, string> choices)
        {
            var diff = DiffHelper.GetGeneralDiff(newVal, oldVal, choices.Keys.ToArray());
            foreach (var remove in diff.Removed)
                choices.Remove(remove);

            foreach (var insert in diff.Inserted)
                choices[insert] = Roll(newVal[insert]);

            foreach (var modified in diff.Modified)
                choices[modified] = Roll(newVal[modified], oldVal[modified], choices[modified]);

            // The keys are collected first because the dictionary cannot be changed while its Keys
            // are being enumerated.
            var removedComponents = new List<string>();
            var outOfRangeComponents = new List<string>();
            foreach (var k in choices.Keys)
            {
                if (!newVal.Keys.Contains(k))
                {
                    removedComponents.Add(k);
                    continue;
                }

                var choice = newVal[k].Choices;
                // A null pick is valid while the listed shares add up to less than 100. For
                // example, shares 50 and 30 leave 20, so null counts as the uncovered share.
                if (!IsValidChoice(choices[k], choice))
                    outOfRangeComponents.Add(k);
            }

            foreach (var removedComponent in removedComponents)
                choices.Remove(removedComponent);

            // The redraw passes no old component, so it is a fresh draw over all 100 slots.
            foreach (var outOfRange in outOfRangeComponents)
                choices[outOfRange] = Roll(newVal[outOfRange]);
        }

        public static UpdateComponent GetService(this Dictionary<string, AbRollOutComponent> subscriptions, string chosenVersion)
        {
            if (subscriptions == null)
                return null;
            if (!subscriptions.TryGetValue("Evritra Vantage Service", out var rollOutComponent))
                return null;
            // A null pick fell in the share no choice covers, so no service is delivered.
            if (chosenVersion == null) return null;
            var choices = rollOutComponent.GetVersionChoices();
            // A null or empty choice list gives no service.
            if (!choices?.Any() ?? true) return null;
            // A stored version that is no longer listed falls back to the first entry the
            // dictionary enumerates.
            if (!choices.TryGetValue(chosenVersion, out var versionChoice))
                versionChoice = choices.First().Value;
            return new UpdateComponent
            {
                Name = "Evritra Vantage Service",
                File = versionChoice.File,
                Hash = versionChoice.Hash,
                Version = versionChoice.Version
            };
        }

        /// <summary>
        /// Checks in this order: whether the add-in is subscribed, whether policy disables it, then
        /// which version was picked. RunAs and IsRollback come from the component, not from the
        /// chosen version.
        /// </summary>
        public static AddinManifest GetAddin(this Dictionary<string, AbRollOutComponent> subscriptions, string name,
            string chosenVersion)
        {
            if (subscriptions == null || name == null)
                return null;
            if (!subscriptions.TryGetValue(name, out var component))
                return null;
            if (AddinIsDisabled(name))
                return null;
            // A null pick fell in the share no choice covers, so the add-in is not delivered.
            if (chosenVersion == null) return null;
            var choices = component.GetVersionChoices();
            if (!choices?.Any() ?? true) return null;
            if (!choices.TryGetValue(chosenVersion, out var versionChoice))
                versionChoice = choices.First().Value;

            return new AddinManifest
            {
                Name = name,
                File = versionChoice.File,
                Hash = versionChoice.Hash,
                ManifestHash = versionChoice.ManifestHash,
                Version = versionChoice.Version,
                RunAs = component.RunAs,
                IsRollback = component.IsRollback
            };
        }

        private static bool AddinIsDisabled(string name)
        {
            var setting = PolicyAgent.GetSetting("disabledAddins");

            // The setting lists names separated by commas, semicolons or spaces; a name matches only
            // a whole listed name.
            return setting != null && setting.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries).Contains(name);
        }


        /// <summary>
        /// Example: old shares A 50 and B 50, new A 30 and B 70. A previous pick of B has grown and
        /// is kept. A previous pick of A has shrunk and is kept with chance 30/50; otherwise ReRoll
        /// draws among the grown or new choices.
        /// </summary>
        private static string Roll(this AbRollOutComponent component, AbRollOutComponent oldComponent = null,
            string previousResult = null)
        {
            var choices = component.GetVersionChoices();
            if (!choices?.Any() ?? true)
                return null;
            var oldChoices = oldComponent.GetVersionChoices();
            if (!oldChoices?.Any() ?? true)
            {
                return choices.NewRoll();
            }

            var diff = DiffHelper.GetChoiceDiff(choices, oldChoices);
            // A null previous pick matches none of these lists and goes on to ReRoll.
            if (diff.Increased.Contains(previousResult))
                return previousResult;
            if (diff.Untouched.Contains(previousResult))
                return previousResult;
            if (previousResult != null && diff.Decreased.Contains(previousResult) &&
                !DiceBox.ShouldIUpdate(oldChoices[previousResult].Percent, choices[previousResult].Percent))
                return previousResult;


            return choices.ReRoll(oldChoices);
        }

        /// <summary>
        /// Only the choices listed before the pick are subtracted, so order matters. With shares
        /// 100 and 0, picking the second leaves 0 and is invalid.
        /// </summary>
        private static bool IsValidChoice(string currentChoice, List<VersionChoice> validChoices)
        {
            // Example: with shares 60 and 40, a pick of the second choice leaves 40 and is valid;
            // an unknown pick subtracts everything, leaving 0, and is invalid.
            // A null list counts as an empty one.
            var rest = 100; //部署百分比
            foreach (var choice in validChoices ?? new List<VersionChoice>())
            {
                if (choice.Version == currentChoice)
                    break;
                rest -= choice.Percent;
            }

            return rest > 0;
        }
    }
}
