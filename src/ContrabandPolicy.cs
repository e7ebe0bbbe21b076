/*
 * Decides whether an item is seized. Any non-Standard kind and three named item ids always are;
 * otherwise only items with legal status of 1 or more in categories 0, 2 or 9 are seized.
 */
using System;

namespace ScheduleIDifficultyOverhaul;

internal static class ContrabandPolicy
{
    internal static bool ShouldSeize(
        ContrabandKind kind,
        int legalStatus,
        int category,
        string itemId)
    {
        if (kind != ContrabandKind.Standard) return true;
        if (string.Equals(itemId, "cocaleaf", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(itemId, "cocainebase", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(itemId, "liquidmeth", StringComparison.OrdinalIgnoreCase))
            return true;
        // For example, legalStatus 0 in category 2 is kept, while legalStatus 1 in category 2 is
        // seized.
        if (legalStatus < 1) return false;
        return category is 0 or 2 or 9;
    }
}
