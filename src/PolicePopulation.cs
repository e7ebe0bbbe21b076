/*
 * Grows the police force beyond the native officers by cloning one fully initialized native
 * officer into an inactive, stripped prototype and registering it with FishNet in a private
 * single-prefab collection, from which temporary officers are spawned. EnsurePopulation is the
 * driving entry point: it checks that this is a ready, single-player server, drops dead leases,
 * trims surplus idle clones, builds the prototype on demand and creates a bounded batch per pass.
 * Every temporary officer is tracked twice, as an OwnedOfficer lease in the instance list and as a
 * pointer in the static transientActors set. The Harmony prefix uses that set to keep clones out
 * of saving. RemoveAt undoes one clone's registrations step by step, and Reset tears down all
 * clones before the prototype.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Il2Cpp;
using Il2CppFishNet;
using Il2CppFishNet.Managing;
using Il2CppFishNet.Managing.Object;
using Il2CppFishNet.Object;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.NPCs.Framework;
using Il2CppScheduleOne.NPCs.Relation;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Police;
using HarmonyLib;
using MelonLoader;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ScheduleIDifficultyOverhaul;

/// <summary>
/// Expands the police force with server-spawned, unsaved copies of a fully
/// initialized native officer, registered through a private prefab collection.
/// </summary>
internal sealed partial class PolicePopulation
{
    private const string ActorIdPrefix = "difficulty_officer_";
    /// <summary>
    /// Static, so it is shared by every instance and by the static save prefix; it holds the native
    /// pointers of temporary officers.
    /// </summary>
    private static readonly HashSet<IntPtr> transientActors = [];
    /// <summary>
    /// Static guard so the SaveManager patch is applied at most once per process, however many
    /// instances are constructed.
    /// </summary>
    private static bool patched;

    private NetworkManager? manager;
    private SinglePrefabObjects? collection;
    private ushort collectionId;
    private GameObject? staging;
    private GameObject? prototype;
    private PoliceOfficer? prototypeOfficer;
    /// <summary>
    /// Leases for temporary officers; creation appends, so trimming and Reset walk it from the end.
    /// </summary>
    private readonly List<OwnedOfficer> owned = [];
    /// <summary>
    /// Scratch set reused by TotalCount so duplicate officer entries are counted once without
    /// allocating a new set per call.
    /// </summary>
    private readonly HashSet<IntPtr> countPointers = [];
    private NPCData? sourceData;
    private PoliceOfficer? sourceOfficer;
    /// <summary>
    /// Native pointer of the template's own NPCData, kept beside the deep copy in sourceData.
    /// </summary>
    private IntPtr originalProfile;
    private string sourceId = "";
    private string sourceGuid = "";
    /// <summary>Last preparation or expansion fault.</summary>
    internal string LastError { get; private set; } = "";
    /// <summary>
    /// Realtime timestamp before which creation is skipped; set 15 seconds ahead after a failed
    /// pass.
    /// </summary>
    private float retryAfter;
    private int serial;
    private bool announced;
    private int successfulSpawns;

    internal PolicePopulation(Harmony harmony)
    {
        // Later instances skip patching but still share the same static transientActors set the
        // prefix reads.
        if (patched) return;
        harmony.Patch(
            AccessTools.Method(typeof(SaveManager), "RegisterSaveable"),
            prefix: new HarmonyMethod(typeof(PolicePopulation), nameof(BeforeRegisterSaveable)));
        patched = true;
    }

    internal int ManagedCount => owned.Count;

    internal int SuccessfulSpawns => successfulSpawns;

    internal bool IsManaged(PoliceOfficer? officer) => officer != null && transientActors.Contains(officer.Pointer);

    /// <summary>
    /// Returns the current deduplicated officer count, whether or not anything was created or
    /// removed.
    /// </summary>
    internal int EnsurePopulation(int desiredTotal, bool immediate = false)
    {
        if (!CanCreate()) return TotalCount();
        PruneDestroyed();
        // Surplus clones are trimmed before new ones are counted. A clone is removed only if it is
        // gone or has a CurrentBuilding, and original officers are never touched. Worked case:
        // target 10, total 13, clones newest-first busy, idle, in-building. The busy and idle ones
        // are skipped, the third is removed, and the total ends at 12.
        var target = PolicePopulationPolicy.PopulationTarget(desiredTotal);
        for (var i = owned.Count - 1; i >= 0 && TotalCount() > target; i--)
        {
            var officer = owned[i].Officer;
            if (officer == null || officer.CurrentBuilding != null) RemoveAt(i);
        }

        // The batch size depends on the flag: CreationBatch for immediate passes,
        // BackgroundCreationBatch otherwise.
        var createThisPass = PolicePopulationPolicy.CreateThisPass(target, TotalCount(),
            immediate ? PolicePopulationPolicy.CreationBatch : PolicePopulationPolicy.BackgroundCreationBatch);
        // The cooldown is checked only after trimming, so surplus removal still runs during the
        // 15-second back-off.
        if (createThisPass == 0 || Time.realtimeSinceStartup < retryAfter) return TotalCount();

        try
        {
            // A failed prototype build either returns false with LastError set, or throws into the
            // catch below and starts the back-off.
            if (!EnsurePrototype()) return TotalCount();
            for (var i = 0; i < createThisPass; i++) CreateOfficer();
            LastError = "";
            // Logs once per Reset, on the first pass where the total reaches the target; later
            // passes stay silent even if the count dips and recovers.
            if (!announced && TotalCount() >= target)
            {
                announced = true;
                var independentOriginals = TotalCount() - owned.Count;
                MelonLogger.Msg(
                    $"Difficulty Overhaul: police population={TotalCount()}, original/other={independentOriginals}, temporary={owned.Count}, " +
                    $"validated network spawns={successfulSpawns}, source ID={sourceId}, source GUID={sourceGuid}; unique temporary IDs/GUIDs, " +
                    "independent NPC profiles, no-save actors in native station pools.");
            }
        }
        catch (Exception ex)
        {
            LastError = "Police population expansion failed: " + ex.GetType().Name + ": " + ex.Message;
            retryAfter = Time.realtimeSinceStartup + 15f;
            MelonLogger.Warning(LastError);
        }
        return TotalCount();
    }

    /// <summary>
    /// Creation is limited to a ready world where this side is the authority, at most one player is
    /// listed and the FishNet server has started.
    /// </summary>
    private static bool CanCreate()
    {
        var players = Player.PlayerList;
        return GameWorld.IsReady && GameWorld.IsAuthority && players != null && players.Count <= 1 &&
               InstanceFinder.ServerManager != null && InstanceFinder.ServerManager.Started;
    }

    /// <summary>
    /// Returns true at once only when the prototype, its officer, the collection and the manager
    /// are all present. Otherwise it rebuilds all of them from a live native officer.
    /// </summary>
    private bool EnsurePrototype()
    {
        if (prototype != null && prototypeOfficer != null && collection != null && manager != null) return true;
        var officers = PoliceOfficer.Officers;
        PoliceOfficer? template = null;
        if (officers != null)
        {
            foreach (var officer in officers)
            {
                // Eligible templates must be natives, not clones, with NPCData, a valid scene and
                // completed server initialization.
                if (officer == null || IsManaged(officer) || officer.NPCData == null ||
                    !officer.gameObject.scene.IsValid() || !officer.IsServerInitialized) continue;
                // The choice is the first eligible officer, upgraded to a conscious one if the
                // current pick is unconscious. A conscious officer inside a building wins outright
                // and ends the search.
                if (template == null || officer.IsConscious && !template.IsConscious) template = officer;
                if (officer.IsConscious && officer.CurrentBuilding != null)
                {
                    template = officer;
                    break;
                }
            }
        }
        if (template == null)
        {
            LastError = "No fully initialized native officer is available as a police template.";
            return false;
        }

        manager = InstanceFinder.NetworkManager;
        if (manager == null) return false;
        sourceData = template.NPCData.GetDeepCopy();
        sourceOfficer = template;
        originalProfile = template.NPCData.Pointer;
        sourceId = template.ID;
        sourceGuid = template.GUID.ToString();
        // Staging is deactivated before the clone is parented under it, so the clone is inactive
        // in the hierarchy from the moment Instantiate returns; PrepareRig throws if that is not
        // so.
        staging = new GameObject("Difficulty_Police_Staging");
        staging.SetActive(false);
        SceneManager.MoveGameObjectToScene(staging, template.gameObject.scene);
        try
        {
            prototype = UnityEngine.Object.Instantiate(template.gameObject, staging.transform, worldPositionStays: false);
            prototype.name = "Difficulty_Police_Prototype";
            prototype.SetActive(false);
            prototypeOfficer = prototype.GetComponent<PoliceOfficer>();
            if (prototypeOfficer == null) throw new InvalidOperationException("Police template had no officer component.");

            // The clone gets its own GUID and relation state instead of the template's.
            prototypeOfficer.BakedGUID = Guid.NewGuid().ToString();
            prototypeOfficer.RelationData = new NPCRelationData();
            prototypeOfficer.CurrentBuilding = null;
            prototypeOfficer.CurrentVehicle = null;
            prototypeOfficer.AssignedVehicle = null;
            // Writes the auto-property backing field directly, since the property exposes no
            // setter here.
            prototypeOfficer._IsActive_k__BackingField = true;
            // Of all avatar equippables, only the combat behaviours' virtual punch weapons
            // survive; PrepareRig later insists every CombatBehaviour still has one.
            var keptWeapons = new HashSet<IntPtr>();
            foreach (var behaviour in prototype.GetComponentsInChildren<Il2CppScheduleOne.Combat.CombatBehaviour>(true))
                if (behaviour != null && behaviour.VirtualPunchWeapon != null) keptWeapons.Add(behaviour.VirtualPunchWeapon.Pointer);
            foreach (var equipment in prototype.GetComponentsInChildren<Il2CppScheduleOne.AvatarFramework.Equipping.AvatarEquippable>(true))
                if (equipment != null && !keptWeapons.Contains(equipment.Pointer)) UnityEngine.Object.DestroyImmediate(equipment.gameObject);
            // DestroyImmediate removes these objects before the rig checks and before FishNet
            // registration, not at frame end.
            foreach (var attachment in prototype.GetComponentsInChildren<Il2CppScheduleOne.Core.Avatar.AvatarAttachment>(true))
                if (attachment != null) UnityEngine.Object.DestroyImmediate(attachment.gameObject);
            foreach (var avatarObject in prototype.GetComponentsInChildren<Il2CppScheduleOne.Core.Avatar.AvatarObject>(true))
                if (avatarObject != null) UnityEngine.Object.DestroyImmediate(avatarObject.gameObject);
            PrepareRig(prototype);
            ConfigureNetworks(prototype);
            var networkObject = prototype.GetComponent<NetworkObject>();
            if (networkObject == null) throw new InvalidOperationException("Police template had no network object.");

            // Searches upward for the first spawnable-collection ID the manager does not already
            // hold. The cast is lossless because 65535 is the ushort maximum.
            for (var candidate = 61000; candidate <= 65535; candidate++)
            {
                if (!manager._runtimeSpawnablePrefabs.ContainsKey((ushort)candidate))
                {
                    collectionId = (ushort)candidate;
                    break;
                }
            }
            // collectionId is zero here only when the loop found nothing, because RemovePrototype
            // resets it to zero before any rebuild.
            if (collectionId == 0) throw new InvalidOperationException("No private police prefab collection ID was free.");

            // The second argument asks FishNet to create the collection for this ID if it does not
            // exist.
            collection = manager.GetPrefabObjects<SinglePrefabObjects>(collectionId, true).TryCast<SinglePrefabObjects>();
            if (collection == null) throw new InvalidOperationException("FishNet could not create the police prefab collection.");
            collection.AddObject(networkObject, true);
            collection.InitializePrefabRange(0);
            // Confirms that exactly one prefab was registered and that FishNet stamped the
            // prototype's NetworkObject with this collection ID.
            if (collection.GetObjectCount() != 1 || networkObject.SpawnableCollectionId != collectionId)
                throw new InvalidOperationException("FishNet did not register the police prototype.");
            return true;
        }
        catch
        {
            // Any failure tears down the partial prototype and collection, then rethrows so
            // EnsurePopulation records the error and backs off.
            RemovePrototype();
            throw;
        }
    }

    private static void PrepareRig(GameObject root)
    {
        // Either active flag means Unity could already have run startup on the clone, so the rig
        // must still be inactive here.
        if (root.activeSelf || root.activeInHierarchy)
            throw new InvalidOperationException("The temporary police rig was active before identity assignment.");
        // The first five component references are passed with true and the dialogue and voice-over
        // ones with false. Each lookup includes inactive children.
        ActivateReference(root, root.GetComponentInChildren<Il2CppScheduleOne.AvatarFramework.Avatar>(true), "Avatar", true);
        ActivateReference(root, root.GetComponentInChildren<Il2CppScheduleOne.NPCs.Behaviour.NPCBehaviour>(true), "NPCBehaviour", true);
        ActivateReference(root, root.GetComponentInChildren<NPCAwareness>(true), "NPCAwareness", true);
        ActivateReference(root, root.GetComponentInChildren<Il2CppScheduleOne.NPCs.Responses.NPCResponses>(true), "NPCResponses", true);
        ActivateReference(root, root.GetComponentInChildren<Il2CppScheduleOne.NPCs.Actions.NPCActions>(true), "NPCActions", true);
        ActivateReference(root, root.GetComponentInChildren<Il2CppScheduleOne.Dialogue.DialogueHandler>(true), "DialogueHandler", false);
        ActivateReference(root, root.GetComponentInChildren<Il2CppScheduleOne.VoiceOver.VOEmitter>(true), "VOEmitter", false);

        var movement = root.GetComponent<Il2CppScheduleOne.NPCs.NPCMovement>();
        var health = root.GetComponent<Il2CppScheduleOne.NPCs.NPCHealth>();
        var inventory = root.GetComponent<Il2CppScheduleOne.NPCs.NPCInventory>();
        if (movement == null || health == null || inventory == null)
            throw new InvalidOperationException("Police rig preflight missing root Movement, Health, or Inventory.");
        // Every combat behaviour, active or not, must still reference its virtual punch weapon
        // after the equipment stripping.
        foreach (var combat in root.GetComponentsInChildren<Il2CppScheduleOne.Combat.CombatBehaviour>(true))
            if (combat != null && combat.VirtualPunchWeapon == null)
                throw new InvalidOperationException("Police rig preflight missing a native CombatBehaviour virtual punch weapon.");
    }

    /// <summary>
    /// Builds a one-line diagnostic of network flags, activation, data and component presence.
    /// brainOwner is true only when the behaviour's NPC is this very officer object.
    /// </summary>
    private static string InitializationState(PoliceOfficer officer, NetworkObject network, string expectedId)
    {
        var id = officer.NPCData == null ? "<no data>" : officer.ID;
        var avatar = officer.gameObject.GetComponentInChildren<Il2CppScheduleOne.AvatarFramework.Avatar>(true);
        return $"spawned={network.IsSpawned}, server={network.IsServerInitialized}, client={network.IsClientInitialized}, " +
               $"rootActive={officer.gameObject.activeInHierarchy}, data={officer.NPCData != null}, ID={id}, expectedID={expectedId}, " +
               $"Movement={officer.Movement != null}, Health={officer.Health != null}, Avatar={officer.Avatar != null}, " +
               $"Behaviour={officer.Behaviour != null}, Awareness={officer.Awareness != null}, Responses={officer.Responses != null}, " +
               $"Actions={officer.Actions != null}, visionCone={officer.Awareness != null && officer.Awareness.VisionCone != null}, " +
               $"brainOwner={officer.Behaviour != null && officer.Behaviour.Npc != null && officer.Behaviour.Npc.Pointer == officer.Pointer}, " +
               $"rigPresent={avatar != null}, rigActive={avatar != null && avatar.gameObject.activeInHierarchy}";
    }

    private static void ConfigureNetworks(GameObject root)
    {
        // Clones must start with no network identity; any child already spawned or initialized
        // aborts the prototype build.
        foreach (var network in root.GetComponentsInChildren<NetworkObject>(true))
        {
            if (network == null) continue;
            if (network.IsSpawned || network.IsServerInitialized || network.IsClientInitialized)
                throw new InvalidOperationException("The cloned police network object retained an active identity.");
            network.ClearRuntimeSceneObject();
            network.SetIsNetworked(true);
            network.SetIsGlobal(false);
            // Each clone is networked, non-global and destroyed rather than disabled when
            // despawned.
            network.SetDefaultDespawnType(DespawnType.Destroy);
        }
        var rootNetwork = root.GetComponent<NetworkObject>();
        if (rootNetwork != null)
        {
            // Detaches the root from any parent network object and marks it non-nested with
            // component index zero, so it registers as a standalone prefab root.
            rootNetwork.ParentNetworkObject = null;
            rootNetwork.RuntimeParentNetworkObject = null;
            rootNetwork.RuntimeParentTransform = null;
            rootNetwork.IsNested = false;
            rootNetwork.ComponentIndex = 0;
        }
    }

    /// <summary>
    /// Harmony prefix on SaveManager.RegisterSaveable, with __0 as the first argument. Returning
    /// false skips the original method, so only tracked temporary officers are refused. Null and
    /// non-officer saveables pass through.
    /// </summary>
    private static bool BeforeRegisterSaveable(ISaveable __0)
    {
        var officer = __0?.TryCast<PoliceOfficer>();
        // Temporary officers are kept out of persistence.
        return officer == null || !transientActors.Contains(officer.Pointer);
    }

    /// <summary>
    /// Counts distinct non-null entries of PoliceOfficer.Officers by native pointer. A list of A,
    /// A, null, B counts 2.
    /// </summary>
    private int TotalCount()
    {
        var officers = PoliceOfficer.Officers;
        if (officers == null) return 0;
        countPointers.Clear();
        for (var i = 0; i < officers.Count; i++)
            if (officers[i] != null) countPointers.Add(officers[i].Pointer);
        return countPointers.Count;
    }

    private void PruneDestroyed()
    {
        // Walks backward so RemoveAt can delete entries without shifting unvisited indices.
        for (var i = owned.Count - 1; i >= 0; i--)
            if (owned[i].Officer == null || owned[i].Network == null) RemoveAt(i);
    }

    /// <summary>
    /// Refuses any root that is neither the prototype nor a tracked temporary officer, so native
    /// officers' coroutines are never stopped here.
    /// </summary>
    private void StopOwnedRigCoroutines(GameObject root)
    {
        var owner = root.GetComponent<PoliceOfficer>();
        if (prototype == null || root.Pointer != prototype.Pointer)
        {
            if (owner == null || !transientActors.Contains(owner.Pointer))
                throw new InvalidOperationException("Coroutine cleanup was requested for an unowned police rig.");
        }
        var runner = Singleton<CoroutineService>.Instance;
        foreach (var eye in root.GetComponentsInChildren<Il2CppScheduleOne.AvatarFramework.Eye>(true))
        {
            if (eye == null) continue;
            // Each routine reference is read, the field cleared, then the routine stopped through
            // the shared CoroutineService runner; StopRoutine ignores null routines.
            var blink = eye._blinkRoutine;
            var state = eye._setStateRoutine;
            eye._blinkRoutine = null;
            eye._setStateRoutine = null;
            StopRoutine(blink, runner);
            StopRoutine(state, runner);
        }
        foreach (var animation in root.GetComponentsInChildren<Il2CppScheduleOne.AvatarFramework.Animation.AvatarAnimation>(true))
        {
            if (animation == null) continue;
            var stand = animation.standUpRoutine;
            var seat = animation.seatRoutine;
            animation.standUpRoutine = null;
            animation.seatRoutine = null;
            animation.StandUpAnimationPlaying = false;
            StopRoutine(stand, runner);
            StopRoutine(seat, runner);
        }
    }

    private void RemoveAt(int index)
    {
        // The lease leaves the list first, so it is gone even if later cleanup steps throw.
        var lease = owned[index];
        owned.RemoveAt(index);
        var officer = lease.Officer;
        if (officer != null)
        {
            // Each step runs inside Attempt, so one failure is logged and the remaining steps
            // still run.
            Attempt(() => StopOwnedRigCoroutines(officer.gameObject));
            Attempt(() =>
            {
                var stations = PoliceStation.PoliceStations;
                if (stations == null) return;
                for (var i = 0; i < stations.Count; i++)
                {
                    var station = stations[i];
                    if (station == null) continue;
                    station.OfficerPool?.Remove(officer);
                    station.Occupants?.Remove(officer);
                }
                officer.CurrentBuilding = null;
            });
            Attempt(() => RemoveSleepSubscriptions(officer));
            Attempt(() =>
            {
                // Deregister only when the GUID slot still belongs to this lease's officer.
                if (officer.GUID.ToString() == lease.Guid &&
                    Il2Cpp.GUIDManager.guidToObject.TryGetValue(officer.GUID, out var owner) &&
                    owner != null && owner.Pointer == officer.Pointer)
                    Il2Cpp.GUIDManager.DeregisterObject(officer.Cast<Il2CppScheduleOne.IGUIDRegisterable>());
            });
            Attempt(() => PoliceOfficer.Officers?.Remove(officer));
            Attempt(() => NPCManager.NPCRegistry?.Remove(officer));
            Attempt(() =>
            {
                var save = Singleton<SaveManager>.Instance;
                var saveable = officer.Cast<ISaveable>();
                save?.Saveables?.Remove(saveable);
                save?.CompletedSaveables?.Remove(saveable);
            });
        }

        Attempt(() =>
        {
            // Despawn is sent only for a spawned network object on a running server, and it
            // destroys the object rather than pooling it.
            if (lease.Network != null && lease.Network.IsSpawned && manager != null && manager.ServerManager.Started)
                manager.ServerManager.Despawn(lease.Network, new Il2CppSystem.Nullable<DespawnType>(DespawnType.Destroy));
        });
        Attempt(() =>
        {
            if (officer != null) UnityEngine.Object.Destroy(officer.gameObject);
        });
        // The pointer is removed after the despawn and destroy calls, so the save prefix treats
        // the clone as temporary until then.
        transientActors.Remove(lease.Officer.Pointer);
        Attempt(() =>
        {
            // The NPC profile is destroyed with a two-second delay instead of at once.
            if (lease.Profile != null) UnityEngine.Object.Destroy(lease.Profile, 2f);
        });

        // Local helper that turns any cleanup exception into a logged warning.
        static void Attempt(Action action)
        {
            try { action(); }
            catch (Exception ex) { MelonLogger.Warning("Temporary police cleanup: " + ex.GetType().Name + ": " + ex.Message); }
        }
    }

    private void RemovePrototype()
    {
        // Fields are copied into locals because they are cleared below while the retirement may
        // still run later in a coroutine.
        var retiringManager = manager;
        var retiringCollection = collection;
        var retiringId = collectionId;
        var retiringPrototype = prototype;
        var retiringStaging = staging;

        // Passes the ownership check because the root is the current prototype.
        if (retiringPrototype != null) StopOwnedRigCoroutines(retiringPrototype);

        if (retiringManager != null && retiringManager.ServerManager != null &&
            retiringManager.ServerManager.Started && retiringCollection != null)
        {
            // With the server running, retirement is deferred two seconds of real time; otherwise
            // it happens at once.
            MelonCoroutines.Start(RetirePrefab(retiringManager, retiringCollection, retiringId,
                retiringPrototype, retiringStaging));
        }
        else
        {
            DestroyRetiredPrefab(retiringManager, retiringCollection, retiringId, retiringPrototype, retiringStaging);
        }

        collection = null;
        collectionId = 0;
        prototype = null;
        prototypeOfficer = null;
        staging = null;
        sourceData = null;
        sourceOfficer = null;
        originalProfile = IntPtr.Zero;
        manager = null;
    }

    private static IEnumerator RetirePrefab(NetworkManager retiringManager,
        SinglePrefabObjects retiringCollection, ushort retiringId,
        GameObject? retiringPrototype, GameObject? retiringStaging)
    {
        yield return new WaitForSecondsRealtime(2f);
        DestroyRetiredPrefab(retiringManager, retiringCollection, retiringId, retiringPrototype, retiringStaging);
    }

    private static void DestroyRetiredPrefab(NetworkManager? retiringManager,
        SinglePrefabObjects? retiringCollection, ushort retiringId,
        GameObject? retiringPrototype, GameObject? retiringStaging)
    {
        try
        {
            // The collection is unregistered only if its ID still maps to this exact collection
            // object, so a later prototype that reused the ID keeps its registration.
            if (retiringManager != null && retiringCollection != null && retiringId != 0 &&
                retiringManager._runtimeSpawnablePrefabs.TryGetValue(retiringId, out var registered) &&
                registered != null && registered.Pointer == retiringCollection.Pointer)
                retiringManager.RemoveSpawnableCollection(retiringId);
        }
        catch (Exception ex) { MelonLogger.Warning("Temporary police prefab retirement: " + ex.Message); }

        // Unity Destroy is deferred to frame end; the prototype, staging object and collection
        // asset are destroyed even if unregistering failed.
        if (retiringPrototype != null) UnityEngine.Object.Destroy(retiringPrototype);
        if (retiringStaging != null) UnityEngine.Object.Destroy(retiringStaging);
        if (retiringCollection != null) UnityEngine.Object.Destroy(retiringCollection);
    }

    private static void StopRoutine(Coroutine? routine, CoroutineService? runner)
    {
        if (routine == null || runner == null) return;
        try { runner.StopCoroutine(routine); }
        catch (Exception ex) { MelonLogger.Warning("Temporary police coroutine cleanup: " + ex.Message); }
    }

    /// <summary>
    /// Lease for one temporary officer: its component, network object, NPC profile and the GUID
    /// string the clone had at lease time.
    /// </summary>
    private sealed record OwnedOfficer(PoliceOfficer Officer, NetworkObject Network, NPCDataObject Profile, string Guid);

    /// <summary>
    /// Clears all temporary officers newest-first before the prototype, then resets the counters,
    /// cooldown, announcement flag and source identity.
    /// </summary>
    internal void Reset()
    {
        for (var i = owned.Count - 1; i >= 0; i--) RemoveAt(i);
        // A prototype teardown failure is logged, so the counters and error state below are still
        // reset.
        try { RemovePrototype(); }
        catch (Exception ex) { MelonLogger.Warning("Temporary police template cleanup: " + ex.Message); }
        retryAfter = 0f;
        serial = 0;
        announced = false;
        successfulSpawns = 0;
        countPointers.Clear();
        sourceId = "";
        sourceGuid = "";
        LastError = "";
    }
}
