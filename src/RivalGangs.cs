/*
 * Runs periodic rival-gang attacks on the host by borrowing unspawned cartel gunmen from the
 * game's goon pool, arming them and sending them after a hired dealer or a player. Update drives
 * the cycle: schedule a random delay, then try to begin, then step the live attack until the squad
 * is down, the target is lost with no player nearby, the duration runs out or the faction is
 * disabled. Every borrowed actor is wrapped in a BorrowedGoon and registered in the static owned
 * map by its native pointer. Each path that ends an attack goes through EndAttack, which releases
 * each actor so its combat settings and mates are restored and it goes back to the pool.
 */
using System;
using HarmonyLib;
using Il2CppFishNet.Connection;
using Il2CppFishNet.Object;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.AvatarFramework.Equipping;
using Il2CppScheduleOne.Cartel;
using Il2CppScheduleOne.Combat;
using Il2CppScheduleOne.Core.Avatar;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.NPCs.Behaviour;
using Il2CppScheduleOne.Persistence.Datas;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Quests;
using MelonLoader;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AI;

namespace ScheduleIDifficultyOverhaul;

/// <summary>
/// Reinforcement attacks that use native cartel NPCs borrowed from the game's
/// pool. Each borrowed actor's loadout and combat settings are restored on release.
/// </summary>
internal sealed partial class RivalGangs
{
    /// <summary>
    /// OutfitIndex is reduced modulo the wardrobe size when applied, and Weapons is cycled by squad
    /// slot, so a fourth gunman gets the first entry again.
    /// </summary>
    private sealed record Faction(string Name, string Origin, int OutfitIndex, string[] Weapons);

    /// <summary>
    /// Shared by all instances and keyed by the native CartelGoon pointer rather than the wrapper
    /// object; TryBegin adds entries and Release removes them.
    /// </summary>
    private static readonly Dictionary<nint, BorrowedGoon> owned = new();
    private static readonly Faction Benzies = new("Benzies Family", "Hyland Point", 0,
        ["pistol", "shotgun", "pistol"]);
    private static readonly Faction Mexican = new("Sierra Roja", "Mexico", 1,
        ["eg_auto_pistol", "shotgun", "eg_auto_pistol"]);
    /// <summary>
    /// For Colombian squads at pressure 0.75 or above, the first gunman's eg_m4 is swapped for
    /// eg_sniper in TryBegin.
    /// </summary>
    private static readonly Faction Colombian = new("Costa Verde", "Colombia", 2,
        ["eg_m4", "pistol", "eg_m4"]);
    /// <summary>
    /// Guards Initialize so the Despawn prefix is patched in only once per process.
    /// </summary>
    private static bool initialized;
    private static nint storyCartel;
    private static Quest_DefeatCartel? storyQuest;

    private readonly Func<GangOptions> options;
    private readonly Action<string> notify;
    private readonly DealerRobbery dealerRobbery;
    private readonly System.Random random = new();
    /// <summary>
    /// Holds every actor borrowed for the current attack, released ones included, until EndAttack
    /// clears it.
    /// </summary>
    private readonly List<BorrowedGoon> attackers = new();
    /// <summary>
    /// Scratch buffer refilled on each evaluation with the attackers still able to fight; capacity
    /// 5 matches the squad size clamp.
    /// </summary>
    private readonly List<BorrowedGoon> aliveAttackers = new(5);
    /// <summary>
    /// Game time at which the next scheduled attack may start; it only counts while scheduled is
    /// true.
    /// </summary>
    private float nextAttack;
    private float endsAt;
    /// <summary>
    /// nextRefresh throttles weapon refresh and re-arming to every 2 seconds, while nextEvaluation
    /// throttles the whole attack step to every 0.25 seconds.
    /// </summary>
    private float nextRefresh;
    private float nextEvaluation;
    private bool scheduled;
    private Faction? currentFaction;
    private Target? currentTarget;
    /// <summary>
    /// Only reset by Reset, so after four logged warnings later failures stay silent for the rest
    /// of the session.
    /// </summary>
    private int failures;

