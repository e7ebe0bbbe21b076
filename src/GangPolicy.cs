/*
 * Turns flags gathered elsewhere into yes/no answers about robbing a defeated dealer and about
 * whether the Benzies faction is available; nothing here reads game state.
 */
namespace ScheduleIDifficultyOverhaul;

/// <summary>Pure rules for dealer-loot and optional-faction availability.</summary>
internal readonly record struct DealerDefeatEvidence(
    bool Host,
    bool SinglePlayer,
    bool Recruited,
    bool EncounterActive,
    bool TargetMatches,
    bool OwnedAttacker,
    bool WasConscious,
    bool CanBeDefeated,
    bool AlreadyApplied);

internal static class GangPolicy
{
    /// <summary>
    /// All eight positive flags must be true and AlreadyApplied false, so a single false flag, such
    /// as a multiplayer session, blocks the robbery.
    /// </summary>
    internal static bool CanRobDealer(DealerDefeatEvidence evidence)
    {
        return evidence.Host && evidence.SinglePlayer && evidence.Recruited && evidence.EncounterActive &&
            evidence.TargetMatches && evidence.OwnedAttacker && evidence.WasConscious &&
            evidence.CanBeDefeated && !evidence.AlreadyApplied;
    }

    /// <summary>Cartel is optional. The native map spawns RV Guards/lowriders almost permanently.</summary>
    internal static bool BenziesAvailable(bool cartelLoaded, bool defeated, bool questCompleted) =>
        cartelLoaded && !defeated && !questCompleted;
}
