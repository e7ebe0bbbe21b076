/*
 * Runs one police raid at a time against an owned production property, as a state machine advanced
 * by Update with the current time. While idle, a next-raid time is scheduled, and when it comes
 * due a random eligible property gets a warning countdown. After the warning, officers are
 * requested through the injected spawn callback one per tick until the squad is full, and then a
 * defense timer starts. The raid ends repelled, cancelled or lost, and a loss seizes stock through
 * RaidConfiscation. Every ending goes through Finish, which notifies, hands all spawned NPCs to
 * the cleanup callback, clears state and schedules the next raid; TryForceRaid starts the same
 * flow on demand.
 */
using MelonLoader;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Police;
using Il2CppScheduleOne.Property;
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ScheduleIDifficultyOverhaul;

/// <summary>
/// A non-null _target is what marks a raid as active. With both _deploying and _defending false the
/// raid is in its warning phase, _deploying means officers are still arriving, and _defending means
/// the seizure timer is running.
/// </summary>
internal sealed class PropertyRaids
{
    /// <summary>
    /// Read fresh on every Update and TryForceRaid. Squad size and timings are clamped and copied
    /// only in StartRaid, so changes reach a running raid only through Enabled and the intervals.
    /// </summary>
    private readonly Func<RaidOptions> _options;
    /// <summary>
    /// Called with the approach point and a count of officers. A null result is treated as an empty
    /// batch.
    /// </summary>
    private readonly Func<Vector3, int, List<NPC>?> _spawnPolice;
    /// <summary>
    /// Receives every NPC recorded in _deployed, including ones rejected as squad members, so
    /// officers that never joined are still handed back.
    /// </summary>
    private readonly Action<IReadOnlyList<NPC>> _cleanupSquad;
    private readonly Action<string> _notify;
    private readonly Func<string>? _deploymentDetail;
    private readonly System.Random _random = new();
    /// <summary>
    /// Only officers that passed inspection. These count toward the squad size and the win/loss
    /// evaluation.
    /// </summary>
    private readonly List<RaidMember> _members = [];
    /// <summary>
    /// Every distinct NPC the spawner returned. _deployedIds keys them by native pointer so the
    /// same object returned twice is rejected.
    /// </summary>
    private readonly List<NPC> _deployed = [];
    private readonly HashSet<nint> _deployedIds = [];
    private Property? _target;
    /// <summary>
    /// -1 means not scheduled. Update fills it on the first enabled tick, and Reset or disabling
    /// sets it back.
    /// </summary>
    private float _nextRaid = -1f;
    private float _warningDeadline;
    private float _defenseDeadline;
    private float _defenseSeconds;
    private int _squadSize;
    private bool _deploying;
    private bool _defending;
    private Vector3 _deploymentCenter;
    private string _deploymentApproach = "";
    private string _deploymentTargetName = "";
    private string _targetName = "";
    /// <summary>
    /// Last values written into StatusText. -1 forces the next status call to rebuild the string
    /// instead of rebuilding it every frame.
    /// </summary>
    private int _displayedSeconds = -1;
    private int _displayedPolice = -1;
    internal string StatusText { get; private set; } = "";
    /// <summary>
    /// Holds the latest deployment message; TryForceRaid returns it when an immediate deployment
    /// ends the raid.
    /// </summary>
    internal string LastDeploymentDiagnostic { get; private set; } = "";

    internal PropertyRaids(Func<RaidOptions> options,
        Func<Vector3, int, List<NPC>?> spawnPolice,
        Action<IReadOnlyList<NPC>> cleanupSquad,
        Action<string> notify,
        Func<string>? deploymentDetail = null)
    {
        _options = options;
        _spawnPolice = spawnPolice;
        _cleanupSquad = cleanupSquad;
        _notify = notify;
        _deploymentDetail = deploymentDetail;
    }

    internal bool HasActiveEvent => _target != null;
    internal bool IsDeploying => _deploying;
    internal int DeployedCount => _members.Count;