    /// <summary>Installs one authoritative Despawn hook for all vanilla and borrowed cartel NPCs.</summary>
    internal static void Initialize(Harmony harmony)
    {
        // Repeat calls return at once, so the patches and the DealerRobbery hooks are installed a
        // single time.
        if (initialized)
            return;
        DealerRobbery.Initialize(harmony);

        // The same prefix guards both the server and the client despawn paths.
        var guard = new HarmonyMethod(typeof(RivalGangs), nameof(BeforeNativeDespawn));
        harmony.Patch(AccessTools.Method(typeof(CartelGoon), nameof(CartelGoon.Despawn)),
            prefix: guard);
        harmony.Patch(AccessTools.Method(typeof(CartelGoon), nameof(CartelGoon.Despawn_Client)),
            prefix: guard);
        initialized = true;
    }

    public RivalGangs(Func<GangOptions> options, Action<string> notify)
    {
        this.options = options;
        this.notify = notify;
        dealerRobbery = new(notify);
    }

    /// <summary>True from spawn until the complete borrowed squad is retired.</summary>
    public bool HasActiveEvent => currentFaction != null;

    /// <summary>
    /// statusCount starts at -1, a value a live count can never have, so the next UpdateStatus call
    /// always rebuilds the line.
    /// </summary>
    private string statusText = "";
    private string targetLabel = "";
    private int statusCount = -1;

    /// <summary>The current HUD line; intentionally empty between events.</summary>
    public string StatusText => statusText;

    /// <summary>
    /// The borrowed cartel actor attributed by native combat damage for the
    /// current Gang Attack.
    /// </summary>
    internal NetworkObject? ActiveAttackSource
    {
        get
        {
            // Returns the first live attacker's object; after EndAttack the roster is empty and
            // this yields null.
            foreach (var goon in attackers)
            {
                if (!goon.Released && IsFighting(goon.Goon))
                    return goon.Goon.NetworkObject;
            }
            return null;
        }
    }

    /// <summary>Advances pool acquisition, live combat and unconditional cleanup.</summary>
    public void Update(float now, float pressure, bool allowStart = true)
    {
        // Settings are read fresh on every tick, so turning off all three factions ends a running
        // attack and drops the schedule through Reset.
        var config = options();
        if (!config.EnableBenzies && !config.EnableMexican && !config.EnableColombian)
        {
            Reset();
            return;
        }

        var local = Player.Local;
        // Nothing runs until the local player is server-initialized, so clients never borrow
        // actors and state is left untouched.
        if (local == null || !local.IsServerInitialized)
            return;

        try
        {
            // Active attack takes priority; otherwise the first tick only schedules, and a due
            // start that fails retries after 45 seconds. With allowStart false, a due attack waits
            // without being rescheduled.
            if (HasActiveEvent)
                UpdateAttack(now, pressure, config);
            else if (!scheduled)
                ScheduleNext(now, pressure, config);
            else if (allowStart && now >= nextAttack && !TryBegin(now, pressure, config))
                nextAttack = now + 45f;
        }
        catch (Exception ex)
        {
            // Post-increment means counts 0 to 3 log, so four warnings at most; every failure
            // still ends the attack and retries after 90 seconds.
            if (failures++ < 4)
                MelonLogger.Warning($"Rival gang attack interrupted: {ex.GetType().Name}: {ex.Message}");
            EndAttack(null);
            nextAttack = now + 90f;
            scheduled = true;
        }
    }

    /// <summary>Releases every live actor before a menu or save switch can observe it.</summary>
    public void Reset()
    {
        EndAttack(null);
        scheduled = false;
        nextAttack = 0f;
        failures = 0;
        storyCartel = IntPtr.Zero;
        storyQuest = null;
    }

