namespace ScheduleIDifficultyOverhaul;

/// <summary>
/// Configuration options controlling enemy gang squads.
/// </summary>
internal sealed record GangOptions(
    bool EnableBenzies,
    bool EnableMexican,
    bool EnableColombian,
    float MinIntervalSeconds,
    float MaxIntervalSeconds,
    int SquadSize,
    float DurationSeconds);
