/*
 * Rules for raid outcome, target eligibility, randomized interval and property lookup, working
 * only on plain values.
 */
using System;

namespace ScheduleIDifficultyOverhaul;

/// <summary>
/// Pure combat and seizure rules, separated from native scene access.
/// </summary>
internal static class RaidPolicy
{
    /// <summary>
    /// Cancellation is checked first, then a full kill count; e.g. squad 4, kills 3, deadline
    /// reached gives Failed.
    /// </summary>
    internal static RaidOutcome Evaluate(int initialSquadSize, int confirmedKills,
        int unavailableMembers, bool deadlineReached)
    {
        if (initialSquadSize <= 0 || unavailableMembers > 0)
        {
            return RaidOutcome.Cancelled;
        }
        if (confirmedKills >= initialSquadSize)
        {
            return RaidOutcome.Repelled;
        }
        return !deadlineReached ? RaidOutcome.Continuing : RaidOutcome.Failed;
    }

    internal static bool CanConfiscate(bool authority, bool propertyOwned, RaidOutcome outcome) =>
        authority && propertyOwned && outcome == RaidOutcome.Failed;

    internal static bool CanTargetProperty(bool owned, bool business, bool loaded) =>
        owned && !business && loaded;

    /// <summary>
    /// Minimum is clamped to 30–86400 (non-finite gives 900), maximum to low–86400 (non-finite
    /// gives at least 1500), and the sample to 0–1; e.g. 600, 1200, 0.5 gives 900.
    /// </summary>
    internal static float Interval(float minimum, float maximum, float unitSample)
    {
        float low = float.IsFinite(minimum) ? Math.Clamp(minimum, 30f, 86400f) : 900f;
        float high = float.IsFinite(maximum) ? Math.Clamp(maximum, low, 86400f) : Math.Max(low, 1500f);
        return low + (high - low) * Math.Clamp(unitSample, 0f, 1f);
    }

    /// <summary>
    /// Lower rank is a better match: exact code, exact name, code containing, name containing; a
    /// blank query or no match gives -1. The query is trimmed and case is ignored.
    /// </summary>
    internal static int PropertyMatchRank(string query, string code, string name)
    {
        if (string.IsNullOrWhiteSpace(query))
        {
            return -1;
        }
        query = query.Trim();
        if (string.Equals(code, query, StringComparison.OrdinalIgnoreCase))
        {
            return 0;
        }
        if (string.Equals(name, query, StringComparison.OrdinalIgnoreCase))
        {
            return 1;
        }
        if (code?.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return 2;
        }
        if (name?.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return 3;
        }
        return -1;
    }
}
