/*
 * Replaces the default guns of combat NPCs with hidden, re-tuned copies of game weapon prefabs,
 * one per named profile. Equip records an Assignment keyed by the avatar's native pointer, builds
 * or reuses a template, and points the combat behaviour (and police gun slots) at it. A Harmony
 * prefix/postfix pair on Avatar.SetEquippable and the Refresh method then re-apply the profile
 * stats to the live weapon instance the avatar creates. Forget and Reset undo assignments and drop
 * cached templates.
 */
using System.Linq;
using System.Text.Json;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.AvatarFramework;
using Il2CppScheduleOne.AvatarFramework.Equipping;
using Il2CppScheduleOne.Combat;
using Il2CppScheduleOne.Dialogue;
using Il2CppScheduleOne.Levelling;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.NPCs.Behaviour;
using Il2CppScheduleOne.NPCs.Relation;
using Il2CppScheduleOne.NPCs.Schedules;
using Il2CppScheduleOne.Police;
using Il2CppScheduleOne.ItemFramework;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Events;
using Avatar = Il2CppScheduleOne.AvatarFramework.Avatar;

namespace ScheduleIDifficultyOverhaul;

/// Equips NPCs with tuned copies of native gun models. Advanced profiles use Endgame Arsenal
/// runtime models when that mod is loaded and stat-equivalent native models otherwise.
internal static class NpcArsenal
{
    /// <summary>
    /// Times are in seconds and hit chances are fractions. ShotsPerSecond must be non-zero because
    /// Apply divides by it.
    /// </summary>
    private sealed record Profile(string Id, string NativePath, int Magazine, float Damage,
        float ShotsPerSecond, float Range, float AimSeconds, float NearHitChance, float FarHitChance);

    /// <summary>
    /// OriginalDefault is the weapon to restore on Forget. RequestedPath is the asset path the
    /// avatar is expected to equip for this profile.
    /// </summary>
    private sealed record Assignment(NPC Npc, Profile Profile, AvatarWeapon OriginalDefault,
        AvatarRangedWeapon Template, string RequestedPath)
    {
        /// <summary>
        /// Native pointer of the live weapon last tuned for this NPC. Zero means none yet. Refresh
        /// compares against it to avoid re-applying stats to the same instance.
        /// </summary>
        public nint AppliedWeapon;
    }

    /// <summary>
    /// Profiles whose id starts with "eg_" are advanced. Without the optional arsenal assembly they
    /// fall back to NativePath, a game prefab that takes the same stats.
    /// </summary>
    private static readonly Dictionary<string, Profile> profiles = new(StringComparer.Ordinal)
    {
        ["pistol"] = new("pistol", "Avatar/Equippables/M1911", 7, 24f, 1.8f, 32f, .6f, .70f, .25f),
        ["shotgun"] = new("shotgun", "Avatar/Equippables/PumpShotgun", 6, 42f, .8f, 28f, .7f, .75f, .18f),
        ["eg_auto_pistol"] = new("eg_auto_pistol", "Avatar/Equippables/M1911", 20, 38f, 10f, 45f, .5f, .68f, .18f),
        ["eg_m4"] = new("eg_m4", "Avatar/Equippables/PumpShotgun", 30, 62f, 8.33f, 95f, .7f, .72f, .28f),
        ["eg_sniper"] = new("eg_sniper", "Avatar/Equippables/PumpShotgun", 5, 180f, .8f, 180f, 1.75f, .62f, .32f),
    };
    /// <summary>
    /// Keyed by Avatar.Pointer, so each avatar holds one assignment at a time and a later Equip
    /// overwrites it.
    /// </summary>
    private static readonly Dictionary<nint, Assignment> assigned = [];
    /// <summary>
    /// Keyed by "id:path", so a profile gets a separate template for the arsenal path and for the
    /// native path.
    /// </summary>
    private static readonly Dictionary<string, AvatarRangedWeapon> templates = new(StringComparer.Ordinal);
    private static GameObject? root;
    private static bool initialized;
    private static bool fallbackLogged;
    internal static int ProfileApplicationCount { get; private set; }
    private static bool? arsenalAvailable;
    /// <summary>
    /// Checked lazily on first use and cached. Reset clears the cache so the next check scans the
    /// loaded assemblies again.
    /// </summary>
    private static bool ArsenalAvailable => arsenalAvailable ??= AppDomain.CurrentDomain.GetAssemblies()
        .Any(a => a.GetName().Name == "ScheduleIEndgameArsenal");

