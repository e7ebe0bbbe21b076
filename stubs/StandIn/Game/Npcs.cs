// Stand-in for the game's NPCs: the NPC itself with its health, movement, inventory, behaviours and
// awareness, foot patrol routes and groups, and combat impacts; not the game's code. The world's
// motion is each component's Update in the frame step. Plain rules stand in for the game's AI:
// - an NPC walks straight toward its destination at its agent's speed while active, conscious and
//   outdoors;
// - of the behaviours an NPC has enabled, the one with the highest priority is active (combat 100,
//   pursuit 50, body search 40, foot patrol 10);
// - a foot patrol walks its group's current waypoint in pair formation, the first member 0.6 m to the
//   waypoint's right and the second 0.6 m to its left and 1 m back; when the first member arrives the
//   group moves on to the next waypoint, looping;
// - combat walks to within the weapon's range of the target, then strikes every cooldown (a gun
//   uses a round a shot and reloads when empty); a punch always lands and a shot hits with the gun's
//   hit chance, going from HitChance_MinRange at MinUseRange to HitChance_MaxRange at MaxUseRange;
//   only NPC targets take damage (the player's health is not modelled); it gives up beyond
//   GiveUpRange, after GiveUpAfterSuccessfulHits hits, or when the target is down.
using System.Runtime.CompilerServices;
using System.Text.Json;
using Il2CppFishNet.Connection;
using Il2CppFishNet.Object;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.AvatarFramework;
using Il2CppScheduleOne.AvatarFramework.Equipping;
using Il2CppScheduleOne.Combat;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.NPCs.Behaviour;
using Il2CppScheduleOne.NPCs.Framework;
using Il2CppScheduleOne.NPCs.Relation;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.Vehicles;
using UnityEngine;
using UnityEngine.AI;

namespace Il2CppScheduleOne.NPCs
{
    public class NPC : NetworkBehaviour, ISaveable, IGUIDRegisterable
    {
        public NPCDataObject Profile;
        public string BakedGUID = "";
        [NonSerialized] private Guid guid;
        public NPCRelationData RelationData = new();
        public NPCHealth Health;
        public NPCMovement Movement;
        public NPCInventory Inventory;
        public Avatar Avatar;
        public NPCBehaviour Behaviour;
        public NPCAwareness Awareness;
        public Responses.NPCResponses Responses;
        public Actions.NPCActions Actions;
        public bool _IsActive_k__BackingField = true;

        public NPCData NPCData => Profile != null ? Profile.Data : null;
        public string ID => NPCData?.ID ?? "";
        public string FullName => NPCData == null ? "" : $"{NPCData.FirstName} {NPCData.LastName}".Trim();
        public Guid GUID => guid;
        public bool IsActive => _IsActive_k__BackingField;
        public bool IsConscious => Health != null && !Health.IsDead && !Health.IsKnockedOut;
        public NPCEnterableBuilding CurrentBuilding { get; set; }
        public LandVehicle CurrentVehicle { get; set; }
        public LandVehicle AssignedVehicle { get; set; }
        public bool isInBuilding => CurrentBuilding != null;
        public bool IsInVehicle => CurrentVehicle != null;
        public bool IsCurrentlyTargetable => IsActive && IsConscious && CurrentBuilding == null;
        public bool HasChanged { get; set; }
        public string SaveFolderName => "NPCs/" + ID;

        public void SetActive(bool active) => _IsActive_k__BackingField = active;

        public virtual void Activate() => SetActive(true);

        public virtual void Deactivate()
        {
            SetActive(false);
            Movement?.Stop();
        }

        /// <summary>Inside, the NPC stands at the building's origin with its avatar hidden.</summary>
        public void EnterBuilding(NPCEnterableBuilding building)
        {
            if (CurrentBuilding != null && CurrentBuilding != building) ExitBuilding(CurrentBuilding);
            CurrentBuilding = building;
            if (!building.Occupants.Contains(this)) building.Occupants.Add(this);
            Movement?.Stop();
            transform.position = building.transform.position;
            Avatar?.gameObject.SetActive(false);
        }

        /// <summary>Steps out at the building's first door with the avatar shown again.</summary>
        public void ExitBuilding(NPCEnterableBuilding building)
        {
            if (building == null || CurrentBuilding != building) return;
            building.Occupants.Remove(this);
            CurrentBuilding = null;
            var door = building.Doors != null && building.Doors.Length > 0 ? building.Doors[0] : null;
            if (door != null && door.AccessPoint != null) transform.position = door.AccessPoint.position;
            Avatar?.gameObject.SetActive(true);
        }

        public void ExitVehicle()
        {
            if (CurrentVehicle == null) return;
            transform.position = CurrentVehicle.transform.position + new Vector3(2f, 0f, 0f);
            CurrentVehicle = null;
        }