    /// <summary>
    /// Starts a test attack by the chosen faction against the chosen target.
    /// </summary>
    public bool TryForceAttack(string faction, string targetQuery, float now,
        float pressure, out string message)
    {
        message = "";
        // Tests require this process to be the authority with exactly one player in the list.
        if (!GameWorld.IsAuthority || Player.Local == null ||
            !Player.Local.IsServerInitialized || Player.PlayerList == null ||
            Player.PlayerList.Count != 1)
        {
            message = "Gang tests require a loaded single-player host.";
            return false;
        }
        if (HasActiveEvent)
        {
            message = "A gang attack is already active. Cancel it before starting another.";
            return false;
        }

        try
        {
            var config = options();
            // A null faction counts as random; input is trimmed and lower-cased before matching.
            var key = (faction ?? "random").Trim().ToLowerInvariant();
            if (key is not ("benzies" or "mexican" or "colombian" or "random"))
            {
                message = "Use faction benzies, mexican, colombian or random.";
                return false;
            }
            Faction? chosenFaction = key switch
            {
                "benzies" => Benzies,
                "mexican" => Mexican,
                "colombian" => Colombian,
                "random" => EnabledFactions(config) is { Count: > 0 } enabled
                    ? enabled[random.Next(enabled.Count)]
                    : null,
                _ => null
            };
            if (chosenFaction == null || !IsFactionEnabled(chosenFaction, config))
            {
                // The story message wins for a disabled Benzies, otherwise null means no enabled
                // faction and anything else means the chosen one is switched off.
                message = chosenFaction == Benzies && !BenziesAllowedByStory
                    ? "The Benzies Family was defeated in this save's native story and cannot return."
                    : chosenFaction == null
                        ? "Enable at least one available gang faction first."
                        : $"Enable {chosenFaction.Name} in the difficulty settings first.";
                return false;
            }

            // A null query defaults to a player attack.
            var query = (targetQuery ?? "player").Trim();
            Target? target;
            if (query.Equals("player", StringComparison.OrdinalIgnoreCase))
            {
                var player = ValidPlayers().FirstOrDefault();
                target = player == null ? null : new Target(player);
                if (target == null)
                {
                    message = "Stand outdoors while awake and free to test a player attack.";
                    return false;
                }
            }
            else if (query.Equals("dealer", StringComparison.OrdinalIgnoreCase) ||
                     query.StartsWith("dealer:", StringComparison.OrdinalIgnoreCase))
            {
                // "dealer" alone has length 6 and leaves the name empty; "dealer:Ann Lee" is cut
                // after the seven-character prefix, giving "Ann Lee".
                var name = query.Length > 6 ? query[7..].Trim() : "";
                var dealers = ValidDealers().ToArray();
                if (name.Length > 0)
                {
                    // An exact full-name match wins; only when none exists does a substring search
                    // run, and more than one hit is rejected with the candidates listed.
                    var exact = dealers.Where(d => d.FullName.Equals(name,
                        StringComparison.OrdinalIgnoreCase)).ToArray();
                    dealers = exact.Length > 0
                        ? exact
                        : dealers.Where(d => d.FullName.IndexOf(name,
                            StringComparison.OrdinalIgnoreCase) >= 0).ToArray();
                    if (dealers.Length > 1)
                    {
                        message = "Dealer name is ambiguous. Use a full name: " +
                                  string.Join(", ", dealers.Select(d => d.FullName));
                        return false;
                    }
                }
                // With no name given, a random dealer among all valid ones is picked.
                target = dealers.Length == 0 ? null : new Target(dealers[random.Next(dealers.Length)]);
                if (target == null)
                {
                    message = name.Length == 0
                        ? "No hired dealer is currently outdoors and available."
                        : $"No hired, available outdoor dealer matches '{name}'.";
                    return false;
                }
            }
            else
            {
                message = "Use target player, dealer or dealer:Full Name.";
                return false;
            }

            return TryBegin(now, pressure, config, chosenFaction, target, out message);
        }
        catch (Exception ex)
        {
            // Same rollback as in Update: any partly built squad is released and the next
            // scheduled start is pushed 90 seconds out.
            EndAttack(null);
            nextAttack = now + 90f;
            scheduled = true;
            message = $"Gang test failed: {ex.Message}";
            MelonLogger.Warning(message);
            return false;
        }
    }

    /// <summary>
    /// Scheduled path: the target is chosen before the faction, and a random enabled faction is
    /// used with its message discarded.
    /// </summary>
    private bool TryBegin(float now, float pressure, GangOptions config)
    {
        var target = ChooseTarget();
        if (target == null)
            return false;
        var enabled = EnabledFactions(config);
        if (enabled.Count == 0)
            return false;
        return TryBegin(now, pressure, config, enabled[random.Next(enabled.Count)],
            target, out _);
    }

