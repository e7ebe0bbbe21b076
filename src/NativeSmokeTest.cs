/*
 * Runs an end-to-end check of the police, raid and gang modules against a copied save, advancing
 * one step per Update call. The constructor validates the fixture folder and its marker file, then
 * installs a Harmony prefix on both SaveManager.Save overloads so the loaded game is not written
 * while the fixture is active. Update waits for the menu loader, starts the copy through
 * LoadManager.StartGame, and freezes game time. It then walks a string-named stage machine that
 * drives the modules with a test clock, collecting pass flags, errors and snapshot objects.
 * Success or any exception ends in Finish, which resets the modules, restores time speed, writes
 * smoke-result.json into the fixture folder and quits with exit code 0 or 1.
 */
namespace ScheduleIDifficultyOverhaul;

using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Reflection;
using System.Text.Json;
using Il2CppFishNet.Object;
using HarmonyLib;
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Police;
using Il2CppScheduleOne.Persistence;
using MelonLoader;
using UnityEngine;

// This class runs no code unless the launch command contains its explicit fixture argument.
internal sealed class NativeSmokeTest
{
    /// <summary>
    /// Matched case-insensitively against each command-line argument. Everything after it, trimmed
    /// of spaces and surrounding quotes, is taken as the fixture folder.
    /// </summary>
    private const string ArgumentPrefix = "--difficulty-smoke-save=";
    // SaveManager.Save writes the loaded game. This flag is set only from a validated fixture load.
    private static bool suppressSaves;
    /// <summary>
    /// Started at construction, so the 10-second menu wait and the 180-second overall timeout in
    /// Update both include the game's own startup time. It is never shifted by testClockOffset.
    /// </summary>
    private readonly Stopwatch elapsed = Stopwatch.StartNew();
    /// <summary>
    /// Non-fatal check failures collect here. Any entry, including a failed cleanup step in Finish,
    /// turns the final result into FAIL even if the stage machine reaches its end.
    /// </summary>
    private readonly List<string> errors = [];
    /// <summary>
    /// Anonymous objects, serialized as-is into the result JSON in the order they were added.
    /// </summary>
    private readonly List<object> snapshots = [];
    /// <summary>
    /// Both paths stay empty when the argument is absent. Once set, they are absolute and have no
    /// trailing separator.
    /// </summary>
    private readonly string fixturePath = "";
    private readonly string originalSavePath = "";
    /// <summary>
    /// Update compares this with exact string literals. A value no branch matches makes every call
    /// return true until the 180-second timeout throws.
    /// </summary>
    private string stage = "menu";
    /// <summary>
    /// Non-empty only when setup failed. Update only sees it when the failure came after Active was
    /// set (while installing the save patches), and then turns it into a failed run.
    /// </summary>
    private string startupError = "";
    private string lastNativeLoadState = "No native loading update received.";
    internal bool Active { get; private set; }
    private bool startedLoad;
    private bool preparedWorld;
    private bool completed;
    /// <summary>
    /// When set, Finish puts previousTimeSpeed back on the time manager. Otherwise the multiplier
    /// is left untouched.
    /// </summary>
    private bool timeFrozen;
    private float previousTimeSpeed;
    /// <summary>
    /// Measured on the test clock. nextLoadingProgress below is measured on the stopwatch instead.
    /// </summary>
    private float nextProgress;
    private double nextLoadingProgress;
    private float cleanupAt;
    /// <summary>
    /// Officer count right after loading. The run requires 10 here, and cleanup requires it again
    /// at the end.
    /// </summary>
    private int baselineCount;
    private int largestCount;
    private int largestOutside;
    private int lowPressureOutside;
    private int cleanupCount;
    private bool bungalowStarted;
    private bool businessRejected;
    private bool replacementPassed;
    /// <summary>
    /// The officer killed in the replacement stage. The next stage re-checks this same instance.
    /// </summary>
    private PoliceOfficer replacementOfficer;
    private string bungalowMessage = "";
    private string businessMessage = "";
    private string raidDiagnostic = "";
    // Fixture validation clock, independent of the systems under test.
    private float testClockOffset;
    /// <summary>
    /// Overlay owned by the fixture, not by gameplay code. It is disposed after the gang checks and
    /// again in Finish.
    /// </summary>
    private readonly ThreatHud fixtureHud = new();
    /// <summary>
    /// One entry per measured director tick. These feed the average, maximum and 95th-percentile
    /// figures in the steady-cost snapshot.
    /// </summary>
    private readonly List<double> directorMilliseconds = [];
    private long directorAllocatedBytes;
    /// <summary>
    /// Counter values taken just before measurement starts, so the snapshot reports only the route
    /// discoveries and profile writes made during the measured window.
    /// </summary>
    private int routeQueriesBeforeMeasurement;
    private int profileWritesBeforeMeasurement;
    private float performanceStarted;
    private float nextPerformanceTick;
    private bool idleHudPassed;
    private bool activeHudPassed;
    private bool hiddenHudPassed;
    private bool partialRaidCancelPassed;
    private bool automaticRaidPassed;
    private int automaticRaidCount;
    private float nextArrivalTick;
    private bool pairedPatrolsPassed;
    private bool restoredPatrolsPassed;
    private bool patrolCleanupPassed;
    private bool patrolMovementPassed;
    /// <summary>
    /// Opaque value from PatrolSmokeChecks.CaptureMovement, handed back unchanged to CheckMovement
    /// ten test seconds later.
    /// </summary>
    private object patrolMovementState;
    private float patrolMovementStarted;