        public void ReceiveImpact(Impact impact) => RpcLogic___ReceiveImpact_427288424(impact);

        /// <summary>Applies the impact's damage; a punch knocks out, anything else can kill.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RpcLogic___ReceiveImpact_427288424(Impact impact)
        {
            if (impact == null || Health == null || NPCData?.Behaviour?.IgnoreCombatImpacts == true) return;
            Health.TakeDamage(impact.ImpactDamage, impact.ImpactType != EImpactType.Punch);
        }

        /// <summary>Words shown above the NPC's head; the console stands in for the screen.</summary>
        public void SendWorldSpaceDialogue(string text, float duration) => System.Console.WriteLine($"[{FullName}] \"{text}\"");

        public void SleepStart() => Movement?.Stop();

        /// <summary>A knocked-out NPC comes round overnight.</summary>
        public void SleepEnd()
        {
            if (Health != null && Health.IsKnockedOut && !Health.IsDead) Health.Revive();
        }

        /// <summary>Registers the NPC's GUID, registry entry, saveable and sleep handlers.</summary>
        internal protected override void OnStartServer()
        {
            if (guid == Guid.Empty) guid = Guid.TryParse(BakedGUID, out var baked) ? baked : Guid.NewGuid();
            Il2Cpp.GUIDManager.RegisterObject(this);
            if (!NPCManager.NPCRegistry.Contains(this)) NPCManager.NPCRegistry.Add(this);
            SaveManager.Instance?.RegisterSaveable(this);
            var time = TimeManager.Instance;
            time?.onSleepStart.AddListener(SleepStart);
            time?.onSleepEnd.AddListener(SleepEnd);
        }

        internal protected override void OnStartClient()
        {
            foreach (var eye in GetComponentsInChildren<Eye>(true)) eye.StartBlinking();
        }

        public string GetSaveString() => JsonSerializer.Serialize(new
        {
            id = ID, name = FullName, active = IsActive, health = Health?.Health ?? 0f,
            position = new[] { transform.position.x, transform.position.y, transform.position.z },
        });
    }

    public sealed class NPCHealth : MonoBehaviour
    {
        public NPC _npc;
        public bool _invincible;
        public float MaxHealth = 100f;
        public float Health = 100f;

        public bool IsDead { get; private set; }

        public bool IsKnockedOut { get; private set; }

        /// <summary>Health reaching 0 kills on a lethal hit and knocks out otherwise.</summary>
        public void TakeDamage(float damage, bool isLethal = true)
        {
            if (_invincible || IsDead || damage <= 0f) return;
            Health = Math.Max(0f, Health - damage);
            if (Health > 0f) return;
            if (isLethal) Die();
            else if (!IsKnockedOut) KnockOut();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Die()
        {
            IsDead = true;
            Health = 0f;
            _npc?.Movement?.Stop();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void KnockOut()
        {
            IsKnockedOut = true;
            _npc?.Movement?.Stop();
        }

        public void Revive()
        {
            IsDead = IsKnockedOut = false;
            Health = MaxHealth;
        }

        public void RestoreHealth()
        {
            if (!IsDead) Health = MaxHealth;
        }
    }

    public sealed class NPCMovement : MonoBehaviour
    {
        public NPC Npc;
        public NavMeshAgent _agent;
        [NonSerialized] private bool moving;
        [NonSerialized] private Vector3 destination;

        public bool HasDestination => moving;

        public Vector3 Destination => destination;

        public void Warp(Vector3 position)
        {
            transform.position = position;
            moving = false;
        }

        public void SetDestination(Vector3 position)
        {
            destination = new Vector3(position.x, 0f, position.z);
            moving = true;
        }

        public void Stop() => moving = false;

        public override void Update()
        {
            if (!moving || Npc == null || !Npc.IsActive || !Npc.IsConscious || Npc.CurrentBuilding != null) return;
            transform.position = Vector3.MoveTowards(transform.position, destination, (_agent != null ? _agent.speed : 2.5f) * Time.deltaTime);
            if (Vector3.Distance(transform.position, destination) < 0.05f) moving = false;
        }
    }

    public sealed class NPCInventory : ItemFramework.SlotHolder
    {
    }

    public sealed class NPCAwareness : MonoBehaviour
    {
        public VisionCone VisionCone;
    }

    public sealed class VisionCone : MonoBehaviour
    {
    }

    public static class NPCManager
    {
        public static readonly Il2CppSystem.Collections.Generic.List<NPC> NPCRegistry = new();
    }
}

namespace Il2CppScheduleOne.NPCs.Framework
{
    public sealed class NPCData : Il2CppSystem.Object
    {
        public string ID = "";
        public string FirstName = "";
        public string LastName = "";
        public NPCBehaviourData Behaviour = new();

