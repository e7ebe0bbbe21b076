/*
 * A MelonLoader mod that evaluates game state every quarter second of play time, turning rank,
 * owned properties and pursuit heat into a shared pressure value that drives property raids, rival
 * gang attacks and police. OnInitializeMelon builds the modules around one Harmony instance and
 * routes console commands to HandleCommand. OnUpdate only ticks in a ready, authoritative,
 * single-player session with a save path, and wipes all module state whenever those conditions
 * lapse or the save path changes. Raids update before gangs, and the gate is observed between them
 * so each module sees the other's latest activity.
 */
using HarmonyLib;
using MelonLoader;

[assembly: MelonInfo(typeof(ScheduleIDifficultyOverhaul.DifficultyMod), "Difficulty Overhaul", "0.1.4", "Difficulty Overhaul developers")]
[assembly: MelonGame("TVGS", "Schedule I")]

namespace ScheduleIDifficultyOverhaul;

public sealed class DifficultyMod : MelonMod
{
    /// <summary>
    /// Pausable time base for ticks, gate checks and module updates; it is reset to 0 with each
    /// session.
    /// </summary>
    private readonly EventClock clock = new();
    private readonly EventGate gate = new();
    private readonly ThreatHud hud = new();
    private Settings? settings;
    private PolicePressure? police;
    private PropertyRaids? raids;
    private RivalGangs? gangs;
    private HarmonyLib.Harmony? patches;
    private NativeSmokeTest? smokeTest;
    /// <summary>
    /// heat carries pursuit heat in 0..1 between ticks; nextTick is the clock time at which the
    /// next evaluation runs.
    /// </summary>
    private float heat, nextTick;
    /// <summary>
    /// Counts consecutive failed ticks so only the first three are logged; a successful tick sets
    /// it back to 0.
    /// </summary>
    private int failures;
    /// <summary>
    /// Path of the save whose state is live; null means no session, which makes HandleCommand
    /// refuse test commands.
    /// </summary>
    private string? session;
    /// <summary>
    /// Makes the co-op warning log once per stretch of co-op play.
    /// </summary>
    private bool warnedCoop;

    public override void OnInitializeMelon()
    {
        settings = new();
        GameWorld.NotificationSink = message => hud.Notify(message, clock.Now);
        patches = new("example.schedulei.difficultyoverhaul");
        NpcArsenal.Initialize(patches);
        RivalGangs.Initialize(patches);
        // police must exist before raids, because the raid delegates capture it to spawn and clean
        // up squads.
        police = new(settings, GameWorld.Notify, new(patches));
        // RaidSettings and GangSettings are handed over as method groups, not computed options, so
        // each call reflects the settings and pressure at that moment.
        raids = new(RaidSettings,
            (center, count) => police.SpawnRaidSquad(center, count, GameWorld.Pressure),
            squad => police.CleanupSquad(squad), GameWorld.Notify,
            () => police.LastRaidDeploymentDiagnostic);
        gangs = new(GangSettings, GameWorld.Notify);
        ConsoleCommands.Initialize(patches, HandleCommand);
        smokeTest = new(patches);
        LoggerInstance.Msg("Difficulty Overhaul 0.1.4: paired town patrols, 40 officers, property raids, rival attacks and dealer losses. Enter 'do help' in the game console. Single-player only.");
    }