    public static void Initialize(Harmony harmony)
    {
        // Patching twice would run both hooks twice per equip.
        if (initialized) return;
        initialized = true;
        // In Harmony, higher priority runs earlier, so this prefix runs early and the postfix runs
        // last and has the final say on stats.
        var prefix = new HarmonyMethod(typeof(NpcArsenal), nameof(BeforeEquip)) { priority = 800 };
        var after = new HarmonyMethod(typeof(NpcArsenal), nameof(AfterEquip)) { priority = 0 };
        harmony.Patch(AccessTools.Method(typeof(Avatar), nameof(Avatar.SetEquippable)), prefix, after);
    }

    public static bool Equip(NPC npc, string id)
    {
        // Runs only on the authoritative side. An unknown id returns false and records nothing.
        if (!GameWorld.IsAuthority || npc == null || npc.Avatar == null || !profiles.TryGetValue(id, out var profile)) return false;
        var behaviour = npc.Behaviour?.CombatBehaviour;
        if (behaviour == null) return false;
        var template = GetTemplate(profile);
        if (template == null) return false;
        var path = profile.Id.StartsWith("eg_", StringComparison.Ordinal) && ArsenalAvailable
            ? "EndgameArsenal/" + profile.Id
            : profile.NativePath;
        // On a repeat Equip the earlier OriginalDefault is kept, so Forget restores the NPC's real
        // weapon rather than a previous template.
        var original = assigned.TryGetValue(npc.Avatar.Pointer, out var previous) ? previous.OriginalDefault : behaviour._defaultWeapon;
        assigned[npc.Avatar.Pointer] = new(npc, profile, original, template, path);
        behaviour.SetDefaultWeapon(template);
        // Police use GunPrefab and their pursuit weapon slot. Other NPCs equip by path, which is
        // the path the prefix matches.
        var officer = npc.TryCast<PoliceOfficer>();
        if (officer != null)
        {
            officer.GunPrefab = template;
            if (officer.PursuitBehaviour != null) officer.PursuitBehaviour.Weapon_Gun = template;
        }
        else
        {
            behaviour.SetWeapon(path);
        }
        // Logged once per session until Reset clears fallbackLogged.
        if (profile.Id.StartsWith("eg_", StringComparison.Ordinal) && !ArsenalAvailable && !fallbackLogged)
        {
            fallbackLogged = true;
            MelonLoader.MelonLogger.Msg("Endgame Arsenal is not loaded: advanced enemy guns use native gun models with the same damage, magazines and firing rates.");
        }
        return true;
    }

    private static AvatarRangedWeapon? GetTemplate(Profile profile)
    {
        var path = profile.Id.StartsWith("eg_", StringComparison.Ordinal) && ArsenalAvailable
            ? "EndgameArsenal/" + profile.Id
            : profile.NativePath;
        var key = profile.Id + ":" + path;
        if (templates.TryGetValue(key, out var cached) && cached != null) return cached;
        // Always loads the game prefab. An arsenal path is only written into AssetPath, so the
        // copy identifies as the requested model.
        var source = Resources.Load<GameObject>(profile.NativePath)?.GetComponent<AvatarRangedWeapon>();
        if (source == null) return null;
        // Clones live under an inactive root, so they stay out of the active scene and are
        // destroyed together on Reset.
        if (root == null)
        {
            root = new GameObject("DifficultyOverhaul_WeaponTemplates");
            root.SetActive(false);
        }
        var gameObject = UnityEngine.Object.Instantiate(source.gameObject, root.transform);
        gameObject.name = "DO_" + profile.Id;
        gameObject.SetActive(false);
        var weapon = gameObject.GetComponent<AvatarRangedWeapon>();
        weapon.AssetPath = path;
        Apply(weapon, profile);
        templates[key] = weapon;
        return weapon;
    }

    /// <summary>
    /// Selects the recorded assignment only when the requested path is this NPC's requested path or
    /// native path. Harmony then passes __state to the postfix.
    /// </summary>
    private static void BeforeEquip(Avatar __instance, string assetPath, out Assignment? __state)
    {
        __state = null;
        if (__instance == null || string.IsNullOrEmpty(assetPath) ||
            !assigned.TryGetValue(__instance.Pointer, out var assignment) || !GameWorld.IsAuthority) return;
        if (assetPath == assignment.RequestedPath || assetPath == assignment.Profile.NativePath) __state = assignment;
    }

