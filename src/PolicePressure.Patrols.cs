using Il2CppScheduleOne.NPCs.Behaviour;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Police;
using UnityEngine;

namespace ScheduleIDifficultyOverhaul;

internal sealed partial class PolicePressure
{
    /// <summary>
    /// Releases whole pairs, newest group first, until at most desired leased officers remain. A pair
    /// with an officer on protected duty or in the player's sight is kept. For example, 8 leased and
    /// desired 4 release the two newest free pairs; desired 0 releases every free pair.
    /// </summary>
    private void ReducePatrols(int desired)
    {
        var target = Player.Local;
        for (var index = groups.Count - 1; index >= 0 && extraPatrols.Count > desired; index--)
        {
            var group = groups[index];
            var pair = extraPatrols.Where(lease => lease.Group.Pointer == group.Pointer).Select(lease => lease.Officer).ToArray();
            if (pair.Any(officer => officer == null || HasProtectedPatrolDuty(officer) ||
                    (target != null && target.IsPointVisibleToPlayer(officer.transform.position + Vector3.up, 1000f, 20f)))) continue;
            foreach (var officer in pair)
            { ReleaseOfficer(officer); group.Members.Remove(officer); }
            extraPatrols.RemoveAll(lease => lease.Group.Pointer == group.Pointer);
        }
        groups.RemoveAll(g => g == null || g.Members == null || g.Members.Count == 0);
    }

    /// <summary>
    /// Officers whose foot patrol is disabled while their group still walks this route leave the
    /// group, so RouteReferenced counts only officers still walking it. A null route changes nothing.
    /// </summary>
    private static void ClearDisabledRouteReferences(FootPatrolRoute? route)
    {
        var officers = PoliceOfficer.Officers;
        if (route == null || officers == null) return;
        for (var index = 0; index < officers.Count; index++)
        {
            var officer = officers[index];
            var behaviour = officer == null ? null : officer.FootPatrolBehaviour;
            var group = behaviour?.Group;
            if (behaviour == null || behaviour.Enabled || group?.Route == null || group.Route.Pointer != route.Pointer) continue;
            group.Members?.Remove(officer);
            behaviour.Group = null;
        }
    }
}