    public override void OnUpdate()
    {
        if (settings is null || police is null || raids is null || gangs is null)
            return;
        // While the smoke test reports true, it owns the frame and normal ticking is skipped.
        if (smokeTest?.Update(police, raids, gangs) == true)
            return;
        try
        {
            // Leaving play, losing authority or disabling the mod clears the session, so stale
            // events and heat don't carry over.
            if (!GameWorld.IsReady || !GameWorld.IsAuthority || !settings.Enabled.Value)
            { if (session is not null) ResetSession(); return; }

            if (Il2CppScheduleOne.PlayerScripts.Player.PlayerList != null && Il2CppScheduleOne.PlayerScripts.Player.PlayerList.Count > 1)
            {
                if (session is not null)
                    ResetSession();
                if (!warnedCoop)
                {
                    LoggerInstance.Warning("Difficulty Overhaul suspended: this local test build supports single-player. No mod confiscations or attacks run in co-op.");
                    warnedCoop = true;
                }
                return;
            }
            // Cleared so the warning is logged again if co-op resumes later.
            warnedCoop = false;

            var playing = GameWorld.IsPlaying;
            clock.Advance(UnityEngine.Time.deltaTime, playing);
            // While not playing, the clock is frozen and the HUD still refreshes, with empty
            // status text.
            if (!playing)
            { hud.Update(clock.Now, GameWorld.Pressure, "", "", false); return; }
            if (clock.Now < nextTick)
                return;
            var path = Il2CppScheduleOne.DevUtilities.Singleton<Il2CppScheduleOne.Persistence.LoadManager>.Instance.ActiveSaveInfo?.SavePath;
            if (string.IsNullOrEmpty(path))
                return;
            // A different save path discards everything from the previous save before this save's
            // first tick.
            if (session != path)
            { ResetSession(); session = path; GameWorld.Notify("Difficulty Overhaul active. Raids and rivals grow stronger as your empire grows."); }
            // nextTick minus .25 is when the previous tick ran, so elapsed is real time since
            // then; e.g. a tick at 10.0 sets nextTick 10.25, and running at 10.30 gives .30. Right
            // after a reset both are 0, giving .25.
            var elapsed = Math.Max(0f, clock.Now - (nextTick - .25f));
            nextTick = clock.Now + .25f;
            heat = DifficultyPolicy.Heat(heat, elapsed, (int)Il2CppScheduleOne.PlayerScripts.Player.Local!.CrimeData.CurrentPursuitLevel);
            var ranks = Il2CppScheduleOne.DevUtilities.NetworkSingleton<Il2CppScheduleOne.Levelling.LevelManager>.Instance;
            var empire = Il2CppScheduleOne.Property.Property.OwnedProperties?.Count ?? 0;
            // Pressure is published on GameWorld for the other modules; a missing LevelManager
            // counts as rank 0.
            GameWorld.Pressure = DifficultyPolicy.Pressure(ranks == null ? 0 : (int)ranks.Rank, empire, heat, settings.ScaleWithProgress.Value);
            var recovery = settings.RecoverySeconds.Value;
            // Never baseline one kind of event while the other is active; that
            // can create a false recovery window and let a gang attack chain raids.
            var mutuallyActive = raids.HasActiveEvent || gangs.HasActiveEvent;
            // Observing before CanStart lets an event that ended since the last tick open its
            // recovery window first.
            gate.Observe(clock.Now, mutuallyActive, recovery);
            // Startup grace is compared against absolute clock time, so it counts from the start
            // of the session.
            var grace = gate.CanStart(clock.Now, mutuallyActive, settings.StartupGraceSeconds.Value);
            raids.Update(clock.Now, grace);
            // Re-observed after raids so a raid started this tick blocks gangs, and one that just
            // ended starts recovery.
            gate.Observe(clock.Now, raids.HasActiveEvent || gangs.HasActiveEvent, recovery);
            var moduleGrace = gate.CanStart(clock.Now, raids.HasActiveEvent || gangs.HasActiveEvent, settings.StartupGraceSeconds.Value);
            gangs.Update(clock.Now, GameWorld.Pressure, moduleGrace);
            // Records the final state so the next tick detects any event that ends.
            gate.Observe(clock.Now, raids.HasActiveEvent || gangs.HasActiveEvent, recovery);
            police.Update(clock.Now, GameWorld.Pressure);
            hud.Update(clock.Now, GameWorld.Pressure, raids.StatusText, gangs.StatusText, settings.ShowStatus.Value);
            failures = 0;
        }
        catch (Exception ex)
        {
            // A failing tick backs off five seconds of clock time instead of retrying every frame.
            nextTick = clock.Now + 5f;
            if (failures++ < 3)
                LoggerInstance.Warning($"Difficulty update paused for 5s: {ex.GetType().Name}: {ex.Message}");
        }
    }

    private void HandleCommand(DifficultyCommand command)
    {
        // Error and Help replies need no loaded save.
        if (command.Kind == CommandKind.Error)
        { Reply(command.Argument); return; }
        if (command.Kind == CommandKind.Help)
        {
            LoggerInstance.Msg("Test commands: do status | do police [count] | "
                + "do raid [property/current/nearest/random] [now] | "
                + "do gang [benzies/mexican/colombian/random] [player/dealer/dealer:Name] | "
                + "do cancel");
            Reply("Commands: do status; do police 40; do raid Bungalow now; do gang mexican player; do cancel. See README for property/dealer targeting.");
            return;
        }
        if (!GameWorld.IsReady || !GameWorld.IsAuthority || session is null || police is null || raids is null || gangs is null)
        { Reply("Load a single-player save before using difficulty test commands."); return; }
        if (Il2CppScheduleOne.PlayerScripts.Player.PlayerList != null && Il2CppScheduleOne.PlayerScripts.Player.PlayerList.Count > 1)
        { Reply("Difficulty tests are unavailable in co-op; this build supports single-player."); return; }
        if (command.Kind == CommandKind.Status)
        { Reply($"{police.StatusSummary}{(raids.HasActiveEvent ? $" | {raids.StatusText}" : "")}{(gangs.HasActiveEvent ? $" | {gangs.StatusText}" : "")}"); return; }
        if (command.Kind == CommandKind.Cancel)
        {
            // Resetting the modules here applies no raid losses; the following Observe with false
            // turns a previously active event into a falling edge, so a recovery window still
            // starts.
            raids.Reset();
            gangs.Reset();
            police.CancelResponses();
            gate.Observe(clock.Now, false, settings!.RecoverySeconds.Value);
            Reply("Mod raids, gang attacks and backup cancelled. No raid losses applied.");
            return;
        }
        // Enabled is only checked after Status and Cancel, so those still work while the mod is
        // disabled.
        if (settings is null || !settings.Enabled.Value)
        { Reply("Enable Difficulty Overhaul before starting a test."); return; }
        string message;
        switch (command.Kind)
        {
            case CommandKind.Raid:
                // Forced raids and forced gang attacks never overlap; the other event must be
                // cancelled first.
                if (gangs.HasActiveEvent)
                { Reply("A gang attack is active. Use do cancel before testing a raid."); return; }
                raids.TryForceRaid(command.Argument, clock.Now, command.Immediate, out message);
                break;
            case CommandKind.Gang:
                if (raids.HasActiveEvent)
                { Reply("A property raid is active. Use do cancel before testing a gang attack."); return; }
                gangs.TryForceAttack(command.Argument, command.Target, clock.Now, GameWorld.Pressure, out message);
                break;
            case CommandKind.Police:
                if (!settings.PoliceEnabled.Value)
                { Reply("Enable More police in the difficulty settings first."); return; }
                // Returns how many officers actually deployed, which can be fewer than requested,
                // including 0.
                var count = police.ForceResponse(command.Count, clock.Now, GameWorld.Pressure);
                message = count > 0
                    ? $"Police backup: {count}/{command.Count} requested officers dispatched. {police.StatusSummary}"
                    : $"No backup could deploy here. Stand outdoors and move away from defeated officers, then retry. {police.StatusSummary}";
                break;
            default:
                return;
        }
        // Recording the new state right away stops a forced event from being missed by the gate on
        // the next tick.
        gate.Observe(clock.Now, raids.HasActiveEvent || gangs.HasActiveEvent, settings.RecoverySeconds.Value);
        Reply(message);
    }