    private bool TryBegin(float now, float pressure, GangOptions config,
        Faction faction, Target target, out string message)
    {
        message = "";
        if (faction == Benzies && !BenziesAllowedByStory)
        {
            message = "The Benzies Family was defeated in this save's native story and cannot return.";
            return false;
        }
        var pool = Cartel.Instance?.GoonPool;
        // UnspawnedGoonCount of zero means every pooled gunman is already out, so nothing can be
        // borrowed.
        if (pool == null || pool.UnspawnedGoonCount == 0 || pool.unspawnedGoons == null)
        {
            message = "The cartel pool has no free gunmen. Wait for the current vanilla cartel event to end.";
            return false;
        }

        // The vanilla director may hold unspawned actors before its first
        // event spawns them. Preserve one for it.
        var available = pool.UnspawnedGoonCount;
        var pressureValue = Mathf.Clamp01(pressure);
        var desired = Mathf.Clamp(config.SquadSize, 1, 5);
        // Example: 4 free and squad size 5 gives reserve 1 and count 3; with a single free gunman
        // the reserve is dropped and count is 1.
        var reserve = available > 1 ? 1 : 0;
        var count = Math.Min(desired, available - reserve);
        // May return fewer points than requested; the spawn loop stops at spawnPoints.Count, so
        // the squad can be smaller than count.
        var spawnPoints = FindSpawnPoints(target.Position, count);
        if (spawnPoints.Count == 0)
        {
            message = "No reachable outdoor spawn points were found near the target. Move to an open street and retry.";
            return false;
        }

        // Set before spawning so HasActiveEvent is true and a thrown error lets the caller's
        // EndAttack release anything already borrowed.
        currentFaction = faction;
        currentTarget = target;
        targetLabel = target.Label;
        // Duration is clamped to 30 to 900 seconds.
        endsAt = now + Mathf.Clamp(config.DurationSeconds, 30f, 900f);
        nextRefresh = now + 2f;
        // Setting this to now lets the first UpdateAttack evaluate immediately.
        nextEvaluation = now;

        // Attempts are capped by the free count at the start, so null spawns cannot loop forever;
        // the point index is attackers.Count, so a rejected actor's slot is reused by the next
        // one.
        for (int expected = pool.UnspawnedGoonCount, attempt = 0;
             attempt < expected && attackers.Count < spawnPoints.Count; attempt++)
        {
            var spawned = pool.SpawnGoon(spawnPoints[attackers.Count]);
            if (spawned == null)
                continue;

            // Construction only borrows the native object. Any failure between
            // here and completion must return that physical actor to the pool
            // instead of leaving it in the hidden custom roster.
            BorrowedGoon actor;
            try
            {
                actor = new(spawned);
            }
            catch
            {
                try { if (spawned.IsGoonSpawned) spawned.Despawn(); }
                catch (Exception ex) { MelonLogger.Warning($"Gang spawn rollback: {ex.Message}"); }
                throw;
            }
            // Registered right after wrapping so the actor is tracked before any later step can
            // fail.
            owned[spawned.Pointer] = actor;
            attackers.Add(actor);

            // Native spawn can leave a pooled data record dead. Always rebuild
            // it before arming combat.
            try
            {
                var health = spawned.Health;
                if (health == null || !spawned.IsServerInitialized)
                {
                    actor.Release();
                    attackers.Remove(actor);
                    continue;
                }
                // A dead or knocked-out body is revived; a standing one is healed to full.
                if (health.IsDead || health.IsKnockedOut) health.Revive();
                else health.RestoreHealth();
                if (actor.Released || !IsFighting(spawned))
                {
                    actor.Release();
                    attackers.Remove(actor);
                    continue;
                }
            }
            catch (Exception ex)
            {
                actor.Release();
                attackers.Remove(actor);
                MelonLogger.Warning($"Gang pooled actor revival: {ex.Message}");
                continue;
            }

            var appearance = pool.GetRandomAppearance();
            if (appearance != null)
            {
                var wardrobe = appearance.IsMale ? pool._maleOutfits : pool._femaleOutfits;
                if (wardrobe != null && wardrobe.Length > 0)
                {
                    // Example: Colombian index 2 with two outfits gives clothing index 0.
                    appearance.ClothingIndex =
                        faction.OutfitIndex % wardrobe.Length;
                }
                spawned.ConfigureGoonSettings(null, appearance);
            }

            var combat = spawned.Behaviour?.CombatBehaviour;
            if (combat == null)
            {
                actor.Release();
                attackers.Remove(actor);
                continue;
            }
            // These overrides keep the gunman chasing across 120 units and through any number of
            // hits; BorrowedGoon saved the originals at construction for Restore.
            combat.GiveUpRange = 120f;
            combat.GiveUpAfterSuccessfulHits = int.MaxValue;
            combat.DefaultSearchTime = 35f;

            // attackers.Count - 1 is this actor's zero-based slot, so the weapon list repeats
            // across the squad.
            var weaponId = faction.Weapons[(attackers.Count - 1) % faction.Weapons.Length];
            if (faction == Colombian && pressureValue >= 0.75f && attackers.Count == 1)
                weaponId = "eg_sniper";
            NpcArsenal.Equip(spawned, weaponId);

            combat.SetTargetAndEnable_Server(target.Object!);
            spawned.SendWorldSpaceDialogue(faction.Name, 7f);
        }

        if (attackers.Count == 0)
        {
            EndAttack(null);
            message = "No pooled gunman could be readied. Check the mod log and retry.";
            return false;
        }

        // Links every pair both ways, giving n times n-1 links for n gunmen; each actor records
        // its mates so Restore can undo both directions.
        foreach (var first in attackers)
        {
            foreach (var second in attackers)
            {
                if (first == second)
                    continue;
                first.Goon.AddGoonMate(second.Goon);
                first.Mates.Add(second.Goon);
            }
        }
        // target.Dealer is null for a player target; OwnsActiveAttacker is passed as a callback
        // tied to this squad.
        dealerRobbery.Begin(target.Dealer!, faction.Name, OwnsActiveAttacker);
        UpdateStatus(attackers.Count);
        // The same text is returned to the caller and sent through notify.
        message = $"{faction.Name} ({faction.Origin}) sent {attackers.Count} gunmen after {target.Label}. Fight them or escape.";
        notify(message);
        return true;
    }

