// Stand-in for the Windows Runtime API Windows.System.UserProfile.GlobalizationPreferences, which
// exists only on Windows. Not the real API: it reads the preferred languages from the LANGUAGE
// environment variable ("de_DE:en" gives "de-DE", "en").
using System;
using System.Collections.Generic;
using System.Linq;

namespace Windows.System.UserProfile
{
    public static class GlobalizationPreferences
    {
        /// <summary>
        /// The user's preferred languages as BCP-47 tags, most preferred first.
        /// </summary>
        public static IReadOnlyList<string> Languages =>
            (Environment.GetEnvironmentVariable("LANGUAGE") ?? "")
            .Split(new[] { ':' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(language => language.Replace('_', '-'))
            .ToList();
    }
}