    internal void Update(float now, bool allowStart = true)
    {
        var options = _options();
        // When disabled or not the authority, an active raid is torn down without notification and
        // the schedule is cleared, so a full grace period applies once the conditions return.
        if (!options.Enabled || !GameWorld.IsAuthority)
        {
            if (_target != null || _deployed.Count > 0) Reset();
            _nextRaid = -1f;
            return;
        }

        // The first schedule waits the larger of the grace period and a random interval. A
        // non-finite grace uses 120 s, otherwise it is clamped to 1..86400; for example grace 600
        // and interval 300 give now + 600.
        if (_nextRaid < 0f)
            _nextRaid = now + Math.Max(
                ClampSeconds(options.GraceSeconds, 120f),
                RaidPolicy.Interval(
                    options.MinIntervalSeconds,
                    options.MaxIntervalSeconds,
                    (float)_random.NextDouble()));

        if (_target == null)
        {
            ExteriorApproach.ClearDeploymentCache();
            // Members without a target are released through Finish, so the squad is cleaned up and
            // the next raid is scheduled.
            if (_members.Count > 0)
            {
                Finish("Raid cancelled: its property became unavailable. Nothing was seized.", now, options);
                return;
            }
            // allowStart holds back new raids without blocking an active one. _nextRaid is left
            // untouched, so a due raid begins on the first tick that allows it.
            if (allowStart && now >= _nextRaid) BeginWarning(options, now);
            return;
        }

        // Rechecked every tick because ownership, business status or scene loading can change
        // while a raid runs.
        if (!IsRaidProperty(_target))
        {
            Finish("Raid cancelled: its target is no longer an owned production property. Nothing was seized.", now, options);
            return;
        }

        // The warning and arrival phases share this branch. Once the warning deadline passes, each
        // tick requests one more officer until DeploySquad switches to defending.
        if (!_defending)
        {
            // During arrival DeploySquad sets its own status text, so the countdown text is
            // written only before deployment starts.
            if (!_deploying) SetWarningStatus(now);
            if (_deploying || now >= _warningDeadline) DeploySquad(now, options, incremental: true);
            return;
        }

        InspectMembers(out int killed, out int unavailable);
        // RaidPolicy.Evaluate decides from squad size, kills, unavailable officers and whether the
        // deadline passed. Any outcome other than the three checked below is handled as a loss.
        var outcome = RaidPolicy.Evaluate(
            _members.Count,
            killed,
            unavailable,
            now >= _defenseDeadline);
        SetDefenseStatus(now, killed);
        if (outcome == RaidOutcome.Continuing) return;
        if (outcome == RaidOutcome.Repelled)
        {
            Finish($"Raid repelled at {_target.PropertyName}. Workers and stock are safe.", now, options);
            return;
        }
        if (outcome == RaidOutcome.Cancelled)
        {
            Finish("Raid cancelled because its police squad became unavailable. Nothing was seized.", now, options);
            return;
        }

        // Kept locally because Finish nulls _target.
        var property = _target;
        if (RaidPolicy.CanConfiscate(GameWorld.IsAuthority, property.IsOwned, outcome))
        {
            // This default message survives if Seize throws. The finally block makes Finish run
            // either way, so the squad is always cleaned up and the next raid scheduled.
            var message = $"Raid lost at {property.PropertyName}, but seizure could not complete. Check the log.";
            try
            {
                var seized = RaidConfiscation.Seize(property);
                var failures = seized.Failures == 0
                    ? ""
                    : $" {seized.Failures} seizure actions failed; check the log.";
                message = $"Raid lost at {property.PropertyName}: {seized.Workers} workers removed, " +
                    $"{seized.ItemUnits} illegal items, {seized.Growables} crops and {seized.Processes} batches seized.{failures}";
            }
            catch (Exception ex)
            {
                MelonLogger.Warning("Raid seizure failed: " + ex.Message);
            }
            finally { Finish(message, now, options); }
        }
        else
        {
            Finish("Raid cancelled: host authority changed. Nothing was seized.", now, options);
        }
    }

    private void BeginWarning(RaidOptions options, float now)
    {
        var candidates = OwnedCandidates();
        if (candidates.Count == 0)
        {
            ScheduleNext(now, options);
            return;
        }

        var target = candidates[_random.Next(candidates.Count)];
        StartRaid(options, now, target, immediate: false);
    }

