/*
 * Runs an in-game smoke test of rival gang attacks on the player's hired dealers. It checks that a
 * dealer knocked out by the active gang's own attack source loses all stock and cash exactly once.
 * It also checks that knockouts by police, by a civilian, or after the encounter is cancelled
 * leave stock untouched. Run validates the copied-save fixture, picks four dealers, an officer, a
 * civilian and an outdoor navmesh point, then stages each case with PrepareStock, Start and Hit.
 * Every check passes through Assert, which reports to the caller and throws on failure; the
 * finally block restores gang, cartel and dealer state however Run exits.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Linq;
using System.Globalization;
using UnityEngine;
using UnityEngine.UI;
using Il2CppFishNet.Managing;
using Il2CppFishNet.Object;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne;
using Il2CppScheduleOne.Core.Networked;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.Combat;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Dialogue;
using Il2CppScheduleOne.Equipping;
using Il2Cpp;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.NPCs.Behaviour;
using Il2CppScheduleOne.NPCs.Relation;
using Il2CppScheduleOne.NPCs.Schedules;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.PlayerScripts.Health;
using Il2CppScheduleOne.Police;
using Il2CppScheduleOne.Cartel;
using Il2CppScheduleOne.Ted;

namespace ScheduleIDifficultyOverhaul;

internal static class GangSmokeChecks
{
    /// <summary>
    /// The record callback receives one entry per assertion, in order; the first failed assertion
    /// throws, so later cases do not run.
    /// </summary>
    internal static void Run(RivalGangs gangs, float now,
        Action<object> record)
    {
        ValidateFixture();
        // Clears any leftover gang event before dealers are chosen, so the first checks start from
        // no active attack.
        gangs.Reset();
        var originals = new List<Dealer>();
        foreach (var existing in Dealer.AllPlayerDealers)
        {
            if (existing != null && existing.IsRecruited &&
                existing.IsServerInitialized && existing.Health != null)
            {
                originals.Add(existing);
                // Exactly four are needed: dealers[0] for the gang robbery, [1] for police, [2]
                // for civilian and [3] for cancellation.
                if (originals.Count == 4) break;
            }
        }
        var dealers = originals.ToArray();
        if (dealers.Length != 4) throw new InvalidOperationException(
            "Gang fixture requires four native hired dealers in its copied save.");
        PoliceOfficer? police = null;
        foreach (var officer in PoliceOfficer.Officers)
        {
            // The officer must be outdoors because its position seeds the navmesh sample below,
            // and it needs a NetworkObject to act as an impact source.
            if (officer != null && officer.IsConscious && officer.IsActive &&
                officer.CurrentBuilding == null && officer.NetworkObject != null)
            { police = officer; break; }
        }
        NPC? citizen = null;
        foreach (var npc in NPCManager.NPCRegistry)
        {
            // Dealers, police and cartel goons are excluded so this NPC's hits count as a plain
            // civilian source.
            if (npc != null && npc.IsServerInitialized &&
                npc.NetworkObject != null &&
                npc.TryCast<Dealer>() == null && npc.TryCast<PoliceOfficer>() == null &&
                npc.TryCast<CartelGoon>() == null) { citizen = npc; break; }
        }
        if (police == null || citizen == null) throw new InvalidOperationException(
            "Native police/civilian impact sources were unavailable.");
        // Finds the nearest navmesh point within 5 units of the officer; every dealer is warped
        // there.
        if (!UnityEngine.AI.NavMesh.SamplePosition(police.transform.position,
            out var site, 5f, UnityEngine.AI.NavMesh.AllAreas))
            throw new InvalidOperationException("No outdoor navigation point was available for gang fixture dealers.");
        // Keeps each dealer's invincibility and combat-impact flags so the finally block can put
        // them back.
        var original = dealers.Select(d => (
            d, invincible: d.Health._invincible,
            ignore: d.NPCData.Behaviour.IgnoreCombatImpacts)).ToArray();
        var cartel = NetworkSingleton<Cartel>.Instance;
        if (cartel == null) throw new InvalidOperationException(
            "The fixture cartel was unavailable.");
        var originalStatus = cartel.Status;
        try
        {
            foreach (var dealer in dealers)
            {
                // Without clearing these two flags the lethal impact in Hit could be ignored and
                // no knockout would occur.
                dealer.Health._invincible = false;
                dealer.NPCData.Behaviour.IgnoreCombatImpacts = false;
                if (dealer.IsInVehicle) dealer.ExitVehicle();
                if (dealer.CurrentBuilding != null) dealer.ExitBuilding(dealer.CurrentBuilding);
                dealer.SetActive(true);
                // Dead or knocked-out dealers are revived, others healed, so each scenario starts
                // with a conscious dealer.
                if (dealer.Health.IsDead || dealer.Health.IsKnockedOut) dealer.Health.Revive();
                else dealer.Health.RestoreHealth();
                dealer.Movement.Warp(site.position);
                Assert(dealer.IsActive && dealer.IsConscious &&
                    dealer.IsCurrentlyTargetable && !dealer.isInBuilding,
                    "dealer prepared outdoors", new { dealer = dealer.ID }, record);
            }
            // Marks the cartel defeated so the next step can confirm the Benzies faction is
            // refused.
            cartel.SetStatus(null, ECartelStatus.Defeated, false);

            // Expected to fail with a reason mentioning "defeated" and to leave no event running.
            bool manualDefeated = gangs.TryForceAttack("benzies",
                "dealer:" + dealers[0].FullName, now, 1f, out string defeatedReason);
            Assert(!RivalGangs.BenziesAllowedByStory && !manualDefeated &&
                !gangs.HasActiveEvent &&
                defeatedReason.Contains("defeated", StringComparison.OrdinalIgnoreCase),
                "defeated Benzies rejected",
                new { nativeStatus = cartel.Status.ToString(), benziesMessage = defeatedReason }, record);
            var victim = dealers[0];
            PrepareStock(victim);
            Start(gangs, victim, now, "random");
            Assert(!gangs.StatusText.StartsWith("Benzies Family", StringComparison.Ordinal),
                "defeated Benzies excluded from random attack", new { gang = gangs.StatusText }, record);
            var ownedSource = gangs.ActiveAttackSource ?? throw new InvalidOperationException(
                "Owned native gang source unavailable.");
            // Snapshot of robbery receipts; a correct gang knockout must add exactly one.
            int startingEvents = DealerRobbery.EventCount;
            Hit(victim, ownedSource);
            var archive = DealerRobbery.LastResult;
            var inventory = victim.Inventory?.ItemSlots ?? throw new InvalidOperationException(
                "Dealer inventory disappeared.");
            var overflow = victim.overflowSlots ?? throw new InvalidOperationException(
                "Dealer overflow disappeared.");
            // Cash must reach 190, the 67 physical cash item plus 123 sale cash from PrepareStock;
            // slot 0 and overflow 0 must be emptied yet still removal-locked.
            bool dealerPass = !victim.IsConscious &&
                DealerRobbery.EventCount == startingEvents + 1 &&
                archive != null &&
                archive.DealerId == victim.ID && archive.ItemUnits >= 10 &&
                archive.Cash >= 190d && archive.InventoryEmpty && archive.CashEmpty &&
                archive.Failures == 0 && Empty(victim) && victim.Cash == 0f &&
                inventory[0].IsRemovalLocked && overflow[0].IsRemovalLocked;
            Assert(dealerPass, "gang dealer defeat removes all stock and cash", archive ?? (object)"No robbery receipt.", record);
            // Gives the knocked-out dealer 17 new cash; a second hit by the same source must
            // neither add a receipt nor take it.
            victim.RpcLogic___SetCash_431000436(17f);
            Hit(victim, ownedSource);
            Assert(DealerRobbery.EventCount == startingEvents + 1 &&
                victim.Cash == 17f, "dealer loss applied once",
                new { receipts = DealerRobbery.EventCount - startingEvents, remainingCash = victim.Cash }, record);

            // Ends the robbery encounter before each foreign-source case starts its own attack.
            gangs.Reset();
            TestForeignSource(gangs, dealers[1], police.NetworkObject, now, "police", record);
            TestForeignSource(gangs, dealers[2], citizen.NetworkObject, now, "civilian", record);

            // The cancellation case captures the gang's source, then resets before hitting, so a
            // source that no longer belongs to an active event must not rob.
            victim = dealers[3];
            PrepareStock(victim);
            Start(gangs, victim, now, "mexican");
            var owned = gangs.ActiveAttackSource ?? throw new InvalidOperationException(
                "Cancellation source unavailable.");
            string before = StockSignature(victim);
            int cancellationEvents = DealerRobbery.EventCount;
            gangs.Reset();
            Hit(victim, owned);
            Assert(!victim.IsConscious && !gangs.HasActiveEvent &&
                DealerRobbery.EventCount == cancellationEvents &&
                before == StockSignature(victim),
                "cancelled encounter preserves dealer stock and cash",
                new { dealer = victim.ID, receipts = DealerRobbery.EventCount - cancellationEvents },
                record);
        }
        finally
        {
            // Reset runs first so no gang event is active while dealers are revived.
            gangs.Reset();
            cartel.SetStatus(null, originalStatus, false);
            foreach (var row in original)
            {
                // Revives before restoring invincibility so the saved flags apply to a living
                // dealer.
                if (row.d.Health.IsDead || row.d.Health.IsKnockedOut) row.d.Health.Revive();
                row.d.Health._invincible = row.invincible;
                row.d.NPCData.Behaviour.IgnoreCombatImpacts = row.ignore;
            }
        }
    }

    /// <summary>
    /// A gang attack is active on the victim, but the knockout comes from another NetworkObject, so
    /// no receipt may appear and the stock signature must be unchanged.
    /// </summary>
    private static void TestForeignSource(RivalGangs gangs, Dealer victim,
        NetworkObject source, float now, string name, Action<object> record)
    {
        PrepareStock(victim);
        Start(gangs, victim, now, "mexican");
        int before = DealerRobbery.EventCount;
        string preSignature = StockSignature(victim);
        Hit(victim, source);
        Assert(!victim.IsConscious && DealerRobbery.EventCount == before &&
            preSignature == StockSignature(victim), name + " defeat preserves dealer stock and cash",
            new { dealer = victim.ID, receipts = DealerRobbery.EventCount - before }, record);
        gangs.Reset();
    }

    /// <summary>
    /// Throws with the refusal reason if the attack is rejected or no event becomes active, since
    /// every later check depends on a live encounter.
    /// </summary>
    private static void Start(RivalGangs gangs, Dealer victim, float now, string faction)
    {
        if (!gangs.TryForceAttack(faction, "dealer:" + victim.FullName, now,
            1f, out string reason) || !gangs.HasActiveEvent)
            throw new InvalidOperationException("Native gang fixture deployment failed: " + reason);
    }

    private static void Hit(Dealer victim, NetworkObject source)
    {
        // Damage is max(Health, MaxHealth) + 50, e.g. 150 for a 100-health dealer, which exceeds
        // current health in a single punch; force is zero so the dealer is not moved.
        victim.ReceiveImpact(new Impact(victim.transform.position + Vector3.up,
            Vector3.zero, 0f, Math.Max(victim.Health.Health, victim.Health.MaxHealth) + 50f,
            EImpactType.Punch, source));
    }

    /// <summary>
    /// Uses the first of the three seed ids the registry knows. Needs at least two inventory and
    /// two overflow slots.
    /// </summary>
    private static void PrepareStock(Dealer dealer)
    {
        var seed = new[] { "ogkushseed", "sourdieselseed", "greencrackseed" }
            .FirstOrDefault(Registry.ItemExists);
        if (seed == null) throw new InvalidOperationException("No native seed definition was available.");
        var item = Registry.GetItem(seed);
        var cukes = Registry.GetItem("cuke");
        var cash = Registry.GetItem("cash")?.GetDefaultInstance(1)
            .TryCast<CashInstance>();
        if (item == null || cukes == null || cash == null ||
            dealer.Inventory.ItemSlots.Count < 2 || dealer.overflowSlots == null ||
            dealer.overflowSlots.Length < 2)
            throw new InvalidOperationException("Dealer sentinel definitions or native inventory slots were unavailable.");
        cash.SetBalance(67f, network: false);
        var regularSeed = dealer.Inventory.ItemSlots[0];
        var regularCash = dealer.Inventory.ItemSlots[1];
        var overflowLegal = dealer.overflowSlots[0];
        // Locks are cleared before writing so SetStoredItem is not blocked; two slots are relocked
        // afterwards to show robbery empties locked slots too.
        regularSeed.SetIsRemovalLocked(false);
        regularCash.SetIsRemovalLocked(false);
        overflowLegal.SetIsRemovalLocked(false);
        // Layout: slot 0 holds 3 seeds, slot 1 a 67 cash item, overflow 0 holds 2 cukes, overflow
        // 1 holds 4 seeds, and sale cash is 123.
        regularSeed.SetStoredItem(item.GetDefaultInstance(3), network: false);
        regularCash.SetStoredItem(cash, network: false);
        overflowLegal.SetStoredItem(cukes.GetDefaultInstance(2), network: false);
        dealer.overflowSlots[1].SetStoredItem(item.GetDefaultInstance(4),
            network: false);
        regularSeed.SetIsRemovalLocked(true);
        overflowLegal.SetIsRemovalLocked(true);
        dealer.RpcLogic___SetCash_431000436(123f);
        // Reads every slot back; any mismatch throws with a summary of which slots ended up
        // filled.
        bool prepared = regularSeed.ItemInstance != null &&
            regularSeed.ItemInstance.ID == seed &&
            regularSeed.ItemInstance.Quantity == 3 &&
            regularCash.ItemInstance?.TryCast<CashInstance>()?.Balance == 67f &&
            overflowLegal.ItemInstance != null &&
            overflowLegal.ItemInstance.ID == "cuke" &&
            overflowLegal.ItemInstance.Quantity == 2 &&
            dealer.overflowSlots[1].ItemInstance != null &&
            dealer.overflowSlots[1].ItemInstance.ID == seed &&
            dealer.overflowSlots[1].ItemInstance.Quantity == 4 &&
            dealer.Cash == 123f;
        if (!prepared) throw new InvalidOperationException(
            "Native dealer sentinel insertion failed: " +
            $"regularSeed={regularSeed.ItemInstance != null}, " +
            $"physicalCash={regularCash.ItemInstance != null}, " +
            $"overflowLegal={overflowLegal.ItemInstance != null}, " +
            $"overflowSeed={dealer.overflowSlots[1].ItemInstance != null}, " +
            $"saleCash={dealer.Cash}.");
    }

    /// <summary>
    /// True only when no slot from GetAllSlots holds an item; a dealer with no slots counts as
    /// empty.
    /// </summary>
    private static bool Empty(Dealer dealer)
    {
        foreach (var slot in dealer.GetAllSlots())
            if (slot.ItemInstance != null) return false;
        return true;
    }

    /// <summary>
    /// Builds a string such as "123:ogkushseed:3:|empty|..." covering sale cash and every slot in
    /// order, so any change in contents, quantity, position or cash alters it.
    /// </summary>
    private static string StockSignature(Dealer dealer)
    {
        var parts = new List<string>();
        foreach (var slot in dealer.GetAllSlots())
        {
            var item = slot.ItemInstance;
            if (item == null) { parts.Add("empty"); continue; }
            var cash = item.TryCast<CashInstance>();
            // The "R" round-trip format keeps float values exact, so equal strings mean equal
            // balances.
            parts.Add(item.ID + ":" + item.Quantity + ":" +
                (cash == null ? "" : cash.Balance.ToString("R",
                CultureInfo.InvariantCulture)));
        }
        return dealer.Cash.ToString("R", CultureInfo.InvariantCulture) +
            ":" + string.Join("|", parts);
    }

    private static void Assert(bool passed, string label, object detail,
        Action<object> record)
    {
        // The record is sent before throwing so the failing detail still reaches the caller.
        record(new { label, passed, detail });
        if (!passed) throw new InvalidOperationException(
            "Gang fixture assertion failed: " + label);
    }

    private static void ValidateFixture()
    {
        // Requires the smoke-save launch argument, a ready authoritative world, exactly one player
        // and a fully qualified loaded save folder.
        string root = LoadManager.Instance?.LoadedGameFolderPath ?? "";
        if (!Environment.GetCommandLineArgs().Any(a => a.StartsWith(
            "--difficulty-smoke-save=", StringComparison.OrdinalIgnoreCase)) ||
            !GameWorld.IsReady || !GameWorld.IsAuthority ||
            Player.PlayerList == null || Player.PlayerList.Count != 1 ||
            string.IsNullOrWhiteSpace(root) || !Path.IsPathFullyQualified(root))
            throw new InvalidOperationException(
                "Gang checks require the explicitly launched single-player copied-save fixture.");
        // The copied save must carry a marker file whose text contains "no-live-save".
        string marker = Path.Combine(root, "difficulty-smoke.fixture");
        if (!File.Exists(marker) || !File.ReadAllText(marker).Contains(
            "no-live-save", StringComparison.Ordinal)) throw new InvalidOperationException(
            "The gang fixture's no-live-save marker was missing.");
        // Path of the game's real save folder under the user profile's LocalLow directory.
        string live = Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.UserProfile), "AppData", "LocalLow",
            "TVGS", "Schedule I", "Saves");
        // A case-insensitive prefix check on full paths rejects any loaded folder inside the live
        // save tree.
        if (Path.GetFullPath(root).StartsWith(Path.GetFullPath(live),
            StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException(
                "Gang fixture checks cannot mutate a live save tree.");
    }
}