    private static List<Faction> EnabledFactions(GangOptions config)
    {
        var factions = new List<Faction>(3);
        // Benzies is only offered while BenziesAllowedByStory holds, whatever the setting says.
        if (config.EnableBenzies && BenziesAllowedByStory)
            factions.Add(Benzies);
        if (config.EnableMexican)
            factions.Add(Mexican);
        if (config.EnableColombian)
            factions.Add(Colombian);
        return factions;
    }

    private static bool IsFactionEnabled(Faction faction, GangOptions config) =>
        faction == Benzies ? config.EnableBenzies && BenziesAllowedByStory :
        faction == Mexican ? config.EnableMexican : config.EnableColombian;

    private bool OwnsActiveAttacker(NetworkObject? source)
    {
        // A Benzies squad stops counting as soon as the story forbids the faction.
        if (!HasActiveEvent || source == null ||
            (currentFaction == Benzies && !BenziesAllowedByStory))
            return false;
        // Natively in combat excludes armed bystanders. Use the NetworkObject,
        // not the CartelGoon wrapper: Il2Cpp wrapper instances differ across
        // lookups while the native actor pointer identifies the same victim.
        foreach (var attacker in attackers)
        {
            if (!attacker.Released && IsFighting(attacker.Goon) &&
                attacker.Goon.NetworkObject != null &&
                attacker.Goon.NetworkObject.Pointer == source.Pointer)
                return true;
        }
        return false;
    }