    /// <summary>
    /// Checks the session, picks a target from the query and starts a raid. On any rejection it
    /// returns false with an explanation and changes no state, except when an immediate deployment
    /// fails, where Finish has already ended the raid. An empty query means the current property,
    /// falling back to the nearest one; "current", "nearest", "random" or a name or code are also
    /// accepted.
    /// </summary>
    internal bool TryForceRaid(string? propertyQuery, float now, bool immediate, out string message)
    {
        message = "";
        if (!GameWorld.IsReady || !GameWorld.IsAuthority)
        {
            message = "Load a single-player save before starting a raid test.";
            return false;
        }
        if (Player.PlayerList != null && Player.PlayerList.Count > 1)
        {
            message = "Raid tests are unavailable in co-op; this build supports single-player.";
            return false;
        }
        var options = _options();
        if (!options.Enabled)
        {
            message = "Property raids are disabled. Enable them before starting a raid test.";
            return false;
        }
        if (_target != null || _deployed.Count > 0)
        {
            message = "A property raid is already active. Finish or cancel it before starting another.";
            return false;
        }
        if (!float.IsFinite(now))
        {
            message = "The active-play clock is unavailable; retry after the save finishes loading.";
            return false;
        }

        // Trims whitespace and then surrounding quotes, so "Warehouse" in either kind of quotes
        // matches like the bare word.
        var query = propertyQuery?.Trim().Trim('"', '\'');
        var ownedBusinesses = OwnedBusinessCandidates();
        // A business ranked 0 or 1 is refused up front, so a close business match is not silently
        // replaced by a weaker production match. Lower ranks are the better matches below.
        var businessTarget = !string.IsNullOrEmpty(query)
            ? ownedBusinesses.FirstOrDefault(property =>
                RaidPolicy.PropertyMatchRank(
                    query,
                    property.PropertyCode,
                    property.PropertyName) is 0 or 1)
            : null;
        if (businessTarget != null)
        {
            message = $"{businessTarget.PropertyName} is a laundering/retail business and cannot be raided. " +
                "Choose an owned production property, such as Bungalow, Warehouse, Motel Room or Sweatshop.";
            return false;
        }
        var candidates = OwnedCandidates();
        if (candidates.Count == 0)
        {
            message = "No loaded, owned production property is available for a raid. " +
                "Laundering and retail businesses are excluded.";
            return false;
        }

        Property? target = null;
        // An empty query tries the current property and falls through to nearest. An explicit
        // "current" that finds nothing fails with a message instead.
        if (string.IsNullOrEmpty(query) ||
            query.Equals("current", StringComparison.OrdinalIgnoreCase))
        {
            var current = Player.Local.CurrentProperty;
            // The property is found first by native pointer identity, then by whether its bounds
            // contain the player's position.
            target = candidates.FirstOrDefault(property => property.Pointer == current?.Pointer) ??
                candidates.FirstOrDefault(property => property.DoBoundsContainPoint(Player.Local.transform.position));
            if (target == null && !string.IsNullOrEmpty(query))
            {
                var business = current?.TryCast<Business>() ?? Player.Local.CurrentBusiness;
                message = business != null
                    ? $"{business.PropertyName} is a business and cannot be raided. Use 'nearest' or an owned production property's name/code."
                    : "You are not inside an owned production property. Use 'nearest', 'random', or its property name/code.";
                return false;
            }
        }

        if (target == null &&
            (string.IsNullOrEmpty(query) || query!.Equals("nearest", StringComparison.OrdinalIgnoreCase)))
        {
            // Nearest by squared distance from the player to each approach point. First cannot
            // throw because candidates was checked non-empty.
            target = candidates
                .OrderBy(property => Vector3.SqrMagnitude(EntrancePosition(property) - Player.Local.transform.position))
                .First();
        }
        else if (target == null && query!.Equals("random", StringComparison.OrdinalIgnoreCase))
        {
            target = candidates[_random.Next(candidates.Count)];
        }
        else if (target == null)
        {
            // A negative rank means no match.
            var matches = candidates
                .Select(property => (property, rank: RaidPolicy.PropertyMatchRank(
                    query,
                    property.PropertyCode,
                    property.PropertyName)))
                .Where(match => match.rank >= 0)
                .ToList();
            if (matches.Count == 0)
            {
                var businessMatches = ownedBusinesses
                    .Where(property => RaidPolicy.PropertyMatchRank(query, property.PropertyCode, property.PropertyName) >= 0)
                    .ToList();
                if (businessMatches.Count > 0)
                {
                    message = $"'{query}' matches excluded businesses ({string.Join(", ", businessMatches.Select(property => property.PropertyName))}). " +
                        "Raid targets must be owned production properties.";
                    return false;
                }
                message = "No owned production property matches '" + query + "'. Available: " +
                    string.Join(", ", candidates.Select(property => $"{property.PropertyName} ({property.PropertyCode})"));
                return false;
            }
            // The lowest rank wins, and a tie at that rank is reported rather than picked
            // arbitrarily. For example, two properties at rank 1 and one at rank 2 give an
            // ambiguity listing the two.
            var bestRank = matches.Min(match => match.rank);
            var exact = matches.Where(match => match.rank == bestRank).ToList();
            if (exact.Count != 1)
            {
                message = "Property '" + query + "' is ambiguous. Choose: " +
                    string.Join(", ", exact.Select(match => $"{match.property.PropertyName} ({match.property.PropertyCode})"));
                return false;
            }
            target = exact[0].property;
        }

        StartRaid(options, now, target, immediate);
        if (immediate)
        {
            DeploySquad(now, options, incremental: false);
            // A non-incremental DeploySquad leaves _defending false only after it has called
            // Finish, so the diagnostic explains why.
            if (!_defending)
            {
                message = LastDeploymentDiagnostic;
                return false;
            }
        }
        var prefix = $"Raid test started at {target.PropertyName} ({target.PropertyCode})";
        var wait = immediate
            ? $" with {_members.Count} police."
            : $"; police arrive in {Seconds(_warningDeadline - now)} seconds.";
        message = prefix + wait +
            $" Kill the entire squad within {Seconds(_defenseSeconds)} seconds after deployment. " +
            "Losing this test removes workers and seizes illegal stock, seeds, crops and batches there.";
        return true;
    }

