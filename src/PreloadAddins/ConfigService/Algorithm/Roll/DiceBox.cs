/*
 * Performs draws on Dice using one shared Random and logs each result. It also decides whether a
 * pick whose share shrank has to be given up.
 */
using System;
using Evritra.VantageService.Utilities;
using LogUtil = Evritra.VantageService.Utilities.LogUtil;

namespace PreloadAddins.ConfigService.Algorithm.Roll
{
    public static class DiceBox
    {
        private const string Na = "N/A";
        // One Random for every draw: time-seeded ones made close together would give the same
        // values.
        private static readonly Random Randomizer = new Random();

        public static string Roll(Dice dice)
        {
            var r = Randomizer.Next(dice.TotalAmount);
            var result = dice.ChoiceArray[r];
            LogUtil.Logger.Info($"Roll Result for {dice} is {result}");
            return result;
        }

        /// <summary>
        /// Example: old 50, new 30 fills 30 of 50 slots with the N/A marker, so it returns true
        /// (give up the pick) with chance 20/50. A share that did not shrink always returns false.
        /// </summary>
        public static bool ShouldIUpdate(int oldPercentage, int newPercentage)
        {
            if (newPercentage >= oldPercentage)
                return false;
            var dice = new Dice(oldPercentage);
            dice.AddChoice(Na, newPercentage);
            var r = Randomizer.Next(dice.TotalAmount);
            return !string.Equals(dice.ChoiceArray[r], Na);
        }
    }
}
