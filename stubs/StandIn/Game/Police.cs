// Stand-in for the game's police: officers and the stations that pool them; not the game's code.
// Plain rules: a deactivated officer goes into the nearest police station, where it waits in the
// station's officer pool with its avatar hidden; an active, conscious officer outdoors with
// AutoDeactivate set, no behaviour enabled and nowhere to walk goes back the same way.
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.AvatarFramework.Equipping;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.NPCs.Behaviour;
using UnityEngine;

namespace Il2CppScheduleOne.Police
{
    public sealed class PoliceOfficer : NPC
    {
        public static readonly Il2CppSystem.Collections.Generic.List<PoliceOfficer> Officers = new();
        public AvatarEquippable GunPrefab;
        public FootPatrolBehaviour FootPatrolBehaviour;
        public PursuitBehaviour PursuitBehaviour;
        public BodySearchBehaviour BodySearchBehaviour;
        public bool AutoDeactivate = true;
        public bool IgnorePlayers;

        public void SetIgnorePlayers(bool ignore) => IgnorePlayers = ignore;

        /// <summary>Joins the group and walks its route; warpToStartPoint puts the officer there at once.</summary>
        public void StartFootPatrol(PatrolGroup group, bool warpToStartPoint) => FootPatrolBehaviour.Begin(group, warpToStartPoint);

        public override void Deactivate()
        {
            base.Deactivate();
            var station = Map.PoliceStation.GetClosestPoliceStation(transform.position);
            if (station == null) return;
            EnterBuilding(station);
            if (!station.OfficerPool.Contains(this)) station.OfficerPool.Add(this);
        }

        internal protected override void OnStartServer()
        {
            base.OnStartServer();
            if (!Officers.Contains(this)) Officers.Add(this);
        }

        public override void Update()
        {
            if (!AutoDeactivate || !IsActive || !IsConscious || CurrentBuilding != null || (Movement != null && Movement.HasDestination)) return;
            foreach (var behaviour in GetComponentsInChildren<BehaviourBase>(true))
                if (behaviour.Enabled) return;
            Deactivate();
        }
    }
}

namespace Il2CppScheduleOne.Map
{
    public class NPCEnterableBuilding : MonoBehaviour
    {
        public string BuildingName = "";
        public Il2CppReferenceArray<StaticDoor> Doors;
        public readonly Il2CppSystem.Collections.Generic.List<NPC> Occupants = new();
    }

    public sealed class StaticDoor : MonoBehaviour
    {
        public Transform AccessPoint;
    }

    public sealed class PoliceStation : NPCEnterableBuilding
    {
        public static readonly Il2CppSystem.Collections.Generic.List<PoliceStation> PoliceStations = new();
        public readonly Il2CppSystem.Collections.Generic.List<Police.PoliceOfficer> OfficerPool = new();

        internal protected override void Awake() => PoliceStations.Add(this);

        internal protected override void OnDestroy() => PoliceStations.Remove(this);

        public static PoliceStation GetClosestPoliceStation(Vector3 point)
        {
            PoliceStation closest = null;
            foreach (var station in PoliceStations)
                if (station != null && (closest == null ||
                    Vector3.Distance(station.transform.position, point) < Vector3.Distance(closest.transform.position, point)))
                    closest = station;
            return closest;
        }
    }
}