    /// <summary>
    /// Returns an empty list when OwnedProperties is null.
    /// </summary>
    private static List<Property> OwnedCandidates()
    {
        var properties = new List<Property>();
        var owned = Property.OwnedProperties;
        if (owned != null)
            for (var i = 0; i < owned.Count; i++)
            {
                var property = owned[i];
                if (IsRaidProperty(property)) properties.Add(property);
            }
        return properties;
    }

    /// <summary>
    /// Eligibility is left to RaidPolicy.CanTargetProperty, given ownership, whether the property
    /// casts to Business and whether its scene is valid.
    /// </summary>
    private static bool IsRaidProperty(Property? property)
        => property != null && RaidPolicy.CanTargetProperty(property.IsOwned,
            property.TryCast<Business>() != null, property.gameObject.scene.IsValid());

    /// <summary>
    /// Owned businesses are collected so that a forced raid naming one gets a specific refusal.
    /// </summary>
    private static List<Property> OwnedBusinessCandidates()
    {
        var businesses = new List<Property>();
        var seen = new HashSet<nint>();
        void add(Property? property)
        {
            if (property != null && property.IsOwned && property.TryCast<Business>() != null &&
                seen.Add(property.Pointer))
                businesses.Add(property);
        }

        // Include both lists and dedupe by native object pointer.
        var owned = Property.OwnedProperties;
        if (owned != null) for (var i = 0; i < owned.Count; i++) add(owned[i]);
        var ownedBusinesses = Business.OwnedBusinesses;
        if (ownedBusinesses != null) for (var i = 0; i < ownedBusinesses.Count; i++) add(ownedBusinesses[i]);
        return businesses;
    }

    /// <summary>
    /// Copies clamped settings for this raid: squad size 20 becomes 12 and 0 becomes 1, and
    /// non-finite defense or warning times fall back to 180 s or 45 s. An immediate start puts the
    /// warning deadline at now and sends no warning notice.
    /// </summary>
    private void StartRaid(RaidOptions options, float now, Property target, bool immediate)
    {
        ExteriorApproach.ClearDeploymentCache();
        _target = target;
        _targetName = target.PropertyName;
        LastDeploymentDiagnostic = "";
        _squadSize = Math.Clamp(options.SquadSize, 1, 12);
        _defenseSeconds = ClampSeconds(options.DefenseSeconds, 180f);
        _warningDeadline = immediate ? now : now + ClampSeconds(options.WarningSeconds, 45f);
        _defenseDeadline = 0f;
        _deploying = false;
        _defending = false;
        _deploymentApproach = _deploymentTargetName = "";
        _displayedSeconds = _displayedPolice = -1;
        SetWarningStatus(now);
        if (!immediate)
            _notify($"Police are preparing a raid on {target.PropertyName}. " +
                $"Arrive in {Seconds(_warningDeadline - now)} seconds, then kill the entire squad before the seizure timer runs out.");
    }

