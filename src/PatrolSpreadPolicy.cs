/*
 * Ranks patrol placements and phases with strict ordered comparisons, and rounds officer requests
 * down to whole pairs.
 */
using System;

namespace ScheduleIDifficultyOverhaul;

/// <summary>Value object that orders source-route placements before route-count changes and then spacing.</summary>
internal readonly record struct PatrolPlacement(
    int SourceGroups,
    int RouteGroups,
    bool Compact,
    float ClearanceSquared);

/// <summary>Pure helpers keep patrol rebalance bounded and reserve visibly demanded adjacent pairs.</summary>
internal static class PatrolSpreadPolicy
{
    internal const int PairSize = 2;
    internal const int MaximumCompactRoutes = 24;
    internal const int RouteBuildBudget = 2;

    /// <summary>
    /// Integer division truncates to an even count: 5 gives 4, and negative requests give 0.
    /// </summary>
    internal static int PairedOfficerGoal(int requested) => Math.Max(0, requested) / PairSize * PairSize;

    /// <summary>
    /// True only when the candidate strictly wins: fewer source groups first, then fewer route
    /// groups, then compactness, then wider clearance; full ties keep the current placement.
    /// </summary>
    internal static bool Better(PatrolPlacement candidate, PatrolPlacement current)
    {
        if (candidate.SourceGroups != current.SourceGroups) return candidate.SourceGroups < current.SourceGroups;
        if (candidate.RouteGroups != current.RouteGroups) return candidate.RouteGroups < current.RouteGroups;
        if (candidate.Compact != current.Compact) return candidate.Compact;
        return FiniteDistance(candidate.ClearanceSquared) > FiniteDistance(current.ClearanceSquared);
    }

    /// <summary>
    /// NaN, infinities and negatives all become 0, so none of them beats a real clearance.
    /// </summary>
    internal static float FiniteDistance(float value) => float.IsFinite(value) ? Math.Max(0f, value) : 0f;

    internal static bool BetterPhase(bool reserved, float clearance, bool currentReserved, float currentClearance)
    {
        // An unreserved phase beats a reserved one whatever the clearance.
        if (reserved != currentReserved) return !reserved;
        return FiniteDistance(clearance) > FiniteDistance(currentClearance);
    }
}
