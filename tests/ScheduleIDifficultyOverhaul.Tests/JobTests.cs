/*
 * Runs each mod feature end to end through the shared World fixture: loading saves, typing console
 * commands, advancing game time, and reading the reply or the log after a mark. Tests that change
 * settings restore the defaults in finally blocks, because the fixture's preferences persist
 * across the collection. Two tests start separate launcher processes in fresh folders to cover a
 * restart and the smoke fixture.
 */
using System.Text.Json;
using HarmonyLib;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Police;
using Il2CppScheduleOne.UI;
using MelonLoader;
using UnityEngine;
using UnityEngine.UI;

namespace ScheduleIDifficultyOverhaul.Tests;

/// <summary>One test for each job, driven as the launcher drives the game.</summary>
[Collection(nameof(World))]
public sealed class JobTests(World world)
{
    [Fact]
    public void ModLoadsWithSettingsPatchesAndBanner()
    {
        Assert.Contains("Difficulty Overhaul 0.1.4: paired town patrols, 40 officers", world.LoadLog);
        Assert.Contains("[DifficultyOverhaul]", File.ReadAllText(MelonPreferences.FilePath));
        // The console's SubmitCommand overload that takes a string must list the mod's Harmony ID
        // among its patch owners, while RegisterSaveable only needs some patch present.
        var submit = AccessTools.Method(typeof(Il2CppScheduleOne.Console), "SubmitCommand", [typeof(string)]);
        Assert.Contains("example.schedulei.difficultyoverhaul", Harmony.GetPatchInfo(submit)!.Owners);
        Assert.NotNull(Harmony.GetPatchInfo(AccessTools.Method(typeof(SaveManager), "RegisterSaveable")));
    }

    [Fact]
    public void HelpAndParseErrorsAnswerAtTheMenuWhileTestsWaitForASave()
    {
        // Returning to the menu leaves no save loaded, so help and argument errors must still
        // answer while save-dependent commands are refused.
        LoadManager.Instance.ExitToMenu();
        Assert.Contains("Commands: do status; do police 40", world.Type("do help"));
        // "x" is not a number, so the usage text with the 1 to 40 range comes back instead of a
        // dispatch.
        Assert.Contains("Use: do police [count from 1 to 40]", world.Type("do police x"));
        Assert.Contains("Load a single-player save before using difficulty test commands.", world.Type("do raid Bungalow now"));
        Assert.Contains("Unknown command: hello", world.Type("hello"));
    }

    [Fact]
    public void StatusReportsTheForce()
    {
        world.Load();
        Assert.Contains("Police: active 4/12; new 2; reserve 8", world.Type("do status"));
    }

    [Fact]
    public void PoliceBackupComesArmedFromStationPools()
    {
        world.Load();
        var reply = world.Type("do police 6");
        Assert.Contains("Police backup: 6/6 requested officers dispatched.", reply);
        // Combat-enabled officers are taken as the backup, so exactly the six requested must
        // match.
        var backup = PoliceOfficer.Officers.Where(officer => officer.Behaviour.CombatBehaviour.Enabled).ToList();
        Assert.Equal(6, backup.Count);
        // Each one must target the local player, carry a gun prefab whose name starts with DO_,
        // and be outside any building.
        Assert.All(backup, officer =>
        {
            Assert.Equal(Player.Local.NetworkObject, officer.Behaviour.CombatBehaviour.Target);
            Assert.StartsWith("DO_", officer.GunPrefab.name);
            Assert.Null(officer.CurrentBuilding);
        });
    }

