/*
 * Lists the command kinds; Error comes first, so it is the default value.
 */
namespace ScheduleIDifficultyOverhaul;

internal enum CommandKind { Error, Help, Status, Police, Raid, Gang, Cancel }