    /// <summary>
    /// The first call resolves the exterior approach once and stores it; later calls reuse it while
    /// _deploying stays true. An incremental call requests one officer, otherwise the whole squad
    /// comes in one batch.
    /// </summary>
    private void DeploySquad(float now, RaidOptions options, bool incremental = false)
    {
        if (_target == null) return;
        if (!_deploying)
        {
            _deploymentTargetName = $"{_target.PropertyName} ({_target.PropertyCode})";
            if (!TryGetApproach(_target, out _deploymentCenter, out _deploymentApproach))
            {
                LastDeploymentDiagnostic = $"Raid at {_deploymentTargetName} could not find a walkable exterior approach. " +
                    $"{_deploymentApproach} Nothing was seized.";
                MelonLogger.Warning(LastDeploymentDiagnostic);
                Finish(LastDeploymentDiagnostic, now, options);
                return;
            }
            _deploying = true;
            MelonLogger.Msg(
                $"Raid deployment: target={_deploymentTargetName}; {_deploymentApproach}; " +
                $"requested={_squadSize}; incremental={incremental}; {NativePoliceState()}");
        }
        // Members that already arrived are checked before more are added, and any unavailable one
        // cancels the raid. killed is passed to SetDefenseStatus at the end.
        InspectMembers(out int killed, out int deploymentUnavailable);
        if (deploymentUnavailable > 0)
        {
            LastDeploymentDiagnostic = $"Raid at {_deploymentTargetName} cancelled during arrival because " +
                $"{deploymentUnavailable} police became unavailable. Nothing was seized.";
            MelonLogger.Warning(LastDeploymentDiagnostic);
            Finish(LastDeploymentDiagnostic, now, options);
            return;
        }

        var requested = incremental ? 1 : _squadSize;
        List<NPC>? spawned;
        try
        {
            spawned = _spawnPolice(_deploymentCenter, requested);
        }
        catch (Exception ex)
        {
            LastDeploymentDiagnostic = $"Raid at {_deploymentTargetName} failed to deploy after " +
                $"{_members.Count}/{_squadSize} arrivals: {ex.GetType().Name}: {ex.Message}. Nothing was seized.";
            MelonLogger.Warning(LastDeploymentDiagnostic);
            Finish(LastDeploymentDiagnostic, now, options);
            return;
        }

        var addedBefore = _members.Count;
        var invalidReasons = new List<string>();
        // A null batch is treated as empty.
        foreach (var npc in spawned ?? [])
        {
            if (npc == null) { invalidReasons.Add("null officer returned"); continue; }
            // Each NPC is recorded in _deployed before validation, so cleanup still receives it
            // even if it is rejected below.
            if (!_deployedIds.Add(npc.Pointer)) { invalidReasons.Add("duplicate officer returned"); continue; }
            _deployed.Add(npc);
            try
            {
                var officer = npc.TryCast<PoliceOfficer>();
                // The first failing check is recorded as the reason. The building and IsActive
                // checks apply only to NPCs that cast to PoliceOfficer.
                var reason = npc.Health == null ? "missing health" :
                    npc.Health.IsDead ? "dead" :
                    !npc.IsConscious ? "unconscious" :
                    !npc.gameObject.activeInHierarchy ? "inactive GameObject" :
                    officer != null && !officer.IsActive ? "native IsActive=false" :
                    officer != null && officer.CurrentBuilding != null ? "still inside " + officer.CurrentBuilding.name : "";
                if (!string.IsNullOrEmpty(reason)) invalidReasons.Add($"{npc.name}: {reason}");
                else _members.Add(new RaidMember(npc));
            }
            catch (Exception ex) { invalidReasons.Add($"officer inspection failed: {ex.GetType().Name}: {ex.Message}"); }
        }
        var added = _members.Count - addedBefore;
        // An empty batch, any rejected officer, or an incremental batch that did not add exactly
        // one ends the raid instead of running with a partial squad. For example, an incremental
        // request that yields two valid officers has added 2 and fails.
        if (added == 0 || invalidReasons.Count > 0 || (incremental && added != 1))
        {
            var deployment = DeploymentDetail();
            LastDeploymentDiagnostic =
                $"Raid at {_deploymentTargetName} could not deploy: batch requested {requested}, returned {spawned?.Count ?? 0}, " +
                $"valid {added}; assembled {_members.Count}/{_squadSize}. {NativePoliceState()} " +
                $"{(invalidReasons.Count == 0 ? "" : "Invalid officers: " + string.Join("; ", invalidReasons) + ". ")}" +
                $"{(string.IsNullOrEmpty(deployment) ? "" : deployment + " ")}Nothing was seized.";
            MelonLogger.Warning(LastDeploymentDiagnostic);
            Finish(LastDeploymentDiagnostic, now, options);
            return;
        }
        // Still assembling, so the next Update tick calls again for another officer.
        if (incremental && _members.Count < _squadSize)
        {
            LastDeploymentDiagnostic = $"Raid at {_deploymentTargetName}: police arriving " +
                $"{_members.Count}/{_squadSize}; {_deploymentApproach}.";
            SetArrivalStatus();
            return;
        }
        // The squad is complete, or a full batch was accepted even if smaller than requested, so
        // defense starts with its deadline counted from now.
        _deploying = false;
        _defending = true;
        _defenseDeadline = now + _defenseSeconds;
        _displayedSeconds = _displayedPolice = -1;
        SetDefenseStatus(now, killed);
        LastDeploymentDiagnostic = $"Raid at {_deploymentTargetName}: deployed {_members.Count}/{_squadSize} officers; {_deploymentApproach}.";
        MelonLogger.Msg(LastDeploymentDiagnostic);
        _notify($"Raid underway at {_target.PropertyName}: {_members.Count} police. " +
            $"You have {Seconds(_defenseSeconds)} seconds before they remove the workers and seize the drugs, seeds and crops.");
    }