    private void UpdateAttack(float now, float pressure, GangOptions config)
    {
        // Nothing to step between events.
        if (currentFaction is not { } faction)
            return;
        if (now < nextEvaluation)
            return;
        // Work below runs at most four times per second.
        nextEvaluation = now + .25f;
        // A faction switched off mid-attack ends the attack silently and schedules the next.
        if (!IsFactionEnabled(faction, config))
        {
            EndAttack(null);
            ScheduleNext(now, pressure, config);
            return;
        }

        aliveAttackers.Clear();
        foreach (var goon in attackers)
        {
            if (!goon.Released && IsFighting(goon.Goon))
                aliveAttackers.Add(goon);
        }
        // Defeat is declared when no borrowed actor is still spawned, conscious and alive.
        if (aliveAttackers.Count == 0)
        {
            EndAttack(faction.Name + "'s attack was defeated.");
            ScheduleNext(now, pressure, config);
            return;
        }

        if (currentTarget == null || !currentTarget.IsValid)
        {
            // When the target is lost, the same squad turns on the nearest
            // outdoor player instead of finishing early.
            dealerRobbery.End();
            // Looks for a valid player within 45 units of the first living attacker, the nearest
            // winning.
            var fallback = ChoosePlayerNear(aliveAttackers[0].Goon.transform.position, 45f);
            if (fallback == null)
            {
                EndAttack(faction.Name + "'s attack ended.");
                ScheduleNext(now, pressure, config);
                return;
            }
            currentTarget = fallback;
            targetLabel = fallback.Label;
            // Forces the HUD line to pick up the new target name on the next UpdateStatus.
            statusCount = -1;
            foreach (var goon in aliveAttackers)
                goon.Goon.Behaviour?.CombatBehaviour?.SetTargetAndEnable_Server(fallback.Object!);
        }
        // The duration limit is checked after retargeting, so a withdrawn squad never gets a new
        // target.
        if (now >= endsAt)
        {
            EndAttack(faction.Name + "'s gunmen withdrew.");
            ScheduleNext(now, pressure, config);
            return;
        }
        UpdateStatus(aliveAttackers.Count);

        if (now < nextRefresh)
            return;
        nextRefresh = now + 2f;
        foreach (var goon in aliveAttackers)
        {
            NpcArsenal.Refresh(goon.Goon);
            var combat = goon.Goon.Behaviour?.CombatBehaviour;
            // A gunman whose combat behaviour switched itself off is re-armed against the current
            // target.
            if (combat != null && !combat.Enabled && currentTarget != null)
                combat.SetTargetAndEnable_Server(currentTarget.Object!);
        }
    }

    private void UpdateStatus(int alive)
    {
        // The string is rebuilt only when the alive count changes or statusCount was reset to -1.
        if (currentFaction == null || statusCount == alive)
            return;
        statusCount = alive;
        statusText = $"{currentFaction.Name}: {alive} attackers hunting {targetLabel}";
    }

    private void ScheduleNext(float now, float pressure, GangOptions config)
    {
        // Min is clamped to 30 to 14400 seconds and max to at least min; with min 600 and max 300
        // the delay is exactly 600.
        var min = Mathf.Clamp(config.MinIntervalSeconds, 30f, 14400f);
        var max = Mathf.Clamp(config.MaxIntervalSeconds, min, 14400f);
        var value = min + (float)random.NextDouble() * (max - min);

        nextAttack = now + value;
        scheduled = true;
    }

    private void EndAttack(string? message)
    {
        // Each actor is released inside its own try so one failure cannot leave the rest borrowed.
        dealerRobbery.End();
        foreach (var goon in attackers)
        {
            try
            {
                if (!goon.Released && goon.Goon != null)
                    goon.Release();
            }
            catch (Exception ex) { MelonLogger.Warning($"Gang actor cleanup: {ex.Message}"); }
        }
        attackers.Clear();
        aliveAttackers.Clear();
        currentFaction = null;
        currentTarget = null;
        endsAt = 0f;
        nextEvaluation = 0f;
        statusCount = -1;
        statusText = "";
        targetLabel = "";
        // Null or blank messages end the attack silently, as Reset and the error paths do.
        if (!string.IsNullOrWhiteSpace(message))
            notify(message);
    }

    private Target? ChooseTarget()
    {
        var dealers = ValidDealers().Select(d => new Target(d)).ToList();
        // When dealers exist, half the time one of them is picked; otherwise a player is chosen,
        // and dealers are the last fallback when no player qualifies.
        if (dealers.Count > 0 && random.NextDouble() < .5)
            return dealers[random.Next(dealers.Count)];

        var players = ValidPlayers().ToArray();
        if (players.Length > 0)
            return new Target(players[random.Next(players.Length)]);
        return dealers.Count == 0 ? null : dealers[random.Next(dealers.Count)];
    }

