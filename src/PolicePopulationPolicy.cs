/*
 * Clamps a requested police headcount to 30–40 and sizes each creation pass to the remaining gap,
 * capped by a batch budget.
 */
namespace ScheduleIDifficultyOverhaul;

internal static class PolicePopulationPolicy
{
    internal const int MinimumPopulation = 30;
    internal const int MaximumPopulation = 40;
    internal const int CreationBatch = 6;
    internal const int BackgroundCreationBatch = 2;

    internal static int PopulationTarget(int requested) => Math.Clamp(requested, MinimumPopulation, MaximumPopulation);

    internal static int MissingPopulation(int requested, int current) => Math.Max(0, PopulationTarget(requested) - Math.Max(0, current));

    /// <summary>
    /// Example: requested 50, current 33, budget 9. The target is 40 and 7 are missing, but the
    /// budget clamps to 6, so 6 are created. A budget of 0 becomes 1.
    /// </summary>
    internal static int CreateThisPass(int requested, int current, int budget = CreationBatch) =>
        Math.Min(Math.Clamp(budget, 1, CreationBatch), MissingPopulation(requested, current));
}