    private void Reply(string message)
    {
        // Each reply goes to the in-game notification, the game console (as an Il2Cpp string) and,
        // when the world is ready, the HUD.
        GameWorld.Notify(message);
        Il2CppScheduleOne.Console.Log(new Il2CppSystem.String(Il2CppInterop.Runtime.IL2CPP.ManagedStringToIl2Cpp(message)), null);
        if (GameWorld.IsReady)
            hud.Update(clock.Now, GameWorld.Pressure, raids?.StatusText ?? "", gangs?.StatusText ?? "", settings?.ShowStatus.Value ?? false);
    }

    /// <summary>
    /// Intervals shrink with pressure: at pressure 1 the scale is .65, so the default 900 to 1500
    /// seconds becomes 585 to 975. max is floored at min, so it never falls below it. Squad size
    /// gains (int)(pressure * 2): +1 from .5, +2 at 1, then is clamped to 1..8.
    /// </summary>
    private RaidOptions RaidSettings()
    {
        var s = settings!;
        var scale = DifficultyPolicy.IntervalScale(GameWorld.Pressure);
        var min = DifficultyPolicy.Finite(s.RaidMinIntervalSeconds.Value, 900f, 60f, 14400f);
        var max = DifficultyPolicy.Finite(s.RaidMaxIntervalSeconds.Value, 1500f, min, 14400f);
        return new(s.RaidsEnabled.Value, min * scale, max * scale,
            DifficultyPolicy.Finite(s.RaidWarningSeconds.Value, 45f, 5f, 600f),
            DifficultyPolicy.Finite(s.RaidDefenseSeconds.Value, 180f, 30f, 1200f),
            Math.Clamp(s.RaidSquadSize.Value + (int)(GameWorld.Pressure * 2f), 1, 8),
            DifficultyPolicy.Finite(s.StartupGraceSeconds.Value, 120f, 0f, 1800f));
    }

    /// <summary>
    /// Same scaling as RaidSettings, with squads clamped to 1..5 and attack duration to 30..900
    /// seconds.
    /// </summary>
    private GangOptions GangSettings()
    {
        var s = settings!;
        var scale = DifficultyPolicy.IntervalScale(GameWorld.Pressure);
        var min = DifficultyPolicy.Finite(s.GangMinIntervalSeconds.Value, 600f, 60f, 14400f);
        var max = DifficultyPolicy.Finite(s.GangMaxIntervalSeconds.Value, 1200f, min, 14400f);
        return new(s.BenziesEnabled.Value, s.MexicanEnabled.Value, s.ColombianEnabled.Value,
            min * scale, max * scale,
            Math.Clamp(s.GangSquadSize.Value + (int)(GameWorld.Pressure * 2f), 1, 5),
            DifficultyPolicy.Finite(s.GangDurationSeconds.Value, 240f, 30f, 900f));
    }

    /// <summary>
    /// Zeroing the clock and nextTick makes the next session tick immediately, with heat and
    /// pressure starting from 0.
    /// </summary>
    private void ResetSession()
    { gangs?.Reset(); raids?.Reset(); police?.Reset(); NpcArsenal.Reset(); hud.Dispose(); gate.Reset(); clock.Reset();
      heat = GameWorld.Pressure = nextTick = 0; failures = 0; session = null; }

    /// <summary>
    /// Clears state, detaches console handling and notifications, then removes every patch made
    /// through this Harmony instance.
    /// </summary>
    public override void OnDeinitializeMelon()
    { ResetSession(); ConsoleCommands.Reset(); GameWorld.NotificationSink = null; patches?.UnpatchSelf(); }
}