    /// <summary>
    /// Common exit for every outcome. Unlike Reset it notifies the player and schedules the next
    /// raid from now instead of clearing the schedule.
    /// </summary>
    private void Finish(string message, float now, RaidOptions options)
    {
        _notify(message);
        Cleanup();
        _target = null;
        _targetName = "";
        _deploying = false;
        _defending = false;
        _deploymentApproach = _deploymentTargetName = "";
        _displayedSeconds = _displayedPolice = -1;
        StatusText = "";
        ScheduleNext(now, options);
    }

    /// <summary>
    /// The delay comes from RaidPolicy.Interval with the configured bounds and a random fraction in
    /// [0, 1).
    /// </summary>
    private void ScheduleNext(float now, RaidOptions options)
        => _nextRaid = now + RaidPolicy.Interval(
            options.MinIntervalSeconds,
            options.MaxIntervalSeconds,
            (float)_random.NextDouble());

    /// <summary>
    /// Tears down without notifying and sets _nextRaid to -1, so the next enabled Update starts
    /// from the grace period again.
    /// </summary>
    internal void Reset()
    {
        Cleanup();
        _target = null;
        _targetName = "";
        _deploying = false;
        _defending = false;
        _deploymentApproach = _deploymentTargetName = "";
        _displayedSeconds = _displayedPolice = -1;
        _nextRaid = -1f;
        StatusText = "";
    }

    /// <summary>
    /// A failure in the cleanup callback is only logged and the lists are cleared anyway, so an
    /// active raid cannot stay stuck on it.
    /// </summary>
    private void Cleanup()
    {
        ExteriorApproach.ClearDeploymentCache();
        if (_deployed.Count > 0)
            try { _cleanupSquad(_deployed); }
            catch (Exception ex) { MelonLogger.Warning("Raid cleanup failed: " + ex.Message); }
        _members.Clear();
        _deployed.Clear();
        _deployedIds.Clear();
    }

    /// <summary>
    /// Killed is sticky: once a member is seen dead it counts as killed for the rest of the raid
    /// and is not checked again. Unavailable is recounted on each call and covers missing
    /// references, inactive objects, inactive officers, officers inside a building, and any
    /// exception during the check.
    /// </summary>
    private void InspectMembers(out int killed, out int unavailable)
    {
        killed = unavailable = 0;
        foreach (var member in _members)
        {
            if (!member.Killed)
                try
                {
                    if (member.Npc == null || member.Health == null) { unavailable++; }
                    else if (member.Health.IsDead)
                    {
                        member.Killed = true;
                    }
                    else if (member.GameObject == null || !member.GameObject.activeInHierarchy)
                    {
                        unavailable++;
                    }
                    else
                    {
                        var officer = member.Officer;
                        if (officer != null && (!officer.IsActive || officer.CurrentBuilding != null)) unavailable++;
                    }
                }
                catch { unavailable++; }
            if (member.Killed) killed++;
        }
    }