    private static void AfterEquip(AvatarEquippable __result, Assignment? __state)
    {
        if (__state is null || __result == null) return;
        var weapon = __result.TryCast<AvatarRangedWeapon>();
        if (weapon != null)
        {
            Apply(weapon, __state.Profile);
            __state.AppliedWeapon = weapon.Pointer;
            // The magazine starts full, so a fresh weapon does not open combat empty or partly
            // loaded.
            weapon.currentAmmo = __state.Profile.Magazine;
        }
    }

    private static void Apply(AvatarRangedWeapon weapon, Profile profile)
    {
        ProfileApplicationCount++;
        weapon.MagazineSize = profile.Magazine;
        weapon.Damage = profile.Damage;
        // Converts the rate into seconds per shot. For example, the pistol's 1.8 shots per second
        // gives about 0.556 s, and eg_m4's 8.33 gives about 0.12 s.
        weapon.MaxFireRate = 1f / profile.ShotsPerSecond;
        weapon.MinUseRange = 2f; weapon.MaxUseRange = profile.Range;
        weapon.CooldownDuration = 1f / profile.ShotsPerSecond;
        weapon.ReloadTime = profile.Id == "eg_sniper" ? 3.5f : 2.3f;
        weapon.HitChance_MinRange = profile.NearHitChance; weapon.HitChance_MaxRange = profile.FarHitChance;
        // The aim window spans 1× to 1.5× AimSeconds. For eg_sniper that is 1.75 to 2.625 s.
        weapon.AimTime_Min = profile.AimSeconds; weapon.AimTime_Max = profile.AimSeconds * 1.5f;
        weapon.MaxMovingShotsBeforeReposition = profile.Id == "eg_sniper" ? 1 : 3;
        // Stationary bursts before repositioning: 8 for eg_m4, 5 for eg_auto_pistol, 2 for the
        // others.
        weapon.MaxStationaryShotsBeforeReposition = profile.Id == "eg_m4" ? 8 : profile.Id == "eg_auto_pistol" ? 5 : 2;
        weapon.CanShootWhileMoving = profile.Id != "eg_sniper";
    }

    public static void Refresh(NPC npc)
    {
        // Only re-tune a newly equipped copy of our own weapon; other equips are left alone.
        if (npc == null || npc.Avatar == null || !assigned.TryGetValue(npc.Avatar.Pointer, out var assignment)) return;
        var current = npc.Avatar.CurrentEquippable;
        if (current == null || current.Pointer == assignment.AppliedWeapon) return; // ours is already equipped
        var weapon = current.TryCast<AvatarRangedWeapon>();
        if (weapon != null)
        {
            var path = weapon.AssetPath;
            // Only our own native-path or Endgame Arsenal replacement.
            if (path == assignment.RequestedPath || path == assignment.Profile.NativePath)
            {
                Apply(weapon, assignment.Profile);
                assignment.AppliedWeapon = weapon.Pointer;
            }
        }

    }

    public static void Forget(NPC? npc)
    {
        // Remove both takes the entry out and returns it. An NPC without an assignment is left
        // untouched.
        if (npc == null || npc.Avatar == null || !assigned.Remove(npc.Avatar.Pointer, out var assignment)) return;
        npc.TryCast<PoliceOfficer>()?.PursuitBehaviour?.ClearWeapon();
        // Restore the weapon that was the original default.
        npc.Behaviour?.CombatBehaviour?.SetDefaultWeapon(assignment.OriginalDefault);
        // Clears the current weapon so the NPC re-equips from the restored default.
        npc.Behaviour?.CombatBehaviour?.ClearWeapon();
    }

    public static void Reset()
    {
        // ToArray takes a snapshot because Forget removes entries during the loop. A failure on
        // one NPC is swallowed so the rest still reset.
        foreach (var assignment in assigned.Values.ToArray())
        {
            try { Forget(assignment.Npc); } catch { }
        }
        assigned.Clear(); templates.Clear();
        // Destroying the root also destroys every cached template clone. The next GetTemplate call
        // rebuilds the root.
        if (root != null) UnityEngine.Object.Destroy(root);
        root = null; fallbackLogged = false; arsenalAvailable = null;
        ProfileApplicationCount = 0;
    }
}
