/*
 * Runs in-game checks on police foot patrols. They only work on a loaded save folder that has a
 * marker file and lies outside the per-user save tree. CaptureBaseline must succeed first: it
 * stores native route start waypoints and officer pointers in static fields. Every later check
 * reads those fields through ValidateBaseline, which also requires that the same folder is still
 * loaded. CheckAmbient inspects PolicePressure snapshots for group size, route phase, coverage
 * balance and map span, and notes custom route ids that CheckCleanup later expects to survive only
 * while a live officer walks them. CaptureMovement and CheckMovement are a pair separated by real
 * time, ExportRouteMap records NavMesh paths between consecutive waypoints, and every check
 * reports through its record callback and fails by throwing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.AI;
using Il2CppInterop.Runtime;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.NPCs.Behaviour;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Police;
namespace ScheduleIDifficultyOverhaul;

/// <summary>
/// The baseline lives in static fields, so it persists between calls until the next CaptureBaseline
/// clears and refills it.
/// </summary>
internal static class PatrolSmokeChecks
{
    /// <summary>
    /// Calling this again replaces the stored folder path and forgets any generated route ids
    /// gathered by earlier CheckAmbient calls.
    /// </summary>
    internal static void CaptureBaseline(Action<object> record)
    {
        // ValidateFixture throws before anything is cleared, so a failed call leaves the previous
        // baseline in place.
        baselineFixturePath = ValidateFixture();
        originalRoutes.Clear(); originalOfficerIds.Clear(); generatedRouteIds.Clear();
        // The true argument includes inactive objects; the scene validity test drops any route
        // whose GameObject reports an invalid scene.
        foreach (var route in UnityEngine.Object.FindObjectsOfType<FootPatrolRoute>(true))
            if (route != null && route.gameObject.scene.IsValid())
            {
                // The native object pointer is the route's identity here, and every later check
                // matches routes by this same value, so the match only holds while the same native
                // objects stay alive.
                long id = route.Pointer.ToInt64();
                originalRoutes[id] = new OriginalRoute(id, route.RouteName, route.StartWaypointIndex);
            }
        foreach (var officer in PoliceOfficer.Officers)
            if (officer != null) originalOfficerIds.Add(officer.Pointer.ToInt64());
        // Exactly ten officers and at least two routes are required; a save with any other officer
        // count fails at this point.
        Assert(originalRoutes.Count >= 2 && originalOfficerIds.Count == 10,
            "Patrol fixture baseline must contain native routes and the ten original officers.");
        // The anonymous object is handed to the caller's record callback, so its property names
        // are the reported field names.
        record(new { label = "patrol baseline", officers = originalOfficerIds.Count,
            routes = originalRoutes.Values.Select(r => new { id = r.Id, name = r.Name, startWaypoint = r.StartWaypoint }).ToArray() });
    }

    /// <summary>
    /// minimumMemberSpan is in metres and is tested against the largest horizontal distance between
    /// any two officers across all groups together, not within a single group.
    /// </summary>
    internal static void CheckAmbient(PolicePressure police, string label, float minimumMemberSpan, Action<object> record)
    {
        ValidateBaseline();
        IReadOnlyList<PatrolDiagnostic> groups = police.SnapshotPatrols();
        // Distinct removes repeated source keys, so each street route counts once in the coverage
        // and balance checks below.
        long[] sources = police.AvailablePatrolSourceKeys.Distinct().ToArray();
        IReadOnlyDictionary<long, int> coverage = police.SnapshotPatrolSourceCoverage();
        var sourceSet = sources.ToHashSet(); var seenGroups = new HashSet<long>();
        var memberPositions = new List<Vector3>();
        // At least one group and at least two distinct source routes must exist before any
        // per-group check runs.
        Assert(groups.Count > 0 && sources.Length >= 2, "Ambient patrol diagnostics had no usable groups or street routes.");
        foreach (var group in groups)
        {
            // seenGroups.Add returns false on a repeat, so a group id seen twice fails the same
            // assertion as a zero group or route id.
            Assert(group.GroupId != 0 && group.RouteId != 0 && seenGroups.Add(group.GroupId), "Ambient diagnostics contained a missing or duplicate native group.");
            int members = group.Members;
            // Groups of one officer are accepted; the position count must equal the member count
            // so the span math below sees every officer.
            Assert(members >= 1 && members <= 2 && group.MemberPositions.Count == group.Members,
                $"Patrol {group.RouteName} had {members} active officers; ambient groups must contain at most two.");
            Assert(sourceSet.Contains(group.SourceKey), "Patrol " + group.RouteName + " lost its canonical street-route source.");
            // Both the start and current waypoint must be valid indices into a route of at least
            // two waypoints, and the group centre must be finite.
            Assert(group.WaypointCount >= 2 && group.StartWaypoint >= 0 && group.StartWaypoint < group.WaypointCount &&
                   group.CurrentWaypoint >= 0 && group.CurrentWaypoint < group.WaypointCount && Finite(group.Center),
                "Patrol " + group.RouteName + " had invalid route phase or geometry.");
            foreach (Vector3 position in group.MemberPositions)
            {
                Assert(Finite(position), "Patrol " + group.RouteName + " returned a non-finite native member position.");
                memberPositions.Add(position);
            }
            // Custom route ids accumulate across calls until the next baseline, and CheckCleanup
            // treats exactly this set as the generated routes.
            if (group.IsCustomRoute) generatedRouteIds.Add(group.RouteId);
        }
        // Guaranteed simultaneous footpaths must start at different waypoint phases when route capacity permits.
        foreach (var byRoute in groups.GroupBy(g => g.RouteId))
        {
            int[] starts = byRoute.Select(g => g.StartWaypoint).ToArray();
            // Distinct starts are only demanded when the route has at least as many waypoints as
            // groups; for example, three groups on a two-waypoint loop cannot all differ, so the
            // check is skipped.
            if (starts.Length > 1 && starts.Length <= byRoute.First().WaypointCount)
                Assert(starts.Distinct().Count() == starts.Length, "Patrols sharing " + byRoute.First().RouteName + " began at the same route phase.");
        }
        // A source missing from the coverage dictionary counts as zero groups, in the same order
        // as sources.
        int[] covered = sources.Select(id => coverage.TryGetValue(id, out int count) ? count : 0).ToArray();
        Assert(covered.All(count => count >= 0), "Canonical patrol coverage contained a negative group count.");
        int needed = covered.Sum();
        // Balance is only enforced once the total group count reaches the number of sources. With
        // three sources covered 2, 1, 1 the sum is 4 and max minus min is 1, which passes; 3, 0, 1
        // also sums to 4 but differs by 3 and fails.
        if (needed >= sources.Length)
            Assert(covered.Max() - covered.Min() <= 1, "Canonical street-route coverage was not balanced after enough pairs were available.");
        // Squared distances are used throughout, and the threshold is squared in the assertion: a
        // 100 m requirement needs some pair at least 10000 apart in squared metres. The pair loop
        // is quadratic in the officer count.
        float maxMemberSpan = 0f;
        for (int first = 0; first < memberPositions.Count; first++)
            for (int second = first + 1; second < memberPositions.Count; second++)
                maxMemberSpan = Math.Max(maxMemberSpan, HorizontalDistanceSquared(memberPositions[first], memberPositions[second]));
        // A negative or non-finite minimum fails the check outright instead of being clamped.
        Assert(float.IsFinite(minimumMemberSpan) && minimumMemberSpan >= 0f && maxMemberSpan >= minimumMemberSpan * minimumMemberSpan,
            $"Native ambient patrol members did not span the required {minimumMemberSpan:0}m of the map (actual {Math.Sqrt(maxMemberSpan):0.0}m).");
        // Confirms that patrol phase selection never wrote to the native start indices recorded in
        // the baseline.
        CheckOriginalRouteStarts();
        record(new { label, ownedGroups = groups.Count, ownedOfficers = memberPositions.Count, sourceRoutes = sources.Length,
            usableRoutes = police.AvailableRouteCount, managedRoutes = police.ManagedPatrolRouteCount,
            combinedGroups = needed, minimumCoverage = covered.Min(), maximumCoverage = covered.Max(),
            maximumMemberSpanMetres = Math.Sqrt(maxMemberSpan),
            coverage = sources.Select(id => new { source = id, groups = coverage.TryGetValue(id, out int count) ? count : 0 }).ToArray(),
            patrols = groups.Select(g => new { g.GroupId, g.RouteId, g.SourceKey, g.RouteName, g.IsCustomRoute,
                g.Members, g.StartWaypoint, g.CurrentWaypoint, g.WaypointCount,
                center = Point(g.Center), memberPositions = g.MemberPositions.Select(Point).ToArray() }).ToArray() });
    }

    /// <summary>
    /// Meant to run after a police reset: PolicePressure must report no owned groups, and the
    /// surviving officer pointers must match the baseline set.
    /// </summary>
    internal static void CheckCleanup(PolicePressure police, int expectedNativeOfficers, Action<object> record)
    {
        ValidateBaseline();
        Assert(police.SnapshotPatrols().Count == 0, "Owned ambient patrol groups survived police reset.");
        var surviving = new HashSet<long>(); var activeRouteIds = new HashSet<long>();
        foreach (var officer in PoliceOfficer.Officers)
        {
            if (officer == null) continue;
            surviving.Add(officer.Pointer.ToInt64());
            // Only active officers with an enabled foot patrol whose group has a route contribute;
            // their route pointers mark which routes are still in live use.
            if (!officer.IsActive || officer.FootPatrolBehaviour?.Enabled != true || officer.FootPatrolBehaviour.Group?.Route == null) continue;
            activeRouteIds.Add(officer.FootPatrolBehaviour.Group.Route.Pointer.ToInt64());
        }
        // The count check plus SetEquals means no officer was added or removed, and none was
        // replaced by a new native object.
        Assert(surviving.Count == expectedNativeOfficers && surviving.SetEquals(originalOfficerIds),
            $"Patrol cleanup must retain exactly the {expectedNativeOfficers} original native officers.");
        var protectedGenerated = new List<long>();
        // Each generated route still present in the scene must be walked by a live officer;
        // generated routes that were destroyed are simply not found and raise nothing.
        foreach (var route in UnityEngine.Object.FindObjectsOfType<FootPatrolRoute>(true))
            if (route != null && generatedRouteIds.Contains(route.Pointer.ToInt64()))
            {
                long id = route.Pointer.ToInt64();
                Assert(activeRouteIds.Contains(id), "A generated patrol route survived reset without any live native duty referencing it.");
                protectedGenerated.Add(id);
            }
        // The managed count must equal exactly the retained generated routes, so entries for
        // destroyed routes must already have been dropped.
        Assert(police.ManagedPatrolRouteCount == protectedGenerated.Count, "Managed route bookkeeping did not match the generated routes retained for protected native duties.");
        CheckOriginalRouteStarts();
        record(new { label = "patrol cleanup", nativeOfficers = surviving.Count, ownedGroups = 0,
            originalRoutesUnchanged = originalRoutes.Count, generatedRoutesObserved = generatedRouteIds.Count, protectedGeneratedRoutes = protectedGenerated.ToArray() });
    }

    // Wall-clock probe over the native member positions of two-officer patrol groups. It performs no
    // AI tick, route advancement, manual SetDestination/Warp or transform mutation.
    internal static object CaptureMovement(PolicePressure police)
    {
        ValidateBaseline();
        // Only groups with two finite member positions are stored, keyed by group id, with the
        // mean X and Z of the pair and the current waypoint.
        var pairs = new Dictionary<long, PairMovement>();
        foreach (var group in police.SnapshotPatrols())
            if (group.Members == 2 && group.MemberPositions.Count == 2 && !group.MemberPositions.Any(p => !Finite(p)))
                pairs[group.GroupId] = new PairMovement(group.GroupId, group.RouteId, group.Members, group.MemberPositions.Average(p => p.x), group.MemberPositions.Average(p => p.z), group.CurrentWaypoint);
        Assert(pairs.Count > 0, "Movement capture required at least one actual two-officer patrol.");
        // Returned as a plain object. The stored folder path lets CheckMovement reject a capture
        // from another load, and the Stopwatch timestamp gives it the elapsed wall time.
        return new MovementCapture(baselineFixturePath, Stopwatch.GetTimestamp(), pairs);
    }

    /// <summary>
    /// A group is compared only if its id was captured, it is still on the same route and it still
    /// has two finite members.
    /// </summary>
    internal static void CheckMovement(PolicePressure police, object state, Action<object> record)
    {
        ValidateBaseline();
        // The type test runs before the cast, so a wrong or null state fails with the assertion
        // message instead of a cast exception.
        Assert(state is MovementCapture, "Patrol movement check received an invalid capture.");
        var capture = (MovementCapture)state;
        Assert(SamePath(capture.FixturePath, baselineFixturePath), "Patrol movement capture belonged to a different copied save.");
        // Stopwatch ticks divided by Frequency give real seconds, independent of game time scale
        // or frame rate.
        double wallSeconds = (double)(Stopwatch.GetTimestamp() - capture.Timestamp) / Stopwatch.Frequency;
        var rows = new List<object>(); int comparable = 0, moved = 0;
        foreach (var group in police.SnapshotPatrols())
            if (capture.Pairs.TryGetValue(group.GroupId, out var before) && before.RouteId == group.RouteId &&
                group.Members == 2 && group.MemberPositions.Count == 2 && !group.MemberPositions.Any(p => !Finite(p)))
            {
                float dx = group.MemberPositions.Average(p => p.x) - before.X, dz = group.MemberPositions.Average(p => p.z) - before.Z;
                // This is a squared horizontal distance, so the 4 threshold means the pair's
                // midpoint moved more than 2 m. With dx and dz both 1.5 the value is 4.5 and
                // counts as moved; with 1.2 and 1.5 it is 3.69 and does not.
                float distance = dx * dx + dz * dz;
                comparable++; if (distance > 4f) moved++;
                rows.Add(new
                {
                    group.GroupId,
                    group.RouteId,
                    group.SourceKey,
                    group.RouteName,
                    group.IsCustomRoute,
                    movedMetres = Math.Sqrt(distance),
                    initialWaypoint = before.Waypoint,
                    currentWaypoint = group.CurrentWaypoint,
                    memberPositions = group.MemberPositions.Select(Point).ToArray()
                });
            }
        // These are rounded-up halves with a floor of one: 5 captured pairs need 3 comparable, and
        // 3 comparable pairs need 2 that moved; a single captured pair must itself still be
        // comparable and have moved.
        int requiredComparable = Math.Max(1, (capture.Pairs.Count + 1) / 2);
        int requiredMoved = Math.Max(1, (comparable + 1) / 2);
        // The 8-second floor means calling this too soon after CaptureMovement fails even if every
        // pair moved.
        bool passed = wallSeconds >= 8.0 && comparable >= requiredComparable && moved >= requiredMoved;
        // The result is recorded before the assertion, so a failing run still reports its per-pair
        // rows.
        record(new { label = "native ambient patrol walking", passed, elapsedSeconds = wallSeconds,
            capturedPairs = capture.Pairs.Count, comparablePairs = comparable, movedPairs = moved,
            minimumComparablePairs = requiredComparable, minimumMovingPairs = requiredMoved,
            thresholdMetres = 2, patrols = rows.ToArray(),
            scope = "Real native officer transforms over wall-clock time; no manual AI ticks, route advancement, destinations or warps." });
        Assert(passed, $"Native patrol walking check failed: {moved}/{comparable} comparable pairs moved more than 2m over {wallSeconds:0.0}s.");
        CheckOriginalRouteStarts();
    }

    // One-time fixture export. It samples only the native foot officer's existing NavMesh settings,
    // computes complete paths through the consecutive authored loop, and records corners.
    // It does not mutate routes, phases, officers, destinations, or transforms.
    internal static void ExportRouteMap(PolicePressure police, Action<object> record)
    {
        ValidateBaseline();
        IReadOnlyList<PatrolRouteDiagnostic> routes = police.SnapshotAvailablePatrolRoutes();
        IReadOnlyList<PatrolDiagnostic> groups = police.SnapshotPatrols();
        Assert(routes.Count > 0, "The patrol map export had no native or generated routes.");
        // The first officer that is conscious, active, outside any building, on an active foot
        // patrol and has a navigation agent supplies the query settings.
        PoliceOfficer sampledOfficer = null;
        foreach (var officer in PoliceOfficer.Officers)
            if (officer != null && officer.IsConscious && officer.IsActive && officer.CurrentBuilding == null &&
                officer.FootPatrolBehaviour?.Active == true && officer.Movement?._agent != null)
            { sampledOfficer = officer; break; }
        Assert(sampledOfficer != null, "The patrol map export required an active native foot officer's navigation settings.");
        NavMeshAgent sourceAgent = sampledOfficer.Movement._agent;
        // The filter copies that agent's type and area mask, so computed paths reflect what this
        // officer could walk.
        var filter = new NavMeshQueryFilter { agentTypeID = sourceAgent.agentTypeID, areaMask = sourceAgent.areaMask };
        // Unity has 32 NavMesh areas; any area with a non-finite or non-positive cost aborts the
        // whole export.
        var costs = new float[32];
        for (int i = 0; i < costs.Length; i++)
        {
            costs[i] = sourceAgent.GetAreaCost(i);
            Assert(float.IsFinite(costs[i]) && costs[i] > 0f, $"The native foot officer had an invalid navigation cost for area {i}.");
        }
        // Costs are written through the interop backing field as an IL2CPP struct array so the
        // native filter carries the officer's own area costs.
        filter._costs_k__BackingField = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<float>(costs);
        // This is a squared limit: an endpoint whose projection lands more than 2 m away counts as
        // off the surface.
        const float MaximumEndpointProjectionSquared = 4f;

        var exported = new List<object>();
        int failedSegments = 0;
        int totalSegments = 0;
        foreach (var route in routes)
        {
            var points = route.Waypoints;
            var segments = new List<object>();
            if (points.Count >= 2)
                for (int index = 0; index < points.Count; index++)
                {
                    // The modulo closes the loop: the last waypoint pairs with waypoint 0, so n
                    // waypoints yield n segments.
                    int next = (index + 1) % points.Count;
                    // These defaults are what a segment reports if it is skipped for non-finite
                    // input or an exception.
                    bool complete = false; string status = "NotQueried"; string reason = ""; Vector3[] corners = Array.Empty<Vector3>();
                    bool fromOnNavMesh = false, toOnNavMesh = false; Vector3 sampledFrom = Vector3.zero, sampledTo = Vector3.zero;
                    try
                    {
                        if (!Finite(points[index]) || !Finite(points[next])) reason = "A native route waypoint contained non-finite coordinates.";
                        else
                        {
                            // A hit counts only if it is finite and within 2 m in full 3D
                            // distance, the same radius the search used.
                            fromOnNavMesh = NavMesh.SamplePosition(points[index], out var fromHit, 2f, filter) &&
                                Finite(fromHit.position) && DistanceSquared(points[index], fromHit.position) <= MaximumEndpointProjectionSquared;
                            toOnNavMesh = NavMesh.SamplePosition(points[next], out var toHit, 2f, filter) &&
                                Finite(toHit.position) && DistanceSquared(points[next], toHit.position) <= MaximumEndpointProjectionSquared;
                            if (fromOnNavMesh) sampledFrom = fromHit.position;
                            if (toOnNavMesh) sampledTo = toHit.position;
                            if (!fromOnNavMesh || !toOnNavMesh)
                            {
                                status = "EndpointSampleFailed";
                                reason = "At least one authored endpoint had no finite point within 2m on the native foot agent's navigation surface.";
                            }
                            else
                            {
                                var path = new NavMeshPath();
                                // The path runs between the projected points, not the raw authored
                                // waypoints.
                                bool success = NavMesh.CalculatePath(sampledFrom, sampledTo, filter, path);
                                status = path.status.ToString();
                                // Partial or invalid statuses are still recorded by name but leave
                                // the segment marked incomplete.
                                if (success && path.status == NavMeshPathStatus.PathComplete)
                                {
                                    var native = path.corners;
                                    if (native != null) corners = native.ToArray();
                                    // A zero-length or coincident sampled pair has one corner and is not a traversable segment.
                                    complete = corners.Length >= 2 && corners.All(Finite);
                                    if (!complete) reason = corners.Length < 2 ? "Complete path contained fewer than two corners (zero-length or coincident sampled endpoints); omitted from the map." : "Complete path contained non-finite native corners; omitted from the map.";
                                }
                                else reason = "Filtered native NavMesh calculation did not produce a complete path.";
                            }
                        }
                    }
                    catch (Exception exception) { reason = exception.GetType().Name + ": " + exception.Message; }

                    // Every attempted segment is counted, including ones that threw; a route with
                    // fewer than two waypoints adds no segments at all.
                    totalSegments++;
                    if (!complete) failedSegments++;
                    // Corners are exported only for valid segments, so partial paths never appear
                    // in the map.
                    object[] cornerRows = complete ? corners.Select(Point).ToArray() : Array.Empty<object>();
                    segments.Add(new { fromWaypoint = index, toWaypoint = next, valid = complete, nativeStatus = status, error = reason,
                        samples = new {
                            fromValid = fromOnNavMesh, toValid = toOnNavMesh,
                            fromPosition = fromOnNavMesh ? Point(sampledFrom) : null,
                            toPosition = toOnNavMesh ? Point(sampledTo) : null,
                            fromDisplacementMetres = fromOnNavMesh ? Math.Sqrt(DistanceSquared(points[index], sampledFrom)) : (double?)null,
                            toDisplacementMetres = toOnNavMesh ? Math.Sqrt(DistanceSquared(points[next], sampledTo)) : (double?)null },
                        corners = cornerRows });
                }
            // Every route is tagged as a closed loop because its segments wrap around. Patrols are
            // matched by route id, and a start position is given only when the start waypoint is
            // in range.
            exported.Add(new { route.RouteId, route.SourceKey, route.RouteName, route.IsCustomRoute,
                type = route.IsCustomRoute ? "generated bounded beat" : "native authored loop",
                route.CurrentGroups, closedLoop = true, waypoints = points.Select(Point).ToArray(), segments = segments.ToArray(),
                assignedPatrols = groups.Where(g => g.RouteId == route.RouteId).Select(g => new {
                    g.GroupId, g.Members, g.StartWaypoint, g.CurrentWaypoint,
                    startPosition = g.StartWaypoint >= 0 && g.StartWaypoint < points.Count ? Point(points[g.StartWaypoint]) : null,
                    memberPositions = g.MemberPositions.Select(Point).ToArray() }).ToArray() });
        }
        // All positions in the export are raw Unity world coordinates; the navigation settings
        // block records exactly what filtered the paths.
        record(new { label = "patrol route map export",
            coordinatePlane = "Unity world X/Z",
            units = "metres",
            heightAxis = "Y",
            nativeRoutes = routes.Count(r => !r.IsCustomRoute),
            generatedRoutes = routes.Count(r => r.IsCustomRoute),
            activeOwnedGroups = groups.Count,
            totalSegments,
            invalidSegments = failedSegments,
            navigationSettings = new { officer = sampledOfficer.ID, agentTypeId = filter.agentTypeID, areaMask = filter.areaMask, areaCosts = costs, endpointSampleRadiusMetres = 2f },
            pathSource = "Native NavMesh endpoints sampled within 2m using an active foot officer's agent type, area mask and costs; only filtered PathComplete finite corners are exported. Raw authored/generated waypoints remain unchanged.",
            scope = "One-time copied-save fixture export. No production update queries, manual route advancement, waypoints, destinations or actor mutations.",
            routes = exported.ToArray() });
        // Confirms the export left the native start indices unchanged.
        CheckOriginalRouteStarts();
    }

    /// <summary>
    /// Finds scene routes whose pointers are in the baseline. Fewer matches than baseline entries
    /// means a route was destroyed, and each found route must still carry its recorded start index.
    /// </summary>
    private static void CheckOriginalRouteStarts()
    {
        FootPatrolRoute[] current = UnityEngine.Object.FindObjectsOfType<FootPatrolRoute>(true).Where(r => r != null && originalRoutes.ContainsKey(r.Pointer.ToInt64())).ToArray();
        Assert(current.Length == originalRoutes.Count, "An original native patrol route disappeared during the fixture.");
        foreach (FootPatrolRoute route in current)
        {
            OriginalRoute original = originalRoutes[route.Pointer.ToInt64()];
            Assert(route.StartWaypointIndex == original.StartWaypoint, "Patrol phase selection mutated native " + original.Name + ".StartWaypointIndex.");
        }
    }

    /// <summary>
    /// Re-runs the full fixture validation, then requires a recorded baseline path from the same
    /// folder and at least one baseline route.
    /// </summary>
    private static void ValidateBaseline()
    {
        string pathNow = ValidateFixture();
        Assert(baselineFixturePath.Length > 0 && SamePath(pathNow, baselineFixturePath) && originalRoutes.Count > 0,
            "Capture the native patrol baseline before checking the same copied-save fixture.");
    }

    /// <summary>
    /// Needs a --difficulty-smoke-save= argument, a ready authoritative world with exactly one
    /// player, and an absolute loaded folder path.
    /// </summary>
    private static string ValidateFixture()
    {
        string requested = Environment.GetCommandLineArgs().FirstOrDefault(a => a.StartsWith("--difficulty-smoke-save=", StringComparison.OrdinalIgnoreCase));
        var loader = LoadManager.Instance;
        string path = loader?.LoadedGameFolderPath;
        Assert(requested != null && GameWorld.IsReady && GameWorld.IsAuthority &&
               Player.PlayerList?.Count == 1 && !string.IsNullOrWhiteSpace(path) && Path.IsPathFullyQualified(path),
            "Patrol checks require the explicitly launched single-player copied-save fixture.");
        // Strips the prefix, surrounding whitespace and quotes; the assertion above guarantees
        // requested is not null here.
        string expected = requested.Substring("--difficulty-smoke-save=".Length).Trim().Trim('"');
        // The loaded folder must match both the requested path and the active save info's path.
        Assert(Path.IsPathFullyQualified(expected) && SamePath(path, expected) && loader.ActiveSaveInfo != null && SamePath(loader.ActiveSaveInfo.SavePath, path),
            "The loaded patrol fixture did not match its explicitly requested copied-save path.");
        // The marker file must sit directly in the loaded save folder and must mention
        // no-live-save.
        string marker = Path.Combine(path, "difficulty-smoke.fixture");
        Assert(File.Exists(marker), "The patrol fixture's no-live-save marker was missing.");
        string contents = File.ReadAllText(marker);
        // Splits on CR and LF while dropping blank lines, then takes the first line with the
        // original-save= prefix in any case and strips its quotes.
        string original = contents.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
            .FirstOrDefault(line => line.StartsWith("original-save=", StringComparison.OrdinalIgnoreCase))?.Substring("original-save=".Length).Trim().Trim('"');
        Assert(contents.Contains("no-live-save", StringComparison.Ordinal) && original != null && Path.IsPathFullyQualified(original),
            "The patrol fixture marker did not identify a separate original save.");
        // Builds the per-user save root under the profile folder. The fixture may not equal or sit
        // inside that root, and it may not equal, contain or sit inside the original save.
        string liveRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "AppData", "LocalLow", "TVGS", "Schedule I", "Saves");
        Assert(!SamePath(path, original) && !Within(path, original) && !Within(original, path) && !SamePath(path, liveRoot) && !Within(path, liveRoot),
            "Patrol fixture checks cannot run in or overlap the original/live save tree.");
        // The normalized form is stored as the baseline path and compared by SamePath on later
        // calls.
        return Normalize(path);
    }

    /// <summary>
    /// Every failed check surfaces as InvalidOperationException carrying the given message.
    /// </summary>
    private static void Assert(bool condition, string message) { if (!condition) throw new InvalidOperationException(message); }
    private static bool Finite(Vector3 p) => float.IsFinite(p.x) && float.IsFinite(p.y) && float.IsFinite(p.z);
    private static object Point(Vector3 p) => new { x = p.x, y = p.y, z = p.z };
    /// <summary>
    /// Height is ignored, so officers on slopes or stairs are compared by ground-plane distance
    /// only.
    /// </summary>
    private static float HorizontalDistanceSquared(Vector3 a, Vector3 b) { float x = a.x - b.x, z = a.z - b.z; return x * x + z * z; }
    private static float DistanceSquared(Vector3 a, Vector3 b) { float x = a.x - b.x, y = a.y - b.y, z = a.z - b.z; return x * x + y * y + z * z; }
    /// <summary>
    /// GetFullPath resolves relative segments, and trimming trailing separators makes a folder
    /// written with or without a final separator compare equal.
    /// </summary>
    private static string Normalize(string path) => Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
    private static bool SamePath(string first, string second) => Normalize(first).Equals(Normalize(second), StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Appending a separator stops a sibling folder named base2 from counting as inside a parent
    /// named base; a path equal to the parent is not within it.
    /// </summary>
    private static bool Within(string path, string parent) => Normalize(path).StartsWith(Normalize(parent) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// These are keyed by native pointer and filled only by CaptureBaseline.
    /// </summary>
    private static readonly Dictionary<long, OriginalRoute> originalRoutes = new();
    private static readonly HashSet<long> originalOfficerIds = new();
    /// <summary>
    /// Filled by CheckAmbient and read by CheckCleanup; cleared only when a new baseline is
    /// captured.
    /// </summary>
    private static readonly HashSet<long> generatedRouteIds = new();
    private static string baselineFixturePath = "";
    private sealed record OriginalRoute(long Id, string Name, int StartWaypoint);
    /// <summary>
    /// X and Z are the mean horizontal coordinates of the two officers at capture time.
    /// </summary>
    private sealed record PairMovement(long GroupId, long RouteId, int Members, float X, float Z, int Waypoint);
    private sealed record MovementCapture(string FixturePath, long Timestamp, IReadOnlyDictionary<long, PairMovement> Pairs);
}