    private static IEnumerable<Dealer> ValidDealers()
    {
        var all = Dealer.AllPlayerDealers;
        if (all == null)
            yield break;
        foreach (var dealer in all)
        {
            // Only recruited, active, conscious dealers out on foot, outside buildings and
            // vehicles, and targetable qualify.
            if (dealer != null && dealer.IsRecruited && dealer.IsActive &&
                dealer.IsConscious && !dealer.isInBuilding && !dealer.IsInVehicle &&
                dealer.IsCurrentlyTargetable)
                yield return dealer;
        }
    }

    private static Target? ChoosePlayerNear(Vector3 point, float distance)
    {
        // Compares squared distances, so 45 units means anything within 2025 squared units; the
        // nearest qualifying player wins.
        var player = ValidPlayers()
            .OrderBy(p => (p.transform.position - point).sqrMagnitude)
            .FirstOrDefault(p => (p.transform.position - point).sqrMagnitude <= distance * distance);
        return player == null ? null : new Target(player);
    }

    private static IEnumerable<Player> ValidPlayers()
    {
        var players = Player.PlayerList;
        if (players == null)
            yield break;
        foreach (var player in players)
        {
            // CurrentProperty being null is taken as the player being outdoors.
            if (player != null && player.PlayerLoaded && !player.IsSleeping &&
                !player.IsArrested && !player.IsUnconscious &&
                player.IsCurrentlyTargetable && player.CurrentProperty == null)
                yield return player;
        }
    }

    /// <summary>Samples outdoor floor clear of the target and reachable from it.</summary>
    private List<Vector3> FindSpawnPoints(Vector3 target, int count)
    {
        var points = new List<Vector3>(count);
        // The target must stand within 4 units of walkable floor, or no points are returned.
        if (!NavMesh.SamplePosition(target, out var targetFloor, 4f, NavMesh.AllAreas))
            return points;

        var path = new NavMeshPath();
        for (int attempt = 0; attempt < 40 && points.Count < count; attempt++)
        {
            // Each attempt picks a random point on a ring 18 to 28 units from the target.
            var angle = (float)random.NextDouble() * Mathf.PI * 2f;
            var distance = 18f + (float)random.NextDouble() * 10f;
            var approx = target + new Vector3(Mathf.Cos(angle) * distance, 0f,
                Mathf.Sin(angle) * distance);
            // Rejected when off the mesh, more than 4 units higher or lower than the target,
            // closer than 12 units, within 2 units of an earlier point, or without a complete path
            // to the target's floor.
            if (!NavMesh.SamplePosition(approx, out var spawnHit, 5f, NavMesh.AllAreas) ||
                Mathf.Abs(spawnHit.position.y - target.y) > 4f ||
                Vector3.Distance(spawnHit.position, target) < 12f ||
                points.Any(p => (p - spawnHit.position).sqrMagnitude < 4f) ||
                !NavMesh.CalculatePath(spawnHit.position, targetFloor.position, NavMesh.AllAreas, path) ||
                path.status != NavMeshPathStatus.PathComplete)
                continue;

            points.Add(spawnHit.position);
        }
        return points;
    }

    /// <summary>
    /// Counts only spawned, active, conscious actors with a Health component that is neither dead
    /// nor knocked out.
    /// </summary>
    private static bool IsFighting(CartelGoon? goon) =>
        goon != null && goon.IsGoonSpawned && goon.IsActive && goon.IsConscious &&
        goon.Health != null && !goon.Health.IsDead && !goon.Health.IsKnockedOut;

    /// <summary>The player or hired dealer a squad is sent after.</summary>
    private sealed class Target
    {
        /// <summary>
        /// Each constructor sets exactly one of these, so members check player first and otherwise
        /// use dealer.
        /// </summary>
        private readonly Player? player;
        private readonly Dealer? dealer;

        public Target(Player player)
        {
            this.player = player;
        }

