/*
 * Holds the outcome of comparing two version-keyed choice maps: keys added, dropped, or whose
 * share grew, shrank or stayed equal.
 */
using System.Collections.Generic;

namespace PreloadAddins.ConfigService.Algorithm.Diff
{
    public class ChoiceDiff
    {
        public List<string> Inserted { get; } = new List<string>();
        public List<string> Removed { get; } = new List<string>();
        public List<string> Increased { get; } = new List<string>();
        public List<string> Decreased { get; } = new List<string>();

        public List<string> Untouched { get; } = new List<string>();
    }
}
