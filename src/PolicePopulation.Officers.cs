using Il2CppFishNet.Object;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.NPCs.Framework;
using Il2CppScheduleOne.Police;
using UnityEngine;

namespace ScheduleIDifficultyOverhaul;

internal sealed partial class PolicePopulation
{
    /// <summary>
    /// Spawns one temporary officer from the prototype: ID difficulty_officer_&lt;serial&gt;, a GUID and
    /// profile of its own and no save entry, then waiting inactive in a police station's pool, the
    /// stations taken in turn. For example, the third officer created is difficulty_officer_3. A
    /// failure undoes every step through RemoveAt and throws.
    /// </summary>
    private void CreateOfficer()
    {
        var stations = PoliceStation.PoliceStations;
        if (stations == null || stations.Count == 0) throw new InvalidOperationException("No police station can hold a temporary officer.");
        var id = ActorIdPrefix + ++serial;
        var root = UnityEngine.Object.Instantiate(prototype!, staging!.transform);
        root.name = id;
        var officer = root.GetComponent<PoliceOfficer>();
        var network = root.GetComponent<NetworkObject>();
        // Listed before the spawn can register the officer as a saveable, so the save prefix refuses it.
        transientActors.Add(officer.Pointer);
        var profile = ScriptableObject.CreateInstance<NPCDataObject>();
        profile.name = id;
        profile.Data = sourceData!.GetDeepCopy();
        profile.Data.ID = id;
        officer.Profile = profile;
        officer.BakedGUID = Guid.NewGuid().ToString();
        owned.Add(new OwnedOfficer(officer, network, profile, officer.BakedGUID));
        try
        {
            root.transform.SetParent(null, false);
            root.SetActive(true);
            manager!.ServerManager.Spawn(network);
            if (!network.IsSpawned || !network.IsServerInitialized || !network.IsClientInitialized || officer.NPCData == null ||
                officer.NPCData.Pointer == originalProfile || officer.ID != id || officer.GUID.ToString() != officer.BakedGUID ||
                officer.Movement == null || officer.Health == null || officer.Avatar == null || officer.Behaviour == null ||
                officer.Awareness == null || officer.Awareness.VisionCone == null || officer.Responses == null || officer.Actions == null ||
                officer.Behaviour.Npc == null || officer.Behaviour.Npc.Pointer != officer.Pointer)
                throw new InvalidOperationException("The temporary officer did not initialize: " + InitializationState(officer, network, id));
            var station = stations[serial % stations.Count];
            officer.SetActive(false);
            officer.EnterBuilding(station);
            station.OfficerPool.Add(officer);
            if (!PoliceOfficer.Officers.Contains(officer)) PoliceOfficer.Officers.Add(officer);
            if (!NPCManager.NPCRegistry.Contains(officer)) NPCManager.NPCRegistry.Add(officer);
            successfulSpawns++;
        }
        catch
        {
            RemoveAt(owned.Count - 1);
            throw;
        }
    }

    /// <summary>
    /// A missing required component throws, naming it; a missing optional one is skipped. A present
    /// one has its GameObject and every parent below root set active, so it wakes with the root.
    /// </summary>
    private static void ActivateReference(GameObject root, Component? component, string name, bool required)
    {
        if (component == null)
        {
            if (required) throw new InvalidOperationException($"Police rig preflight missing {name}.");
            return;
        }
        for (var current = component.transform; current != null && current != root.transform; current = current.parent)
            current.gameObject.SetActive(true);
    }

    /// <summary>
    /// Takes the officer's handlers off the sleep events that every spawned NPC subscribes to, so a
    /// destroyed officer is never called back when the player sleeps.
    /// </summary>
    private static void RemoveSleepSubscriptions(PoliceOfficer officer)
    {
        var time = NetworkSingleton<TimeManager>.Instance;
        if (time == null) return;
        time.onSleepStart.RemoveListener(officer.SleepStart);
        time.onSleepEnd.RemoveListener(officer.SleepEnd);
    }
}
