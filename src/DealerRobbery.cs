/*
 * Empties a dealer's item slots and cash when a tracked attacker knocks out or kills that dealer
 * during an encounter opened by Begin. Harmony patches around the NPC impact RPC record, per
 * thread, which encounter and attacker the running impact belongs to. Prefixes on NPCHealth.Die
 * and KnockOut read that record, ask GangPolicy.CanRobDealer whether the defeat qualifies, then
 * mark the encounter Applied and run Seize. Encounters sit in a static dictionary shared by all
 * instances; each instance tracks one current encounter, which Begin replaces and End unregisters.
 * Seize publishes LastResult and EventCount and reports through the encounter's notify callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using MelonLoader;
using Il2CppFishNet.Object;
using Il2CppScheduleOne.Combat;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.PlayerScripts;

namespace ScheduleIDifficultyOverhaul;

/// <summary>
/// Summary of one robbery: units and cash taken, whether the slots and cash ended empty, and how
/// many removal steps failed.
/// </summary>
internal sealed record DealerRobberyResult(
    string DealerId,
    string DealerName,
    string Faction,
    long ItemUnits,
    double Cash,
    bool InventoryEmpty,
    bool CashEmpty,
    int Failures);

internal sealed class DealerRobbery(Action<string> notify)
{
    /// <summary>
    /// Active is cleared by End. Once Applied is set, BeforeImpact ignores further impacts on this
    /// dealer.
    /// </summary>
    private sealed class Encounter(
        Dealer dealer,
        string faction,
        Func<NetworkObject, bool> ownsAttacker,
        Action<string> notify)
    {
        internal readonly Dealer Dealer = dealer;
        internal readonly string Faction = faction;
        internal readonly Func<NetworkObject, bool> OwnsAttacker = ownsAttacker;
        internal readonly Action<string> Notify = notify;
        internal bool Active = true;
        internal bool Applied;
    }

    /// <summary>
    /// WasConscious is read before the impact runs, so the policy can check that the dealer was
    /// still up before this hit.
    /// </summary>
    private sealed record ImpactContext(Encounter Encounter, NetworkObject Source, bool WasConscious);

    /// <summary>
    /// Keyed by the dealer's native pointer, which the patches compare against __instance.Pointer.
    /// </summary>
    private static readonly Dictionary<IntPtr, Encounter> encounters = [];
    /// <summary>
    /// Each thread has its own context, and it is non-null only while a qualifying impact RPC runs
    /// on that thread.
    /// </summary>
    [ThreadStatic] private static ImpactContext? impactContext;
    private static bool initialized;
    private readonly Action<string> notify = notify;
    private Encounter? current;

    internal static DealerRobberyResult? LastResult { get; private set; }
    internal static int EventCount { get; private set; }

    internal static void Initialize(HarmonyLib.Harmony harmony)
    {
        // Guards against patching the same methods twice when Initialize is called again.
        if (initialized) return;
        // Adds a prefix, a postfix and a finalizer; the transpiler slot is null.
        harmony.Patch(
            AccessTools.Method(typeof(NPC), "RpcLogic___ReceiveImpact_427288424"),
            new HarmonyMethod(typeof(DealerRobbery), nameof(BeforeImpact)),
            new HarmonyMethod(typeof(DealerRobbery), nameof(AfterImpact)),
            null,
            new HarmonyMethod(typeof(DealerRobbery), nameof(FinalizeImpact)));
        // The same prefix reads the impact context for both a death and a knockout.
        var readDefeat = new HarmonyMethod(typeof(DealerRobbery), nameof(BeforeDefeat));
        harmony.Patch(
            AccessTools.Method(typeof(NPCHealth), "Die"),
            readDefeat);
        harmony.Patch(
            AccessTools.Method(typeof(NPCHealth), "KnockOut"),
            readDefeat);
        initialized = true;
    }

    internal void Begin(Dealer dealer, string faction, Func<NetworkObject, bool> ownsAttacker)
    {
        // Any earlier encounter of this instance is deactivated and unregistered first.
        End();
        if (dealer == null) return;
        current = new Encounter(dealer, faction, ownsAttacker, notify);
        // Overwrites another instance's entry for the same dealer. That instance's End then leaves
        // the new entry in place, because of the reference check.
        encounters[dealer.Pointer] = current;
    }

    internal void End()
    {
        if (current == null) return;
        current.Active = false;
        if (encounters.TryGetValue(current.Dealer.Pointer, out var entry) && ReferenceEquals(entry, current))
            encounters.Remove(current.Dealer.Pointer);
        current = null;
    }

    private static void BeforeImpact(NPC __instance, Impact __0, out ImpactContext? __state)
    {
        // Any outer context is saved in __state and cleared, so a nested impact cannot inherit it.
        // AfterImpact or FinalizeImpact restores it afterwards.
        __state = impactContext;
        impactContext = null;
        try
        {
            if (__instance == null || !encounters.TryGetValue(__instance.Pointer, out var encounter) ||
                !encounter.Active || encounter.Applied || __0 == null || !GameWorld.IsAuthority) return;
            var source = __0.ImpactSource;
            if (source == null || !encounter.OwnsAttacker(source)) return;
            // Set only for an active, unapplied encounter on the authority, when the impact source
            // belongs to the tracked attacker.
            impactContext = new ImpactContext(encounter, source, encounter.Dealer.IsConscious);
        }
        catch (Exception error)
        {
            MelonLogger.Warning($"Gang damage attribution: {error.Message}");
        }
    }

    private static void AfterImpact(ImpactContext? __state) => impactContext = __state;

    /// <summary>
    /// The original exception is returned unchanged. The context is still restored when the RPC
    /// throws and the postfix is skipped.
    /// </summary>
    private static Exception? FinalizeImpact(Exception? __exception, ImpactContext? __state)
    {
        impactContext = __state;
        return __exception;
    }

    private static void BeforeDefeat(NPCHealth __instance)
    {
        try
        {
            var context = impactContext;
            // A death or knockout outside a tracked impact does nothing.
            if (context == null || __instance == null) return;
            var encounter = context.Encounter;
            var dealer = encounter.Dealer;
            // Gathers, in order: authority, exactly one player in the list, dealer recruited,
            // encounter active, this health belonging to the dealer, attacker still owned, dealer
            // conscious before the hit, not already invincible, dead or knocked out, and already
            // applied.
            var evidence = new DealerDefeatEvidence(GameWorld.IsAuthority,
                Player.PlayerList != null && Player.PlayerList.Count == 1,
                dealer != null && dealer.IsRecruited,
                encounter.Active,
                dealer != null && __instance._npc != null && __instance._npc.Pointer == dealer.Pointer,
                context.Source != null && encounter.OwnsAttacker(context.Source),
                context.WasConscious,
                !__instance._invincible && !__instance.IsDead && !__instance.IsKnockedOut,
                encounter.Applied);
            if (!GangPolicy.CanRobDealer(evidence)) return;
            // Applied is set before Seize, so later impacts on this dealer are ignored even if
            // Seize fails partway.
            encounter.Applied = true;
            Seize(encounter);
        }
        catch (Exception error)
        {
            MelonLogger.Warning($"Gang dealer robbery: {error.Message}");
        }
    }

    private static void Seize(Encounter encounter)
    {
        var dealer = encounter.Dealer;
        var slots = new List<ItemSlot>();
        // The four slot sources can overlap. Deduplicating by pointer makes each slot get cleared
        // and counted once.
        var seen = new HashSet<IntPtr>();
        int failures = 0;

        void Add(ItemSlot? slot)
        {
            if (slot != null && seen.Add(slot.Pointer)) slots.Add(slot);
        }

        // Each source runs in its own try block, so a failing source adds to failures and the
        // remaining sources are still collected.
        void Collect(Action collect)
        {
            try { collect(); }
            catch (Exception error)
            {
                failures++;
                MelonLogger.Warning($"Gang dealer slot enumeration: {error.Message}");
            }
        }

        Collect(() =>
        {
            var all = dealer.GetAllSlots();
            if (all != null) foreach (var slot in all) Add(slot);
        });
        Collect(() =>
        {
            var inventory = dealer.Inventory;
            if (inventory?.ItemSlots != null) foreach (var slot in inventory.ItemSlots) Add(slot);
        });
        Collect(() =>
        {
            if (dealer.ItemSlots != null) foreach (var slot in dealer.ItemSlots) Add(slot);
        });
        Collect(() =>
        {
            if (dealer.overflowSlots != null) foreach (var slot in dealer.overflowSlots) Add(slot);
        });

        long itemUnits = 0;
        // Starts from the dealer's sale cash, then adds the balance of each cash item removed from
        // a slot.
        double cashTotal = FiniteCash(dealer.Cash);
        foreach (var slot in slots)
        {
            try
            {
                var instance = slot.ItemInstance;
                if (instance == null) continue;
                // A negative quantity counts as 0 units.
                int units = Math.Max(0, instance.Quantity);
                var cash = instance.TryCast<CashInstance>();
                double instanceCash = cash == null ? 0 : FiniteCash(cash.Balance);
                // The original lock state is remembered, and the finally block restores it even
                // when clearing fails.
                bool locked = slot.IsRemovalLocked;
                try
                {
                    slot.SetIsRemovalLocked(false);
                    slot.ClearStoredInstance(false);
                    // A slot that is still occupied throws. It is then counted as a failure and
                    // its units and cash are not added.
                    if (slot.ItemInstance != null)
                    {
                        throw new InvalidOperationException(
                            "A dealer slot remained occupied after native removal.");
                    }
                    // Added only after a confirmed removal. For example, a cleared slot of 5 units
                    // adds 5; one that stays occupied adds nothing and raises failures by 1.
                    itemUnits += units;
                    cashTotal += instanceCash;
                }
                finally
                {
                    slot.SetIsRemovalLocked(locked);
                }
            }
            catch (Exception error)
            {
                failures++;
                MelonLogger.Warning($"Gang dealer stock removal: {error.Message}");
            }
        }

        try
        {
            dealer.RpcLogic___SetCash_431000436(0f);
            // The cash is checked again after the reset, so a value that stays nonzero counts as a
            // failure.
            if (dealer.Cash != 0f)
            {
                throw new InvalidOperationException(
                    "Dealer sale proceeds remained after native removal.");
            }
        }
        catch (Exception error)
        {
            failures++;
            MelonLogger.Warning($"Gang dealer cash removal: {error.Message}");
        }
        dealer.HasChanged = true;

        // Both checks are recomputed from live state, so a slot whose removal threw counts against
        // inventoryEmpty.
        bool inventoryEmpty = slots.All(slot => slot.ItemInstance == null);
        bool cashEmpty = dealer.Cash == 0f;
        LastResult = new DealerRobberyResult(dealer.ID, dealer.FullName, encounter.Faction,
            itemUnits, cashTotal, inventoryEmpty, cashEmpty, failures);
        EventCount++;
        MelonLogger.Msg($"Gang robbed {dealer.FullName}: faction={encounter.Faction}, units={itemUnits}, cash={cashTotal:0.##}, " +
            $"inventoryEmpty={inventoryEmpty}, cashEmpty={cashEmpty}, failures={failures}.");
        try
        {
            encounter.Notify($"{encounter.Faction} defeated {dealer.FullName} and stole " +
                (failures == 0 && inventoryEmpty && cashEmpty
                    ? "all their stock and cash."
                    : "their stock and cash."));
        }
        catch (Exception error)
        {
            MelonLogger.Warning($"Gang robbery notification: {error.Message}");
        }
    }

    /// <summary>
    /// NaN or infinity becomes 0, and a negative amount is clamped to 0; for example, -3 gives 0.
    /// </summary>
    private static double FiniteCash(float amount) =>
        float.IsFinite(amount) ? Math.Max(0, amount) : 0;
}
