/*
 * Pure helpers that turn configured police counts, a pressure value and live totals into bounded
 * targets for officer replacement, patrols, waves, outside officers and reinforcements, with no
 * shared state or call order.
 */
using System;

namespace ScheduleIDifficultyOverhaul;

internal static class PolicePolicy
{
    internal static bool CanReplace(
        float elapsed,
        float delay,
        bool raidMember,
        float playerDistance,
        bool visible,
        bool forced)
    {
        // Raid members, visible officers and those at a non-finite distance or closer than 25
        // units are never replaced; forced only skips the delay.
        if (raidMember || visible || !float.IsFinite(playerDistance) || playerDistance < 25f)
            return false;

        return forced ||
               elapsed >= DifficultyPolicy.Finite(delay, 30f, 5f, 3600f);
    }

    /// <summary>
    /// Zero or negative config disables patrols; otherwise configured 5 plus a pressure bonus of 4
    /// against native total 7 gives min(7, 9) = 7.
    /// </summary>
    internal static int PatrolGoal(int configured, float pressure, int nativeTotal) =>
        configured <= 0
            ? 0
            : Math.Min(
                Math.Max(nativeTotal, 0),
                Math.Clamp(configured, 1, 40) +
                (int)(DifficultyPolicy.Finite(pressure, 0f, 0f, 1f) * 4f));

    internal static int WaveSize(int configured, int nativeTotal) =>
        Math.Min(Math.Clamp(configured, 1, 40), Math.Max(nativeTotal, 0));

    internal static int PopulationGoal(int configured) =>
        Math.Clamp(configured, PolicePopulationPolicy.MinimumPopulation, PolicePopulationPolicy.MaximumPopulation);

    internal static int OutsideGoal(int low, int high, float pressure, int total)
    {
        // Eight officers are held back, so a total of 8 or less yields goal 0.
        int capacity = Math.Max(0, total - 8);
        low = Math.Clamp(low, 0, capacity);
        high = Math.Clamp(high, low, capacity);
        return (int)Math.Round(low + (high - low) * DifficultyPolicy.Finite(pressure, 0f, 0f, 1f));
    }

    /// <summary>
    /// Outside officers not owned as patrols count first: goal 6, 5 outside, 2 owned leaves 6 - 3 =
    /// 3.
    /// </summary>
    internal static int AdditionalPatrolGoal(int outsideGoal, int allOutside, int ownedPatrols) =>
        Math.Max(0, outsideGoal - Math.Max(0, allOutside - Math.Max(0, ownedPatrols)));

    internal static int ReinforcementGoal(int configured, float pressure, int total) =>
        Math.Min(
            Math.Clamp(configured, 1, 16) + (int)(4f * DifficultyPolicy.Finite(pressure, 0f, 0f, 1f)),
            Math.Max(0, total));
}
