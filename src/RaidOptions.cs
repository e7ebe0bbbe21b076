/*
 * Holds raid settings in an immutable positional record compared by value across all seven fields.
 */
namespace ScheduleIDifficultyOverhaul;

internal sealed record RaidOptions(
    bool Enabled,
    float MinIntervalSeconds,
    float MaxIntervalSeconds,
    float WarningSeconds,
    float DefenseSeconds,
    int SquadSize,
    float GraceSeconds);
