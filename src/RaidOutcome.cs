namespace ScheduleIDifficultyOverhaul;

/// <summary>
/// Only Failed lets a raid confiscate; Continuing means the defense timer is still running.
/// </summary>
internal enum RaidOutcome { Continuing, Repelled, Cancelled, Failed }