    /// <summary>
    /// Rounds up and floors at zero, ignoring float noise below a millisecond. For example, 2.1 shows
    /// as 3, 180.0001 (a 180 s deadline taken from a late clock) as 180 and -0.5 as 0.
    /// </summary>
    private static int Seconds(float value)
        => (int)Math.Ceiling(Math.Round(Math.Max(0f, value), 3));

    /// <summary>
    /// Rewrites StatusText only when the whole-second countdown changes.
    /// </summary>
    private void SetWarningStatus(float now)
    {
        var seconds = Seconds(_warningDeadline - now);
        if (_displayedSeconds == seconds) return;
        _displayedSeconds = seconds;
        StatusText = $"POLICE RAID: {_targetName} in {seconds}s";
    }

    /// <summary>
    /// Remaining police is squad size minus kills, and the text is rebuilt when it or the seconds
    /// change.
    /// </summary>
    private void SetDefenseStatus(float now, int killed)
    {
        var seconds = Seconds(_defenseDeadline - now);
        var police = _members.Count - killed;
        if (_displayedSeconds == seconds && _displayedPolice == police) return;
        _displayedSeconds = seconds;
        _displayedPolice = police;
        StatusText = $"DEFEND {_targetName}: {police} police / {seconds}s";
    }

    private void SetArrivalStatus()
    {
        // Clearing _displayedSeconds makes the defense status rewrite its text when defense
        // starts.
        if (_displayedPolice == _members.Count) return;
        _displayedSeconds = -1;
        _displayedPolice = _members.Count;
        StatusText = $"POLICE RAID: {_targetName} · police arriving {_members.Count}/{_squadSize}";
    }

    private static Vector3 EntrancePosition(Property property)
        => ExteriorApproach.PreferredPosition(property);

    private static bool TryGetApproach(Property property, out Vector3 center, out string detail)
        => ExteriorApproach.TryResolve(property, out center, out detail);

    /// <summary>
    /// An exception in the callback becomes diagnostic text, so building the failure message cannot
    /// throw.
    /// </summary>
    private string DeploymentDetail()
    {
        try { return _deploymentDetail?.Invoke() ?? ""; }
        catch (Exception ex) { return $"Police deployment diagnostic unavailable: {ex.GetType().Name}: {ex.Message}."; }
    }

    /// <summary>
    /// Counts native officers for the log: downed if not conscious, active if active and outside
    /// any building, reserve otherwise. Any officer that throws while being read counts as
    /// unreadable.
    /// </summary>
    private static string NativePoliceState()
    {
        var totalCount = 0;
        var active = 0;
        var reserve = 0;
        var downed = 0;
        var invalid = 0;
        var officers = PoliceOfficer.Officers;
        if (officers != null)
            for (var i = 0; i < officers.Count; i++)
                try
                {
                    var officer = officers[i];
                    if (officer == null) continue;
                    totalCount++;
                    if (!officer.IsConscious) downed++;
                    else if (officer.IsActive && officer.CurrentBuilding == null) active++;
                    else reserve++;
                }
                catch { invalid++; }
        return $"native police: total={totalCount}, active={active}, reserve={reserve}, downed={downed}, unreadable={invalid}.";
    }

    /// <summary>
    /// Non-finite values take the fallback, and finite ones are clamped to 1..86400 seconds; for
    /// example 0 becomes 1 and 100000 becomes 86400.
    /// </summary>
    private static float ClampSeconds(float value, float fallback)
        => float.IsFinite(value) ? Math.Clamp(value, 1f, 86400f) : fallback;

    /// <summary>
    /// Stores component references once when the officer is accepted, so the per-tick inspection
    /// reads them without resolving them again. Only InspectMembers sets Killed.
    /// </summary>
    private sealed class RaidMember
    {
        internal NPC Npc { get; }
        internal NPCHealth? Health { get; }
        internal GameObject? GameObject { get; }
        internal PoliceOfficer? Officer { get; }
        internal bool Killed { get; set; }
        internal RaidMember(NPC npc)
        {
            Npc = npc; Health = npc.Health; GameObject = npc.gameObject;
            Officer = npc.TryCast<PoliceOfficer>();
        }
    }
}