        public Target(Dealer dealer)
        {
            this.dealer = dealer;
        }

        internal Dealer? Dealer => dealer;

        public NetworkObject Object =>
            player != null ? player.NetworkObject : dealer!.NetworkObject;

        public Vector3 Position =>
            player != null ? player.transform.position : dealer!.transform.position;

        public string Label =>
            player != null ? player.PlayerName : "dealer " + dealer?.FullName;

        /// <summary>
        /// Unlike ValidPlayers, a player target is not required to be outdoors, and a dealer target
        /// is not checked for being in a vehicle.
        /// </summary>
        public bool IsValid =>
            player != null
                ? player.PlayerLoaded && !player.IsUnconscious && !player.IsArrested &&
                  !player.IsSleeping && player.IsCurrentlyTargetable
                : dealer != null && dealer.IsRecruited && dealer.IsActive &&
                  dealer.IsConscious && !dealer.isInBuilding && dealer.IsCurrentlyTargetable;
    }

    /// <summary>
    /// A pooled cartel actor on loan to a gang attack. Remembers the native
    /// combat settings so they can be put back when the actor is released.
    /// </summary>
    private sealed class BorrowedGoon
    {
        /// <summary>
        /// The combat values below are a snapshot from construction, taken before TryBegin applies
        /// its overrides.
        /// </summary>
        public readonly CartelGoon Goon;
        private readonly CombatBehaviour? combat;
        private readonly AvatarWeapon? defaultWeapon;
        private readonly float giveUpRange;
        private readonly int giveUpAfterHits;
        private readonly float searchTime;

        public bool Released { get; private set; }

        public readonly List<CartelGoon> Mates = new();

        public BorrowedGoon(CartelGoon goon)
        {
            Goon = goon;
            combat = goon.Behaviour?.CombatBehaviour;
            defaultWeapon = combat?._defaultWeapon;
            // Missing combat leaves zeros here, but Restore only writes them back when combat
            // exists.
            giveUpRange = combat?.GiveUpRange ?? 0f;
            giveUpAfterHits = combat?.GiveUpAfterSuccessfulHits ?? 0;
            searchTime = combat?.DefaultSearchTime ?? 0f;
        }

        /// <summary>Called when the game itself despawns the actor.</summary>
        internal void OnNativeDespawn()
        {
            // The game is already despawning this actor, so only settings and mates are restored,
            // without a second despawn.
            if (Released)
                return;
            Released = true;
            Cleanup(Restore);
        }

        /// <summary>Stops combat, restores native settings and returns the actor to the pool.</summary>
        public void Release()
        {
            if (Released)
                return;
            // Set first so any reentrant call returns at once.
            Released = true;
            owned.Remove(Goon.Pointer);
            if (Goon.IsServerInitialized && Goon.IsGoonSpawned)
            {
                // Combat is stopped before restoring, and the despawn comes last so the actor goes
                // back to the pool with its own settings.
                Cleanup(() => combat?.Disable_Networked(null));
                Restore();
                Cleanup(() => Goon.Despawn());
                return;
            }
            // An actor that is no longer spawned or server-initialized only gets its settings
            // back.
            Restore();
        }

        private void Restore()
        {
            // Removes the link in both directions, skipping mates that are already gone.
            foreach (var mate in Mates)
            {
                if (mate == null)
                    continue;
                Cleanup(() => Goon.RemoveGoonMate(mate));
                Cleanup(() => mate.RemoveGoonMate(Goon));
            }
            Mates.Clear();
            Cleanup(() => NpcArsenal.Forget(Goon));
            if (combat != null)
            {
                Cleanup(() => combat._defaultWeapon = defaultWeapon);
                Cleanup(() => combat.GiveUpRange = giveUpRange);
                Cleanup(() => combat.GiveUpAfterSuccessfulHits = giveUpAfterHits);
                Cleanup(() => combat.DefaultSearchTime = searchTime);
            }
        }

        /// <summary>
        /// Swallows and logs each failure so every remaining restore step still runs.
        /// </summary>
        private static void Cleanup(Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                MelonLogger.Warning($"Gang actor restoration: {ex.Message}");
            }
        }
    }
}
