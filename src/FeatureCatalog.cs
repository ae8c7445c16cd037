/*
 * Keeps fixed lists of editor event names with ordinal, case-sensitive lookups for them. Both
 * lists share four names; TileDimensions appears only in the hidden-category list, and it is the
 * only name IsDlcGatedProEvent matches. All three checks return false for null.
 */
using System;
using System.Collections.Generic;

namespace ADOFAI.HiddenEditorFeatures
{
    internal static class FeatureCatalog
    {
        internal const string AddParticleEvent = "AddParticle";

        internal static readonly IReadOnlyList<string> SafeProEventNames = new[]
        {
            "Multitap", "KillPlayer", "SetFloorIcon", "AddComponent"
        };

        internal static readonly IReadOnlyList<string> HiddenCategoryEventNames = new[]
        {
            "Multitap", "KillPlayer", "SetFloorIcon", "TileDimensions", "AddComponent"
        };

        /// <summary>
        /// The sets are built from the public lists above, so editing a list changes both the
        /// exposed names and the lookup results; StringComparer.Ordinal means "killplayer" would
        /// not match.
        /// </summary>
        private static readonly HashSet<string> SafeProEvents =
            new HashSet<string>(SafeProEventNames, StringComparer.Ordinal);
        private static readonly HashSet<string> HiddenCategoryEvents =
            new HashSet<string>(HiddenCategoryEventNames, StringComparer.Ordinal);

        internal static bool IsSafeProEvent(string eventName)
        {
            return eventName != null && SafeProEvents.Contains(eventName);
        }

        internal static bool IsDlcGatedProEvent(string eventName)
        {
            return string.Equals(eventName, "TileDimensions", StringComparison.Ordinal);
        }

        internal static bool IsHiddenCategoryEvent(string eventName)
        {
            return eventName != null && HiddenCategoryEvents.Contains(eventName);
        }
    }
}