    [Fact]
    public void RaidLeftAloneIsLostWithWorkersAndContrabandSeized()
    {
        world.Load();
        // Shortening the defence window to 30 s lets the 31 s run below pass its end with no
        // defence, so the raid resolves as lost.
        world.Settings.RaidDefenseSeconds.Value = 30f;
        try
        {
            // A laundering or retail property is refused before the raidable one is tried.
            Assert.Contains("is a laundering/retail business and cannot be raided", world.Type("do raid Laundromat"));
            Assert.Contains("Raid test started at Bungalow (bungalow) with 6 police.", world.Type("do raid Bungalow now"));
            var mark = world.Mark;
            world.Run(31f);
            Assert.Contains("Raid lost at Bungalow: 1 workers removed, 10 illegal items, 2 crops and 1 batches seized.", world.Since(mark));
        }
        finally { world.Settings.RaidDefenseSeconds.Value = 180f; }
    }

    [Fact]
    public void GangRobsTheDealerItDefeatsAndBenziesStayDefeated()
    {
        world.Load();
        var reply = world.Type("do gang mexican dealer:Brad Crosby");
        Assert.Contains("Sierra Roja (Mexico) sent 3 gunmen after dealer Brad Crosby.", reply);
        var mark = world.Mark;
        // After 20 s of game time the dealer must be beaten, with cash at zero and every slot
        // empty.
        world.Run(20f);
        Assert.Contains("Sierra Roja defeated Brad Crosby and stole all their stock and cash.", world.Since(mark));
        var brad = Dealer.AllPlayerDealers.Single(dealer => dealer.FullName == "Brad Crosby");
        Assert.Equal(0f, brad.Cash);
        Assert.All(brad.GetAllSlots(), slot => Assert.Null(slot.ItemInstance));

        // Reloading with each saved "Hostile" status rewritten to "Defeated" makes a save where
        // the native story already beat the gang, which must block the Benzies.
        world.Load(json => json.Replace("\"status\": \"Hostile\"", "\"status\": \"Defeated\""));
        Assert.Contains("The Benzies Family was defeated in this save's native story and cannot return.", world.Type("do gang benzies player"));
    }

    [Fact]
    public void CancelEndsEventsAndBackupAndStartsRecovery()
    {
        world.Load();
        world.Type("do police 4");
        world.Type("do raid Bungalow now");
        // Backup and a raid are started first so that the cancel has both to end and reports that
        // no losses were applied.
        Assert.Contains("Mod raids, gang attacks and backup cancelled. No raid losses applied.", world.Type("do cancel"));
        Assert.DoesNotContain(PoliceOfficer.Officers, officer => officer.Behaviour.CombatBehaviour.Enabled);
        Assert.False(world.Part<PropertyRaids>("raids").HasActiveEvent);
        // After a cancel, the gate must refuse an event even at 60 s past the current clock time.
        Assert.False(world.Part<EventGate>("gate").CanStart(world.Part<EventClock>("clock").Now + 60f, false, 0f));
    }

    [Fact]
    public void DirectorSchedulesARaidAfterGraceAndFreezesWhilePaused()
    {
        var settings = world.Settings;
        // With 5 s grace, both raid intervals at 60 s and all gangs off, a raid is the only event
        // left to schedule within the 60 s run.
        settings.StartupGraceSeconds.Value = 5f;
        settings.RaidMinIntervalSeconds.Value = settings.RaidMaxIntervalSeconds.Value = 60f;
        settings.MexicanEnabled.Value = settings.ColombianEnabled.Value = settings.BenziesEnabled.Value = false;
        try
        {
            world.Load();
            var clock = world.Part<EventClock>("clock");
            // While paused, 10 s of run time must leave the event clock unchanged, so grace and
            // intervals count only unpaused time.
            PauseMenu.Instance.IsPaused = true;
            var paused = clock.Now;
            world.Run(10f);
            Assert.Equal(paused, clock.Now);
            PauseMenu.Instance.IsPaused = false;
            var mark = world.Mark;
            world.Run(60f);
            Assert.Contains("Police are preparing a raid on", world.Since(mark));
        }
        finally
        {
            // These values are put back because the fixture keeps these preference entries for the
            // rest of the collection.
            settings.StartupGraceSeconds.Value = 120f;
            settings.RaidMinIntervalSeconds.Value = 900f;
            settings.RaidMaxIntervalSeconds.Value = 1500f;
            settings.MexicanEnabled.Value = settings.ColombianEnabled.Value = settings.BenziesEnabled.Value = true;
        }
    }

