/*
 * Models a draw as a fixed array of slots, each holding a choice name or null. A uniform pick over
 * the slots gives each choice a chance of its slot count over TotalAmount, and empty slots draw as
 * null.
 */
using System.Collections.Generic;
using System.Text;

namespace PreloadAddins.ConfigService.Algorithm.Roll
{
    public class Dice
    {
        private readonly Dictionary<string, int> _versionMap = new Dictionary<string, int>();

        public Dice(int totalAmount)
        {
            TotalAmount = totalAmount;
            ChoiceArray = new string[totalAmount];
        }

        public string[] ChoiceArray { get; }
        public int TotalAmount { get; }

        /// <summary>
        /// Fills the earliest empty slots. An amount larger than the remaining slots is capped,
        /// zero or a negative amount adds nothing, and repeated calls for one choice add up.
        /// </summary>
        public void AddChoice(string choice, int amount)
        {
            var amountAssigned = 0;
            for (var i = 0; (amountAssigned < amount) && (i < TotalAmount); i++)
            {
                if (ChoiceArray[i] != null) continue;
                ChoiceArray[i] = choice;
                amountAssigned++;
            }

            if (_versionMap.ContainsKey(choice)) _versionMap[choice] += amountAssigned;
            else _versionMap[choice] = amountAssigned;
        }

        /// <summary>
        /// Prints slot counts with a percent sign; they are true percentages only when TotalAmount
        /// is 100.
        /// </summary>
        public override string ToString()
        {
            var displayString = new StringBuilder();
            foreach (var data in _versionMap)
                displayString.Append($"{data.Key}:{data.Value}%;");
            return displayString.ToString();
        }
    }
}