        public NPCData GetDeepCopy() => new()
        {
            ID = ID, FirstName = FirstName, LastName = LastName,
            Behaviour = new NPCBehaviourData { IgnoreCombatImpacts = Behaviour.IgnoreCombatImpacts },
        };
    }

    public sealed class NPCBehaviourData : Il2CppSystem.Object
    {
        /// <summary>Combat impacts do the NPC no harm while set.</summary>
        public bool IgnoreCombatImpacts;
    }

    /// <summary>The profile asset an NPC reads its data from.</summary>
    public sealed class NPCDataObject : ScriptableObject
    {
        public NPCData Data;
    }
}

namespace Il2CppScheduleOne.NPCs.Relation
{
    public sealed class NPCRelationData : Il2CppSystem.Object
    {
    }
}

namespace Il2CppScheduleOne.NPCs.Responses
{
    public sealed class NPCResponses : MonoBehaviour { }
}

namespace Il2CppScheduleOne.NPCs.Actions
{
    public sealed class NPCActions : MonoBehaviour { }
}

namespace Il2CppScheduleOne.Dialogue
{
    public sealed class DialogueHandler : MonoBehaviour { }
}

namespace Il2CppScheduleOne.VoiceOver
{
    public sealed class VOEmitter : MonoBehaviour { }
}

namespace Il2CppScheduleOne.Combat
{
    public enum EImpactType
    {
        Punch,
        BluntMetal,
        Bullet,
    }

    public sealed class Impact : Il2CppSystem.Object
    {
        public Impact(Vector3 hitPoint, Vector3 impactForceDirection, float impactForce, float impactDamage,
            EImpactType impactType, NetworkObject impactSource)
        {
            ImpactDamage = impactDamage; ImpactType = impactType; ImpactSource = impactSource;
        }

        public float ImpactDamage { get; }
        public EImpactType ImpactType { get; }
        public NetworkObject ImpactSource { get; }
    }

    public sealed class CombatBehaviour : NPCs.Behaviour.BehaviourBase
    {
        public AvatarWeapon _defaultWeapon;
        public AvatarMeleeWeapon VirtualPunchWeapon;
        public float GiveUpRange = 40f;
        public int GiveUpAfterSuccessfulHits = 3;
        public float DefaultSearchTime = 20f;
        [NonSerialized] private int successfulHits;
        [NonSerialized] private float nextStrike, lastSeen = float.NegativeInfinity;

        protected internal override int Priority => 100;

        public NetworkObject Target { get; private set; }

        /// <summary>True while the target is within GiveUpRange and was marked seen in the last second.</summary>
        public bool IsTargetImmediatelyVisible =>
            Target != null && Time.time - lastSeen <= 1f && Vector3.Distance(Target.transform.position, transform.position) <= GiveUpRange;

        public void SetDefaultWeapon(AvatarWeapon weapon) => _defaultWeapon = weapon;

        public void SetWeapon(string weaponPath) => Npc?.Avatar?.SetEquippable(weaponPath);

        public void ClearWeapon() => Npc?.Avatar?.SetEquippable("");

        /// <summary>Targets and enables; the default weapon is drawn when the hands are empty.</summary>
        public void SetTargetAndEnable_Server(NetworkObject target)
        {
            Target = target;
            successfulHits = 0;
            Enable();
            if (_defaultWeapon != null && Npc?.Avatar != null && Npc.Avatar.CurrentEquippable == null) SetWeapon(_defaultWeapon.AssetPath);
        }

        public void MarkPlayerVisible() => lastSeen = Time.time;

        protected override void OnDisabled()
        {
            Target = null;
            Npc?.Movement?.Stop();
        }

        public override void Update()
        {
            if (!Active || Target == null) return;
            var victim = Target.GetComponent<NPCs.NPC>();
            var targetPosition = Target.transform.position;
            var distance = Vector3.Distance(transform.position, targetPosition);
            if ((victim != null && !victim.IsConscious) || distance > GiveUpRange) { Disable_Networked(null); return; }
            var weapon = Npc.Avatar?.CurrentEquippable as AvatarWeapon ?? VirtualPunchWeapon;
            if (weapon == null) return;
            if (distance > weapon.MaxUseRange) { Npc.Movement?.SetDestination(targetPosition); return; }
            Npc.Movement?.Stop();
            if (Time.time < nextStrike) return;
            var gun = weapon as AvatarRangedWeapon;
            if (gun != null && gun.currentAmmo <= 0) { gun.currentAmmo = gun.MagazineSize; nextStrike = Time.time + gun.ReloadTime; return; }
            if (gun != null) gun.currentAmmo--;
            nextStrike = Time.time + Math.Max(0.1f, weapon.CooldownDuration);
            var reach = Mathf.Clamp01((distance - weapon.MinUseRange) / Math.Max(0.01f, weapon.MaxUseRange - weapon.MinUseRange));
            if (victim == null || (gun != null && UnityEngine.Random.value > gun.HitChance_MinRange + (gun.HitChance_MaxRange - gun.HitChance_MinRange) * reach)) return;
            victim.ReceiveImpact(new Impact(targetPosition + Vector3.up, (targetPosition - transform.position).normalized, 1f,
                weapon.Damage, gun != null ? EImpactType.Bullet : EImpactType.Punch, Npc.NetworkObject));
            if (++successfulHits >= GiveUpAfterSuccessfulHits) Disable_Networked(null);
        }
    }
}

namespace Il2CppScheduleOne.NPCs.Behaviour
{
    public sealed class NPCBehaviour : MonoBehaviour
    {
        public NPC Npc;
        public Combat.CombatBehaviour CombatBehaviour;