    [Fact]
    public void TemporaryOfficersFillTheForceAndAreNeverSaved()
    {
        var folder = world.Load();
        // After 40 s the force holds 40 officers, 30 of them temporary with the
        // difficulty_officer_ prefix, leaving 10 from the save.
        world.Run(40f);
        Assert.Equal(40, PoliceOfficer.Officers.Count);
        Assert.Equal(30, PoliceOfficer.Officers.Count(officer => officer.ID.StartsWith("difficulty_officer_")));
        SaveManager.Instance.Save();
        // After a save, Saveables.json must still hold a save NPC's entry but no temporary
        // officer.
        var saved = JsonDocument.Parse(File.ReadAllText(Path.Combine(folder, "Saveables.json"))).RootElement;
        Assert.Contains(saved.EnumerateObject(), entry => entry.Name == "NPCs/howard_gibbs");
        Assert.DoesNotContain(saved.EnumerateObject(), entry => entry.Name.Contains("difficulty_officer_"));
    }

    [Fact]
    public void OverlayShowsDuringARaidAndNoticesStandAlone()
    {
        world.Load();
        world.Type("do help");
        // A help reply shows the standalone notice object but no threats overlay; the overlay
        // appears once a raid runs and is only deactivated after a cancel.
        Assert.Null(GameObject.Find("Difficulty Overhaul Threats"));
        Assert.NotNull(GameObject.Find("Difficulty Overhaul Notice"));
        world.Type("do raid Bungalow now");
        world.Run(1f);
        var overlay = GameObject.Find("Difficulty Overhaul Threats");
        Assert.NotNull(overlay);
        Assert.Contains(overlay.GetComponentsInChildren<Text>(true), text => text.text.Contains("DEFEND Bungalow: 6 police"));
        world.Type("do cancel");
        world.Run(1f);
        Assert.False(overlay.activeSelf);
    }

    [Fact]
    public void ChangedSettingTakesEffectAfterRestart()
    {
        var directory = World.NewFolder();
        var save = Path.Combine(World.Root, "stubs", "Save");
        // The first launch, with no input, writes the preferences file; after raids are switched
        // off there, a second launch given the raid command must use the changed value.
        World.Launch(directory, "", save);
        var file = Path.Combine(directory, "UserData", "MelonPreferences.cfg");
        File.WriteAllText(file, File.ReadAllText(file).Replace("RaidsEnabled = true", "RaidsEnabled = false"));
        var (_, output) = World.Launch(directory, "do raid Bungalow now\n", save);
        Assert.Contains("Property raids are disabled. Enable them before starting a raid test.", output);
    }

    [Fact]
    public void SmokeFixturePassesOnACopiedSave()
    {
        var copy = World.NewFolder();
        var original = Path.Combine(World.Root, "stubs", "Save");
        // Only the save file is copied into a fresh folder, and the fixture file marks the run as
        // no-live-save and names the original folder.
        File.Copy(Path.Combine(original, LoadManager.SaveFileName), Path.Combine(copy, LoadManager.SaveFileName));
        File.WriteAllText(Path.Combine(copy, "difficulty-smoke.fixture"), $"no-live-save\noriginal-save={original}\n");
        var (exitCode, output) = World.Launch(copy, "", "--difficulty-smoke-save=" + copy);
        var result = JsonDocument.Parse(File.ReadAllText(Path.Combine(copy, "smoke-result.json"))).RootElement;
        // The launcher output serves as the failure message; the run must write passed as true and
        // exit with code 0.
        Assert.True(result.GetProperty("passed").GetBoolean(), output);
        Assert.Equal(0, exitCode);
    }
}