    /// <summary>
    /// Checks, in order: the path is absolute; the marker file exists and contains no-live-save;
    /// the marker names an absolute original-save path; fixture and original are neither the same
    /// folder nor nested in each other; the fixture lies outside the live save tree. A failure
    /// before Active is set is logged and leaves the instance inert.
    /// </summary>
    internal NativeSmokeTest(Harmony patches)
    {
        // Only the first matching argument is used. Later duplicates are ignored.
        var argument = Environment.GetCommandLineArgs().FirstOrDefault(a => a.StartsWith(ArgumentPrefix, StringComparison.OrdinalIgnoreCase));
        if (argument == null)
        {
            // With no argument nothing is patched and Active stays false, so Update returns false
            // on every call.
            return;
        }
        try
        {
            var requestedPath = argument[ArgumentPrefix.Length..].Trim().Trim('"');
            if (!Path.IsPathFullyQualified(requestedPath))
            {
                throw new InvalidOperationException("The fixture path must be absolute.");
            }
            fixturePath = NormalizePath(requestedPath);
            var marker = Path.Combine(fixturePath, "difficulty-smoke.fixture");
            if (!File.Exists(marker))
            {
                throw new InvalidOperationException("The copied-save fixture marker is missing.");
            }
            var markerText = File.ReadAllText(marker);
            if (!markerText.Contains("no-live-save", StringComparison.Ordinal))
            {
                throw new InvalidOperationException("The fixture marker must contain no-live-save.");
            }
            // Splitting on both CR and LF with empty entries removed accepts either line ending.
            // The first line starting with original-save= (any case) is the one used.
            var originalSaveLine = markerText
                .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
                .FirstOrDefault(line => line.StartsWith("original-save=", StringComparison.OrdinalIgnoreCase));
            if (originalSaveLine == null ||
                !Path.IsPathFullyQualified(originalSaveLine["original-save=".Length..].Trim().Trim('"')))
            {
                throw new InvalidOperationException("The fixture marker must identify the absolute original-save path.");
            }
            originalSavePath = NormalizePath(
                originalSaveLine["original-save=".Length..].Trim().Trim('"'));
            // Guards against overlap in either direction as well as exact identity. IsInside
            // appends a separator, so a sibling folder whose name merely begins with the other's
            // name is not treated as nested.
            if (SamePath(fixturePath, originalSavePath) ||
                IsInside(fixturePath, originalSavePath) ||
                IsInside(originalSavePath, fixturePath))
            {
                throw new InvalidOperationException("The copied fixture must be separate from its original save.");
            }
            // Root of the game's live save folder under the user profile's LocalLow directory. The
            // fixture may be neither that folder nor anything beneath it.
            var liveRoot = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                "AppData",
                "LocalLow",
                "TVGS",
                "Schedule I",
                "Saves");
            if (IsInside(fixturePath, liveRoot) || SamePath(fixturePath, liveRoot))
            {
                throw new InvalidOperationException("The fixture cannot reside in the live save tree.");
            }
            // Both flags are set before patching. If Patch throws, Active is already true and
            // startupError is filled, so Update fails the run instead of continuing with saves
            // unblocked.
            Active = true;
            suppressSaves = true;
            // One prefix serves both overloads, the parameterless Save and Save(string).
            var beforeSave = new HarmonyMethod(typeof(NativeSmokeTest), nameof(BeforeSave));
            patches.Patch(
                AccessTools.Method(typeof(SaveManager), nameof(SaveManager.Save), Type.EmptyTypes),
                prefix: beforeSave);
            patches.Patch(
                AccessTools.Method(typeof(SaveManager), nameof(SaveManager.Save), new[] { typeof(string) }),
                prefix: beforeSave);
            MelonLogger.Msg(
                "[Difficulty smoke] Active copied-save fixture: " + fixturePath + "; saves blocked.");
        }
        catch (Exception exception)
        {
            startupError = exception.Message;
            MelonLogger.Warning("[Difficulty smoke] Fixture setup rejected: " + exception.Message);
        }
    }

    /// <summary>
    /// Harmony prefix: returning false skips the original SaveManager.Save. suppressSaves is
    /// private and only ever set to true, so once a fixture is accepted every save in the process
    /// is skipped.
    /// </summary>
    private static bool BeforeSave()
    {
        // Execution continues normally for normal play; only validated fixtures are blocked.
        return !suppressSaves;
    }

    /// <summary>
    /// Returns false only when no fixture is active. Otherwise it returns true on every call, even
    /// after completion. Each call performs at most one stage step; stages advance by changing the
    /// stage field and returning, so the next call runs the next step.
    /// </summary>
    internal bool Update(
        PolicePressure police,
        PropertyRaids raids,
        RivalGangs gangs)
    {
        if (!Active)
        {
            return false;
        }
        // After Finish sets completed, calls do nothing until the process exits.
        if (completed)
        {
            return true;
        }
        try
        {
            if (startupError.Length > 0)
            {
                throw new InvalidOperationException(startupError);
            }
            var loader = Il2CppScheduleOne.DevUtilities.Singleton<LoadManager>.Instance;
            // Logs native loading state at most once every 10 stopwatch seconds. Logging continues
            // until the world has been prepared and this instance is the ready authority.
            if ((!preparedWorld || !GameWorld.IsReady || !GameWorld.IsAuthority)
                && elapsed.Elapsed.TotalSeconds >= nextLoadingProgress)
            {
                nextLoadingProgress = elapsed.Elapsed.TotalSeconds + 10;
                lastNativeLoadState = DescribeNativeLoad(loader);
                snapshots.Add(new { label = "loading state", elapsedSeconds = elapsed.Elapsed.TotalSeconds, nativeState = lastNativeLoadState });
                MelonLogger.Msg("[Difficulty smoke] Waiting during " + stage + ": " + lastNativeLoadState);
            }
            // A hard limit over the whole run, not just loading, measured on the stopwatch so
            // test-clock jumps do not trigger it. The catch below routes the TimeoutException into
            // Finish.
            if (elapsed.Elapsed.TotalSeconds >= 180)
            {
                lastNativeLoadState = DescribeNativeLoad(loader);
                throw new TimeoutException(
                    $"Native fixture timed out during {stage}: {lastNativeLoadState}; {police.StatusSummary}; raid={raids.LastDeploymentDiagnostic}");
            }
            if (!startedLoad)
            {
                // Waits at least 10 seconds after construction, and until the loader exists and is
                // idle, before touching any save.
                if (elapsed.Elapsed.TotalSeconds < 10 ||
                    loader == null ||
                    loader.IsLoading)
                {
                    return true;
                }
                // An already-loaded game would not be the copy, so the run is refused rather than
                // proceeding on it.
                if (loader.IsGameLoaded || loader.IsInGameScene)
                {
                    throw new InvalidOperationException(
                        "A game was already loaded before the fixture could select its copy.");
                }
                ValidateOriginalSeparation(loader);
                // Both a false return and a null info count as rejection. The resolved SavePath is
                // then checked against the fixture folder again.
                if (!LoadManager.TryLoadSaveInfo(
                        fixturePath,
                        4,
                        out var fixtureInfo,
                        true) || fixtureInfo == null)
                {
                    throw new InvalidOperationException(
                        "The native loader rejected the copied fixture save.");
                }
                if (!SamePath(fixtureInfo.SavePath, fixturePath))
                {
                    throw new InvalidOperationException(
                        "The native save info resolved outside the copied fixture.");
                }
                // Set before StartGame so this branch never issues a second load. Later calls fall
                // through to the readiness wait below.
                startedLoad = true;
                stage = "loading";
                MelonLogger.Msg("[Difficulty smoke] Loading the isolated copy through native StartGame.");
                loader.StartGame(fixtureInfo, false, false);
                return true;
            }
            // Waits until the world is ready, this instance is the authority, and the local player
            // has finished loading.
            if (!GameWorld.IsReady ||
                !GameWorld.IsAuthority ||
                loader == null ||
                !Player.Local.PlayerLoaded)
            {
                return true;
            }
            // Re-checked on every call after loading, so the loaded folder can never drift away
            // from the fixture during the run.
            ValidateLoadedFixture(loader);
            if (Player.PlayerList == null || Player.PlayerList.Count != 1)
            {
                throw new InvalidOperationException(
                    "The fixture requires exactly one loaded player.");
            }
            // Test clock: stopwatch seconds plus testClockOffset. Stages that add to the offset
            // jump every later reading forward. For example, one 601-second jump makes all later
            // stages see values 601 seconds ahead of the stopwatch.
            var seconds = (float)elapsed.Elapsed.TotalSeconds + testClockOffset;
            // Runs once. It counts officers, captures patrol baselines, freezes time at multiplier
            // 0, forces full pressure, and checks the idle overlay.
            if (!preparedWorld)
            {
                lastNativeLoadState = DescribeNativeLoad(loader);
                baselineCount = CountPolice().total;
                if (baselineCount != 10)
                {
                    throw new InvalidOperationException(
                        $"Expected 10 original officers before expansion, found {baselineCount}.");
                }
                PatrolSmokeChecks.CaptureBaseline(snapshot => snapshots.Add(snapshot));
                var timeManager = NetworkSingleton<TimeManager>.Instance;
                if (timeManager == null)
                {
                    throw new InvalidOperationException("The native time manager was unavailable.");
                }
                previousTimeSpeed = timeManager.TimeSpeedMultiplier;
                timeManager.SetTimeSpeedMultiplier(0f);
                timeFrozen = true;
                GameWorld.Pressure = 1;
                preparedWorld = true;
                // A notification, a command reply and an update with empty raid and gang text must
                // not create the threat overlay. GameObject.Find only returns active objects, so a
                // hidden overlay also passes.
                fixtureHud.Notify("Fixture startup message", seconds);
                fixtureHud.Reply("Fixture command reply", seconds);
                fixtureHud.Update(seconds, 1f, "", "", true);
                const string threatHudName = "Difficulty Overhaul Threats";
                idleHudPassed = GameObject.Find(threatHudName) == null;
                if (!idleHudPassed)
                {
                    errors.Add("Idle notification or command created a threat overlay.");
                }
                stage = "expanding police";
                RecordSnapshot("before expansion", police);
            }
            // Each call runs one police update at full pressure and waits for at least 40 officers
            // in total with 32 of them outside.
            if (stage == "expanding police")
            {
                GameWorld.Pressure = 1;
                // Before any growth largestCount is 0, so the baseline is used. If the total moves
                // from 10 to 14, the batch snapshot records 4 created, along with that update's
                // synchronous cost.
                var previousLargest = largestCount == 0 ? baselineCount : largestCount;
                var directorStarted = Stopwatch.GetTimestamp();
                police.Update(seconds, 1f);
                // Converts the Stopwatch tick difference to milliseconds by dividing by ticks per
                // second and scaling by 1000.
                var directorCost = (Stopwatch.GetTimestamp() - directorStarted) * 1000.0 / Stopwatch.Frequency;
                var (total, outside) = CountPolice();
                if (total > previousLargest)
                {
                    snapshots.Add(new { label = "population creation batch", created = total - previousLargest, synchronousMilliseconds = directorCost });
                }
                largestCount = Math.Max(largestCount, total);
                largestOutside = Math.Max(largestOutside, outside);
                if (seconds >= nextProgress)
                {
                    nextProgress = seconds + 5;
                    RecordSnapshot("expanding", police);
                }
                if (total < 40 || outside < 32)
                {
                    return true;
                }
                RecordSnapshot("population ready", police);
                PatrolSmokeChecks.CheckAmbient(
                    police,
                    "high-pressure patrol distribution",
                    100f,
                    snapshot => snapshots.Add(snapshot));
                // Only reached when CheckAmbient returns normally. Anything it throws lands in the
                // catch and fails the run.
                pairedPatrolsPassed = true;
                patrolMovementState = PatrolSmokeChecks.CaptureMovement(police);
                patrolMovementStarted = seconds;
                stage = "walking patrol check";
                return true;
            }
            // Keeps the police module updating at full pressure for 10 test seconds after the
            // movement baseline, then compares positions through CheckMovement.
            if (stage == "walking patrol check")
            {
                GameWorld.Pressure = 1;
                police.Update(seconds, 1f);
                if (seconds - patrolMovementStarted < 10f)
                {
                    return true;
                }
                if (patrolMovementState == null)
                {
                    throw new InvalidOperationException("Patrol movement baseline was unavailable.");
                }
                PatrolSmokeChecks.CheckMovement(
                    police,
                    patrolMovementState,
                    snapshot => snapshots.Add(snapshot));
                patrolMovementPassed = true;
                stage = "lowering pressure";
                return true;
            }
            // At zero pressure the total must stay exactly 40 while exactly 12 officers remain
            // outside. Any other combination keeps waiting.
            if (stage == "lowering pressure")
            {
                GameWorld.Pressure = 0;
                police.Update(seconds, 0f);
                var (total, outside) = CountPolice();
                if (total != 40 || outside != 12)
                {
                    return true;
                }
                lowPressureOutside = outside;
                RecordSnapshot("low pressure ready", police);
                stage = "raising pressure";
                return true;
            }
            // Back at full pressure, the total must stay 40 with at least 32 outside before the
            // patrol distribution is checked again.
            if (stage == "raising pressure")
            {
                GameWorld.Pressure = 1;
                police.Update(seconds, 1f);
                var (total, outside) = CountPolice();
                if (total != 40 || outside < 32)
                {
                    return true;
                }
                RecordSnapshot("high pressure restored", police);
                PatrolSmokeChecks.CheckAmbient(
                    police,
                    "restored patrol distribution",
                    100f,
                    snapshot => snapshots.Add(snapshot));
                restoredPatrolsPassed = true;
                stage = "checking replacement";
                return true;
            }
            if (stage == "checking replacement")
            {
                // Takes the first non-null, conscious officer whose ID starts with
                // difficulty_officer_ and that is currently inside a building.
                foreach (var candidate in PoliceOfficer.Officers)
                {
                    if (candidate != null &&
                        candidate.ID.StartsWith("difficulty_officer_", StringComparison.Ordinal) &&
                        candidate.IsConscious &&
                        candidate.CurrentBuilding != null)
                    {
                        replacementOfficer = candidate;
                        break;
                    }
                }
                if (replacementOfficer == null)
                {
                    throw new InvalidOperationException(
                        "No temporary reserve officer was available for the replacement check.");
                }
                // The native death call must leave the officer unconscious. Otherwise the
                // replacement check below would be meaningless, so the run fails.
                replacementOfficer.Health.Die();
                if (replacementOfficer.IsConscious)
                {
                    throw new InvalidOperationException(
                        "The fixture officer did not enter the native defeated state.");
                }
                // The offset and the explicit update time move together, so the next call's
                // seconds already includes these 2 seconds.
                testClockOffset += 2f;
                police.Update(seconds + 2f, 1f);
                stage = "replacement delay";
                return true;
            }
            if (stage == "replacement delay")
            {
                // Jumps 31 more seconds. The check passes only if the same officer is conscious
                // again, still inside a building, and its avatar object is inactive.
                testClockOffset += 31f;
                police.Update(seconds + 31f, 1f);
                replacementPassed = replacementOfficer != null &&
                    replacementOfficer.IsConscious &&
                    replacementOfficer.CurrentBuilding != null &&
                    replacementOfficer.Avatar != null &&
                    !replacementOfficer.Avatar.gameObject.activeSelf;
                if (!replacementPassed)
                {
                    errors.Add("Defeated reserve officer was not revived while hidden inside its station.");
                }
                RecordSnapshot("replacement checked", police);
                stage = "raid checks";
                return true;
            }
            // Every raid check below runs within a single call. Failures of the optional checks
            // are recorded as errors, while staged-warning failures throw.
            if (stage == "raid checks")
            {
                var immediateStarted = Stopwatch.GetTimestamp();
                // The true argument goes with the immediate-deployment check. The staged-warning
                // calls below pass false.
                bungalowStarted = raids.TryForceRaid(
                    "Bungalow",
                    seconds,
                    true,
                    out bungalowMessage);
                snapshots.Add(new { label = "immediate raid deployment cost", synchronousMilliseconds = (Stopwatch.GetTimestamp() - immediateStarted) * 1000.0 / Stopwatch.Frequency });
                raidDiagnostic = raids.LastDeploymentDiagnostic + " " + police.LastRaidDeploymentDiagnostic;
                if (!bungalowStarted || !raids.HasActiveEvent)
                {
                    errors.Add(
                        "Bungalow immediate raid failed: " + bungalowMessage +
                        " " + raidDiagnostic);
                }
                // With raid status text present, the overlay must be active and hold exactly two
                // Text components and no Image components. Passing true includes inactive children
                // in the search.
                fixtureHud.Update(seconds, 1f, raids.StatusText, "", true);
                var hudGameObject = GameObject.Find("Difficulty Overhaul Threats");
                activeHudPassed = hudGameObject != null &&
                    hudGameObject.activeSelf &&
                    hudGameObject.GetComponentsInChildren<UnityEngine.UI.Text>(true).Length == 2 &&
                    hudGameObject.GetComponentsInChildren<UnityEngine.UI.Image>(true).Length == 0;
                if (!activeHudPassed)
                {
                    errors.Add("Active raid HUD did not show exactly two text lines without a background panel.");
                }
                // The overlay reference found above is reused because GameObject.Find would no
                // longer return it once inactive. After reset, it must be inactive and every Text
                // must be empty.
                raids.Reset();
                fixtureHud.Update(seconds, 1f, "", "", true);
                hiddenHudPassed = hudGameObject != null && !hudGameObject.activeSelf;
                if (hudGameObject != null)
                {
                    foreach (var hudText in hudGameObject.GetComponentsInChildren<UnityEngine.UI.Text>(true))
                    {
                        hiddenHudPassed &= string.IsNullOrEmpty(hudText.text);
                    }
                }
                if (!hiddenHudPassed)
                {
                    errors.Add("Completed/cancelled event left threat text or its overlay visible.");
                }
                if (raids.HasActiveEvent)
                {
                    errors.Add("Bungalow raid remained active after cancellation.");
                }
                // The raid must be refused with no event left active, and the message must mention
                // business (in any case).
                var businessStarted = raids.TryForceRaid(
                    "Laundromat",
                    seconds,
                    true,
                    out businessMessage);
                businessRejected = !businessStarted &&
                    !raids.HasActiveEvent &&
                    businessMessage.IndexOf(
                        "business",
                        StringComparison.OrdinalIgnoreCase) >= 0;
                if (!businessRejected)
                {
                    errors.Add("Laundromat was not rejected as a business: " + businessMessage);
                }
                raids.Reset();
                gangs.Reset();
                if (!raids.TryForceRaid("Bungalow", seconds, false, out var warningMessage))
                {
                    throw new InvalidOperationException(
                        "Staged raid warning failed: " + warningMessage);
                }
                // The test clock moves 601 seconds past the staged warning. A single raids update
                // must then leave an active, deploying event with exactly one officer.
                testClockOffset += 601f;
                var afterWarningWindow = seconds + 601f;
                raids.Update(afterWarningWindow, false);
                if (!raids.HasActiveEvent ||
                    !raids.IsDeploying ||
                    raids.DeployedCount != 1)
                {
                    throw new InvalidOperationException(
                        "Overdue warning did not deploy exactly one staged officer.");
                }
                // Cancelling mid-deployment must clear the event, the deploying flag, the deployed
                // count and the status text.
                raids.Reset();
                partialRaidCancelPassed = !raids.HasActiveEvent &&
                    !raids.IsDeploying &&
                    raids.DeployedCount == 0 &&
                    string.IsNullOrEmpty(raids.StatusText);
                if (!partialRaidCancelPassed)
                {
                    errors.Add(
                        "Cancelling a partial raid left its event or officer lease active.");
                }
                snapshots.Add(new { label = "partial staged raid cancelled", passed = partialRaidCancelPassed });
                // The second warning starts at the already-advanced time. The extra 601-second
                // offset makes the next call's seconds already past its warning window, and
                // nextArrivalTick of 0 lets the first staging call run at once.
                if (!raids.TryForceRaid("Bungalow", afterWarningWindow, false, out warningMessage))
                {
                    throw new InvalidOperationException(
                        "Second staged raid warning failed: " + warningMessage);
                }
                testClockOffset += 601f;
                nextArrivalTick = 0f;
                stage = "automatic raid staging";
                return true;
            }
            // One raids update every 0.25 test seconds, each of which must add exactly one
            // officer, up to 8. While deploying, the count must stay below 8 and the status must
            // say arriving. At 8, deployment must end with a DEFEND status showing 180s.
            if (stage == "automatic raid staging")
            {
                if (seconds < nextArrivalTick)
                {
                    return true;
                }
                nextArrivalTick = seconds + 0.25f;
                var previousCount = raids.DeployedCount;
                var arrivalStarted = Stopwatch.GetTimestamp();
                raids.Update(seconds, false);
                var arrivalMilliseconds = (Stopwatch.GetTimestamp() - arrivalStarted) * 1000.0 / Stopwatch.Frequency;
                automaticRaidCount = raids.DeployedCount;
                snapshots.Add(new { label = "automatic raid arrival", count = automaticRaidCount, deploying = raids.IsDeploying, status = raids.StatusText, synchronousMilliseconds = arrivalMilliseconds });
                if (!raids.HasActiveEvent ||
                    automaticRaidCount != previousCount + 1 ||
                    automaticRaidCount > 8)
                {
                    throw new InvalidOperationException(
                        "Automatic raid failed to deploy exactly one officer per director update: " + raids.LastDeploymentDiagnostic);
                }
                if (raids.IsDeploying)
                {
                    if (automaticRaidCount >= 8 || !raids.StatusText.Contains("arriving", StringComparison.Ordinal))
                    {
                        throw new InvalidOperationException("Partial raid did not remain in its arrival phase.");
                    }
                    // After the first arrival the clock jumps another 601 seconds before the
                    // remaining arrivals.
                    if (automaticRaidCount == 1)
                    {
                        testClockOffset += 601f;
                    }
                    return true;
                }
                automaticRaidPassed = automaticRaidCount == 8 &&
                    raids.StatusText.Contains("DEFEND", StringComparison.Ordinal) &&
                    raids.StatusText.Contains("180s", StringComparison.Ordinal);
                if (!automaticRaidPassed)
                {
                    errors.Add(
                        "Full staged squad did not start a fresh 180-second defense timer.");
                }
                // Counter baselines are taken after the raid reset, so the measured window
                // reflects steady high-pressure updates only.
                raids.Reset();
                fixtureHud.Update(seconds, 1f, "", "", true);
                stage = "measuring steady director";
                performanceStarted = seconds;
                nextPerformanceTick = seconds;
                routeQueriesBeforeMeasurement = police.RouteDiscoveryCount;
                profileWritesBeforeMeasurement = NpcArsenal.ProfileApplicationCount;
                return true;
            }
            // Samples one combined update of raids, gangs, police and overlay every 0.25 test
            // seconds for 15 test seconds. That is about 61 samples when calls arrive faster than
            // the tick, and at least one in every case.
            if (stage == "measuring steady director")
            {
                if (seconds < nextPerformanceTick)
                {
                    return true;
                }
                nextPerformanceTick = seconds + 0.25f;
                // Counts only managed allocations on the calling thread, so native or other-thread
                // allocations are not included.
                var allocatedStarted = GC.GetAllocatedBytesForCurrentThread();
                var started = Stopwatch.GetTimestamp();
                raids.Update(seconds, false);
                gangs.Update(seconds, 1f, false);
                police.Update(seconds, 1f);
                fixtureHud.Update(seconds, 1f, raids.StatusText, gangs.StatusText, true);
                directorMilliseconds.Add((Stopwatch.GetTimestamp() - started) * 1000.0 / Stopwatch.Frequency);
                directorAllocatedBytes += GC.GetAllocatedBytesForCurrentThread() - allocatedStarted;
                if (seconds - performanceStarted < 15f)
                {
                    return true;
                }
                // The 95th percentile sorts ascending and takes index ceil(n×0.95)−1, clamped to
                // n−1. With 61 samples that is ceil(57.95)−1 = 57, the 58th smallest. The list is
                // never empty here because a sample was added above.
                snapshots.Add(new
                {
                    label = "steady director cost",
                    samples = directorMilliseconds.Count,
                    averageMilliseconds = directorMilliseconds.Average(),
                    maximumMilliseconds = directorMilliseconds.Max(),
                    p95Milliseconds = directorMilliseconds
                        .OrderBy(value => value)
                        .ElementAt(Math.Min(
                            directorMilliseconds.Count - 1,
                            (int)Math.Ceiling(directorMilliseconds.Count * 0.95) - 1)),
                    managedAllocatedBytes = directorAllocatedBytes,
                    routeSceneDiscoveries = police.RouteDiscoveryCount - routeQueriesBeforeMeasurement,
                    weaponProfileApplications = NpcArsenal.ProfileApplicationCount - profileWritesBeforeMeasurement,
                    scope = "Managed module updates and their synchronous native calls, 40 registered officers, high pressure. Excludes asynchronous Unity NPC AI/rendering; batch fixture is not a gameplay FPS benchmark.",
                });
                PatrolSmokeChecks.ExportRouteMap(
                    police,
                    snapshot => snapshots.Add(snapshot));
                stage = "gang checks";
                return true;
            }
            // The gang checks run in one call. Gangs and police are then reset and the overlay
            // disposed, and cleanup waits 3 test seconds for the reset to settle.
            if (stage == "gang checks")
            {
                GangSmokeChecks.Run(gangs, seconds, snapshot => snapshots.Add(snapshot));
                gangs.Reset();
                police.Reset();
                fixtureHud.Dispose();
                stage = "cleanup";
                cleanupAt = seconds;
                return true;
            }
            if (stage == "cleanup")
            {
                if (seconds - cleanupAt < 3)
                {
                    return true;
                }
                // After reset exactly the original 10 officers must remain. A mismatch is recorded
                // as an error rather than thrown, so the cleanup patrol check still runs.
                cleanupCount = CountPolice().total;
                RecordSnapshot("after reset", police);
                if (cleanupCount != baselineCount || cleanupCount != 10)
                {
                    errors.Add($"Police cleanup left {cleanupCount} actors; expected the original 10.");
                }
                PatrolSmokeChecks.CheckCleanup(
                    police,
                    baselineCount,
                    snapshot => snapshots.Add(snapshot));
                patrolCleanupPassed = true;
                Finish(errors.Count == 0, police, raids, gangs);
            }
        }
        catch (Exception exception)
        {
            // Timeouts, failed stage assertions and unexpected exceptions all land here with their
            // type name. Finish sets completed, so later calls return early.
            errors.Add(exception.GetType().Name + ": " + exception.Message);
            Finish(false, police, raids, gangs);
        }
        return true;
    }

    /// <summary>
    /// Runs just before the load. It repeats the identity check, rejects a fixture folder
    /// registered among the menu's save slots, and refuses if any game is loaded. Entries with null
    /// or blank paths are skipped.
    /// </summary>
    private void ValidateOriginalSeparation(LoadManager loader)
    {
        if (SamePath(fixturePath, originalSavePath))
        {
            throw new InvalidOperationException(
                "Original and copied save paths are identical.");
        }
        var saves = LoadManager.SaveGames;
        if (saves != null)
        {
            foreach (var save in saves)
            {
                if (save != null &&
                    !string.IsNullOrWhiteSpace(save.SavePath) &&
                    SamePath(save.SavePath, fixturePath))
                {
                    throw new InvalidOperationException(
                        "The fixture is registered as a live save slot.");
                }
            }
        }
        if (loader.IsGameLoaded)
        {
            throw new InvalidOperationException(
                "A live save is already loaded.");
        }
    }

    /// <summary>
    /// Builds a one-line status from loader and local-player properties. Any exception while
    /// reading them becomes the returned text, so diagnostics never abort the run.
    /// </summary>
    private static string DescribeNativeLoad(LoadManager loader)
    {
        try
        {
            if (loader == null)
            {
                return "LoadManager unavailable; waiting for the menu loader.";
            }
            var player = Player.Local;
            return $"loading={loader.IsLoading}; loaded={loader.IsGameLoaded}; inGameScene={loader.IsInGameScene}; " +
                $"status={loader.LoadStatus}; detail='{loader.GetLoadStatusText()}'; " +
                $"loadedPath='{loader.LoadedGameFolderPath}'; playerExists={player != null}; " +
                $"playerLoaded={player != null && player.PlayerLoaded}; authority={player != null && player.IsServerInitialized}";
        }
        catch (Exception exception)
        {
            return "Native loading diagnostics unavailable: " + exception.GetType().Name + ": " + exception.Message;
        }
    }

    /// <summary>
    /// Both the loaded folder and the active save info must equal the fixture. SamePath returns
    /// false for blank input, so an empty loaded path also fails.
    /// </summary>
    private void ValidateLoadedFixture(LoadManager loader)
    {
        if (!SamePath(loader.LoadedGameFolderPath, fixturePath) ||
            loader.ActiveSaveInfo == null ||
            !SamePath(loader.ActiveSaveInfo.SavePath, fixturePath))
        {
            throw new InvalidOperationException(
                "Loaded save path does not match the isolated fixture; no tests were run.");
        }
        if (SamePath(loader.LoadedGameFolderPath, originalSavePath))
        {
            throw new InvalidOperationException(
                "The fixture unexpectedly loaded its live source save.");
        }
    }

    /// <summary>
    /// Deduplicates by native pointer, so an officer listed twice counts once. The total includes
    /// unconscious and indoor officers, while outside counts only conscious, active officers with
    /// no current building.
    /// </summary>
    private static (int total, int outside) CountPolice()
    {
        var unique = new HashSet<IntPtr>();
        var outside = 0;
        var officers = PoliceOfficer.Officers;
        if (officers != null)
        {
            foreach (var officer in officers)
            {
                if (officer != null && unique.Add(officer.Pointer))
                {
                    if (officer.IsConscious &&
                        officer.IsActive &&
                        officer.CurrentBuilding == null)
                    {
                        outside++;
                    }
                }
            }
        }
        return (unique.Count, outside);
    }

    /// <summary>
    /// Adds a labelled snapshot with counts, the module status and every officer's description, and
    /// logs the counts.
    /// </summary>
    private void RecordSnapshot(string label, PolicePressure police)
    {
        var (total, outside) = CountPolice();
        snapshots.Add(new
        {
            label,
            elapsedSeconds = elapsed.Elapsed.TotalSeconds,
            total,
            outside,
            status = police.StatusSummary,
            actors = DescribePolice(),
        });
        MelonLogger.Msg(
            $"[Difficulty smoke] {label}: {total} total, {outside} outside; {police.StatusSummary}");
    }

    // For failed game validation and post-run review I record each NPC's ID, activity,
    // network initialization, avatar visibility, and building state.
    private static string[] DescribePolice()
    {
        // A null officer list yields an empty array instead of throwing. Null entries are skipped.
        var entries = new List<string>();
        if (PoliceOfficer.Officers == null)
        {
            return entries.ToArray();
        }
        foreach (var officer in PoliceOfficer.Officers)
        {
            if (officer != null)
            {
                entries.Add(
                    $"{officer.ID}: active={officer.IsActive}, inside={officer.CurrentBuilding != null}, " +
                    $"server={officer.IsServerInitialized}, client={officer.IsClientInitialized}, " +
                    $"avatarActive={officer.Avatar != null && officer.Avatar.gameObject.activeInHierarchy}");
            }
        }
        return entries.ToArray();
    }

    // Module state and time speed are restored whether validation passed or failed.
    private void Finish(
        bool passed,
        PolicePressure police,
        PropertyRaids raids,
        RivalGangs gangs)
    {
        // Guarded by completed so it runs once, even when an exception in the last stage reaches
        // the catch after Finish was already called.
        if (completed)
        {
            return;
        }
        completed = true;
        // Each reset is wrapped separately, so one failure does not skip the rest. A failure
        // becomes an error entry and therefore turns the result into FAIL.
        Cleanup(() => raids.Reset());
        Cleanup(() => gangs.Reset());
        Cleanup(() => police.Reset());
        Cleanup(() => fixtureHud.Dispose());
        // Restores the multiplier only if this run froze it. The null-conditional skips the call
        // when the time manager is gone.
        if (timeFrozen)
        {
            Cleanup(() => NetworkSingleton<TimeManager>.Instance?.SetTimeSpeedMultiplier(previousTimeSpeed));
        }
        try
        {
            // passed requires both the caller's flag and an empty error list, including errors
            // added by the cleanup steps just above.
            var result = new
            {
                passed = passed && errors.Count == 0,
                fixturePath,
                originalSavePath,
                stage,
                elapsedSeconds = elapsed.Elapsed.TotalSeconds,
                baselineCount,
                largestCount,
                largestOutside,
                lowPressureOutside,
                cleanupCount,
                replacementPassed,
                bungalowStarted,
                businessRejected,
                idleHudPassed,
                activeHudPassed,
                hiddenHudPassed,
                partialRaidCancelPassed,
                automaticRaidPassed,
                automaticRaidCount,
                pairedPatrolsPassed,
                restoredPatrolsPassed,
                patrolCleanupPassed,
                patrolMovementPassed,
                bungalowMessage,
                businessMessage,
                raidDiagnostic,
                lastNativeLoadState,
                savesBlocked = suppressSaves,
                errors,
                snapshots,
            };
            // Written indented as smoke-result.json inside the fixture folder. A write failure is
            // logged, and the quit in finally still happens.
            File.WriteAllText(
                Path.Combine(fixturePath, "smoke-result.json"),
                JsonSerializer.Serialize(
                    result,
                    new JsonSerializerOptions { WriteIndented = true }));
            MelonLogger.Msg(
                "[Difficulty smoke] " +
                (passed && errors.Count == 0 ? "PASS" : "FAIL") +
                "; result saved in fixture folder.");
        }
        catch (Exception exception)
        {
            MelonLogger.Error("[Difficulty smoke] Result write failed: " + exception.Message);
        }
        finally
        {
            try
            {
                // Exit code 0 means pass and 1 means fail, using the same condition as the result
                // file.
                Application.Quit(passed && errors.Count == 0 ? 0 : 1);
            }
            catch (Exception exception)
            {
                MelonLogger.Error("[Difficulty smoke] Quit failed: " + exception.Message);
            }
        }
    }

    /// <summary>
    /// Runs one cleanup action, turning any exception into an error entry so Finish can carry on.
    /// </summary>
    private void Cleanup(Action cleanup)
    {
        try
        {
            cleanup();
        }
        catch (Exception exception)
        {
            errors.Add("Cleanup failed: " + exception.Message);
        }
    }

    /// <summary>
    /// GetFullPath resolves relative segments, and trailing separators are stripped so a folder
    /// path with and without a final separator compares equal.
    /// </summary>
    private static string NormalizePath(string path) =>
        Path.GetFullPath(path).TrimEnd(
            Path.DirectorySeparatorChar,
            Path.AltDirectorySeparatorChar);

    /// <summary>
    /// Case-insensitive ordinal comparison after normalization. A null or blank argument always
    /// gives false.
    /// </summary>
    private static bool SamePath(string first, string second) =>
        !string.IsNullOrWhiteSpace(first) &&
        !string.IsNullOrWhiteSpace(second) &&
        NormalizePath(first).Equals(
            NormalizePath(second),
            StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Appends a separator to the normalized parent, so a path counts as inside only if it lies
    /// strictly beneath it. The parent itself, or a sibling whose name starts with the parent's
    /// name, is not inside.
    /// </summary>
    private static bool IsInside(string path, string parent) =>
        NormalizePath(path).StartsWith(
            NormalizePath(parent) + Path.DirectorySeparatorChar,
            StringComparison.OrdinalIgnoreCase);
}