        /// <summary>True when no enabled behaviour of this NPC outranks the given one.</summary>
        internal bool IsTop(BehaviourBase behaviour)
        {
            foreach (var other in GetComponentsInChildren<BehaviourBase>(true))
                if (other != behaviour && other.Enabled && other.Priority > behaviour.Priority) return false;
            return true;
        }
    }

    public abstract class BehaviourBase : MonoBehaviour
    {
        public NPC Npc;
        [NonSerialized] private bool enabledState;

        protected internal abstract int Priority { get; }

        public bool Enabled => enabledState;

        /// <summary>Enabled, the highest-priority enabled behaviour, and its NPC active and conscious.</summary>
        public bool Active => enabledState && Npc != null && Npc.IsActive && Npc.IsConscious && Npc.Behaviour != null && Npc.Behaviour.IsTop(this);

        public void Enable() => enabledState = true;

        public void Disable_Networked(NetworkConnection conn)
        {
            if (!enabledState) return;
            enabledState = false;
            OnDisabled();
        }

        protected virtual void OnDisabled() { }
    }

    public sealed class PursuitBehaviour : BehaviourBase
    {
        public AvatarWeapon Weapon_Gun;

        protected internal override int Priority => 50;

        public void ClearWeapon() => Npc?.Avatar?.SetEquippable("");
    }

    public sealed class BodySearchBehaviour : BehaviourBase
    {
        protected internal override int Priority => 40;
    }

    public sealed class FootPatrolBehaviour : BehaviourBase
    {
        [NonSerialized] public PatrolGroup Group;

        protected internal override int Priority => 10;

        internal void Begin(PatrolGroup group, bool warpToStartPoint)
        {
            Group = group;
            if (!group.Members.Contains(Npc)) group.Members.Add(Npc);
            Enable();
            if (warpToStartPoint && TryGetPost(out var post)) Npc.Movement?.Warp(post);
        }

        public override void Update()
        {
            if (!Active || Group == null || !TryGetPost(out var post)) return;
            if (Group.Members.Count > 0 && Group.Members[0] == Npc && Vector3.Distance(transform.position, post) < 1f)
            {
                Group.CurrentWaypoint = (Group.CurrentWaypoint + 1) % Group.Route.Waypoints.Length;
                if (!TryGetPost(out post)) return;
            }
            if (!Npc.Movement.HasDestination || Vector3.Distance(Npc.Movement.Destination, post) > 0.05f) Npc.Movement.SetDestination(post);
        }

        /// <summary>Where this member walks: its formation place at the group's current waypoint.</summary>
        private bool TryGetPost(out Vector3 post)
        {
            post = default;
            var waypoints = Group?.Route != null ? Group.Route.Waypoints : null;
            if (waypoints == null || waypoints.Length == 0) return false;
            var waypoint = waypoints[((Group.CurrentWaypoint % waypoints.Length) + waypoints.Length) % waypoints.Length];
            if (waypoint == null) return false;
            var slot = Group.Members.IndexOf(Npc);
            post = waypoint.TransformPoint(slot <= 0 ? new Vector3(0.6f, 0f, 0f) : new Vector3(-0.6f, 0f, -1f));
            return true;
        }
    }

    public sealed class FootPatrolRoute : MonoBehaviour
    {
        public string RouteName = "";
        public Il2CppReferenceArray<Transform> Waypoints;
        public int StartWaypointIndex;
    }

    public sealed class PatrolGroup : Il2CppSystem.Object
    {
        public PatrolGroup(FootPatrolRoute route)
        {
            Route = route;
            CurrentWaypoint = route != null ? route.StartWaypointIndex : 0;
        }

        public FootPatrolRoute Route { get; }

        public Il2CppSystem.Collections.Generic.List<NPC> Members { get; } = new();

        public int CurrentWaypoint { get; set; }
    }
}
