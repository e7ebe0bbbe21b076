/*
 * Runs a host-side police layer on top of the game's own officers. On a fixed timer, Update tops
 * up the officer pool, keeps raid and backup officers fighting or sends them home, prunes stale
 * patrol records, arms officers it has not seen before, and adds two-officer street patrols. For
 * patrol placement it reads the game's foot patrol routes, cuts short two-waypoint beat routes
 * from their long legs using NavMesh paths, and picks the route and start waypoint with the least
 * coverage and the most room from existing patrols. Officers are borrowed from station pools
 * through PullOfficer and given back through ReleaseOfficer, which also undoes the equipment
 * changes kept in the equipment map.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MelonLoader;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;
using Il2CppScheduleOne.AvatarFramework.Equipping;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.NPCs.Behaviour;
using Il2CppScheduleOne.Police;
using Il2CppScheduleOne.PlayerScripts;

namespace ScheduleIDifficultyOverhaul;

internal sealed partial class PolicePressure
{
    /// <summary>
    /// Update does its work at most once per this many seconds; nextRefresh is pushed forward by
    /// this amount on each pass.
    /// </summary>
    private const float RefreshInterval = 2f;
    /// <summary>
    /// Passed as the fallback argument to DifficultyPolicy.Finite whenever a pressure value is
    /// normalised into the 0 to 1 range.
    /// </summary>
    private const float FallbackPressure = 0f;
    /// <summary>
    /// A backup officer's lease ends this many seconds after deployment (Until = now + 180) unless
    /// an earlier condition in UpdateResponseCombat releases it.
    /// </summary>
    private const float ResponseLeaseSeconds = 180f;
    /// <summary>
    /// Used as the distance for downed officers inside a building, as a first distance check in
    /// RecycleOfficers, and as the visibility range for the hidden-from-player test there.
    /// </summary>
    private const float ReplacementDistance = 1000f;

    private readonly Settings settings;
    private readonly Action<string> notify;
    private readonly PolicePopulation population;
    /// <summary>
    /// Native routes keyed by route pointer, each with the waypoint positions and centre captured
    /// when it was discovered.
    /// </summary>
    private readonly Dictionary<IntPtr, SourceRoute> patrolSources = new();
    /// <summary>
    /// Beat routes built by this class that ChoosePatrolRoute still offers for new pairs.
    /// </summary>
    private readonly List<CompactRoute> compactRoutes = new();
    /// <summary>
    /// Route legs queued for BuildCompactRoutes; each entry is removed once it has been tried,
    /// whether or not a beat came from it.
    /// </summary>
    private readonly List<BeatCandidate> pendingBeats = new();
    /// <summary>
    /// Routes whose legs were already queued, so that discovering a route again does not queue its
    /// legs twice.
    /// </summary>
    private readonly HashSet<IntPtr> plannedSources = new();
    /// <summary>
    /// Patrol groups this class created, keyed by group pointer. Each records the start waypoint
    /// used to reserve phases; being listed here also marks the group as owned in
    /// ForgetOwnedPatrolReference.
    /// </summary>
    private readonly Dictionary<IntPtr, GroupPlacement> groupPlacements = new();
    /// <summary>
    /// Live patrol groups counted per source route key. A beat is counted under the native route it
    /// was cut from, so beats and their source share one count.
    /// </summary>
    private readonly Dictionary<long, int> sourceCoverage = new();
    /// <summary>
    /// Live patrol groups counted per actual route pointer, with no merging of beats into their
    /// sources.
    /// </summary>
    private readonly Dictionary<IntPtr, int> routeCoverage = new();
    /// <summary>
    /// Makes sure a group is counted once even though both of its members are visited.
    /// </summary>
    private readonly HashSet<IntPtr> countedGroups = new();
    /// <summary>
    /// Positions of every counted patrolling officer, which Clearance measures against.
    /// </summary>
    private readonly List<Vector3> patrolPositions = new();
    private readonly List<long> sourceKeys = new();
    /// <summary>
    /// Beats removed from selection that may still be walked by an officer. They are destroyed once
    /// RouteReferenced reports no officer on them.
    /// </summary>
    private readonly List<CompactRoute> retiredRoutes = new();
    /// <summary>
    /// Cache of PairStartUsable results per route and waypoint. It is cleared whenever routes are
    /// rediscovered.
    /// </summary>
    private readonly Dictionary<(IntPtr Route, int Phase), bool> phaseValidity = new();
    /// <summary>
    /// The collections from here to reservedPhases are scratch buffers that are refilled on each
    /// use instead of being allocated again.
    /// </summary>
    private readonly HashSet<IntPtr> referencedGroups = new();
    private readonly List<IntPtr> placementKeys = new();
    private readonly List<(IntPtr Route, int Phase)> livePatrolPhases = new();
    private readonly HashSet<int> reservedPhases = new();
    /// <summary>
    /// Reused NavMesh path for beat building. It is created on first use and dropped when routes
    /// reset.
    /// </summary>
    private NavMeshPath? beatPath;
    /// <summary>
    /// Number used in generated route names. It increases even when a build fails and returns to
    /// zero in ResetPatrolRoutes.
    /// </summary>
    private int beatSerial;
    private float nextRefresh;
    private float nextReinforcement;
    private float nextRouteDiscovery;
    internal int RouteDiscoveryCount { get; private set; }
    private bool poolWarning;
    /// <summary>
    /// Number of downed officers revived back into a station pool, shown in StatusSummary.
    /// </summary>
    private int recycledCount;
    /// <summary>
    /// One lease per officer this class put on a street patrol, tying that officer to the group it
    /// was started in.
    /// </summary>
    private readonly List<PatrolLease> extraPatrols = new();
    private readonly Dictionary<IntPtr, RaidLease> raidOfficers = new();
    private readonly Dictionary<IntPtr, ResponseLease> responseOfficers = new();
    /// <summary>
    /// Time each officer was first seen unconscious, used to measure the replacement delay. It is
    /// cleared when the officer is conscious again or revived.
    /// </summary>
    private readonly Dictionary<IntPtr, float> downedAt = new();
    /// <summary>
    /// Original gun and flags of each officer armed here. An entry also means the officer has
    /// already had its arming roll.
    /// </summary>
    private readonly Dictionary<IntPtr, OfficerEquipment> equipment = new();
    private readonly List<PatrolGroup> groups = new();
    private readonly List<FootPatrolRoute> cachedRoutes = new();
    /// <summary>
    /// Scratch list for PullOfficer: every pullable officer paired with the squared distance from
    /// its station to the requested point.
    /// </summary>
    private readonly List<(PoliceStation Station, PoliceOfficer Officer, float Distance)> officerCandidates = new();
    private readonly List<PoliceOfficer> availableOfficers = new();
    private readonly List<IntPtr> responseKeys = new();
    private readonly List<OfficerEquipment> equipmentSnapshot = new();

    /// <summary>
    /// Source route pointers as longs, rebuilt on each discovery. CapturePatrolCoverage seeds a
    /// zero count for each of them.
    /// </summary>
    internal IReadOnlyList<long> AvailablePatrolSourceKeys => sourceKeys;
    /// <summary>
    /// Counts native source routes plus active beats; retired beats are left out.
    /// </summary>
    internal int AvailableRouteCount => patrolSources.Count + compactRoutes.Count;
    /// <summary>
    /// Counts every beat GameObject still alive, whether active or waiting to be destroyed.
    /// </summary>
    internal int ManagedPatrolRouteCount => compactRoutes.Count + retiredRoutes.Count;

    /// <summary>
    /// Scans the scene for native foot patrol routes at most every 30 seconds, records each valid
    /// one as a source and queues its long legs as beat candidates. Once sources exist, the scan
    /// runs again only after one of them has vanished. While every known source still exists, no
    /// new routes are picked up.
    /// </summary>
    private void DiscoverPatrolRoutes(float now)
    {
        // When now is still before nextRouteDiscovery, nothing happens; that timer is only
        // advanced below, after a rescan has been decided.
        if (now < nextRouteDiscovery) return;
        // This check runs on every call while sources exist. Returning at this point skips the
        // rescan without advancing the timer.
        if (patrolSources.Count > 0)
        {
            var complete = true;
            foreach (var route in patrolSources.Values)
                if (route.Route == null) { complete = false; break; }
            if (complete) return;
            // Keys are copied to an array first, because the dictionary cannot be changed while it
            // is being enumerated.
            var invalid = patrolSources.Where(pair => pair.Value.Route == null).Select(pair => pair.Key).ToArray();
            foreach (var key in invalid)
            {
                patrolSources.Remove(key);
                plannedSources.Remove(key);
            }
            // Preserve independently valid pairs while retiring those whose
            // original native route disappeared.
            pendingBeats.RemoveAll(candidate => candidate.Source.Route == null);
        }
        nextRouteDiscovery = now + 30f;
        // Clearing this cache also drops the pre-set entries for beats, so PairStartUsable checks
        // those waypoints again on first use.
        phaseValidity.Clear();
        cachedRoutes.Clear();
        var discovered = UnityEngine.Object.FindObjectsOfType<FootPatrolRoute>();
        if (discovered != null) foreach (var route in discovered)
        {
            // Beats built here are skipped so that new beats are never cut from beats. A route
            // needs at least two waypoints to have a leg.
            if (route == null || IsCompactRoute(route) || route.Waypoints == null || route.Waypoints.Length < 2) continue;
            // A known route is only put back into cachedRoutes; its snapshot and queued legs are
            // kept.
            if (patrolSources.ContainsKey(route.Pointer)) { cachedRoutes.Add(route); continue; }
            // Positions are copied once here. A null or non-finite waypoint discards the whole
            // route, which may then be retried on the next scan.
            var points = new Vector3[route.Waypoints.Length];
            var center = Vector3.zero;
            var valid = true;
            for (var index = 0; index < points.Length; index++)
            {
                var waypoint = route.Waypoints[index];
                if (waypoint == null) { valid = false; break; }
                points[index] = waypoint.position;
                if (!FinitePoint(points[index])) { valid = false; break; }
                center += points[index];
            }
            if (!valid) continue;
            cachedRoutes.Add(route);
            // The centre is the plain mean of the waypoints. For example, (0,0,0) and (10,0,20)
            // give (5,0,10).
            var source = new SourceRoute(route, points, center / points.Length);
            patrolSources.Add(route.Pointer, source);
            // Add returns false when this route's legs were queued earlier and the route has since
            // been rediscovered, so they are not queued again.
            if (!plannedSources.Add(route.Pointer)) continue;
            // Keep candidate discovery local to each original route rather
            // than pairing every waypoint against every other map waypoint.
            for (var index = 0; index < points.Length; index++)
            {
                // Each leg pairs a waypoint with the next one, and the last waypoint wraps back to
                // the first. A 3-waypoint route therefore gives legs 0-1, 1-2 and 2-0.
                var a = points[index];
                var b = points[(index + 1) % points.Length];
                // Legs shorter than 25 m horizontally (625 is 25 squared) or rising more than 4 m
                // are skipped. For example, a=(0,0,0) and b=(30,1,0) give 900 and a 1 m rise, so
                // the leg is queued with centre (15,0.5,0).
                if (HorizontalSquared(a, b) < 625f || Mathf.Abs(a.y - b.y) > 4f) continue;
                pendingBeats.Add(new BeatCandidate(source, a, b, (a + b) * 0.5f));
            }
        }
        // sourceKeys is rebuilt from the routes that still exist, so a source removed in the
        // cleanup above drops out of coverage reports.
        sourceKeys.Clear();
        foreach (var source in patrolSources.Values)
            if (source.Route != null) sourceKeys.Add(source.Route.Pointer.ToInt64());
        RouteDiscoveryCount++;
    }

    /// <summary>
    /// Rebuilds patrol coverage from scratch. Only conscious, active officers outside buildings
    /// whose foot patrol is enabled and has a routed group are counted. Positions are recorded per
    /// officer; route counts and live phases are recorded once per group.
    /// </summary>
    private void CapturePatrolCoverage()
    {
        sourceCoverage.Clear(); routeCoverage.Clear(); countedGroups.Clear(); patrolPositions.Clear(); livePatrolPhases.Clear();
        // Sources start at zero so that uncovered routes still appear in the coverage snapshot.
        foreach (var key in sourceKeys) sourceCoverage[key] = 0;
        var all = PoliceOfficer.Officers;
        if (all == null) return;
        for (var index = 0; index < all.Count; index++)
        {
            var officer = all[index];
            if (officer == null || !officer.IsConscious || !officer.IsActive || officer.CurrentBuilding != null) continue;
            var behaviour = officer.FootPatrolBehaviour;
            var group = behaviour?.Group;
            if (behaviour == null || !behaviour.Enabled || group == null || group.Route == null) continue;
            patrolPositions.Add(officer.transform.position);
            // The second member of an already counted group adds its position above but nothing
            // below.
            if (!countedGroups.Add(group.Pointer)) continue;
            var route = group.Route;
            // The group's current waypoint on this route is later reserved, so that a new pair
            // avoids starting where a live group stands.
            livePatrolPhases.Add((route.Pointer, group.CurrentWaypoint));
            routeCoverage.TryGetValue(route.Pointer, out var nativeOfficers);
            routeCoverage[route.Pointer] = nativeOfficers + 1;
            // A group on a beat is counted under that beat's source route, not under the beat
            // itself.
            var key = SourceKey(route);
            sourceCoverage.TryGetValue(key, out var officers);
            sourceCoverage[key] = officers + 1;
        }
    }
    /// <summary>
    /// Maps an active or retired beat to its source route's pointer, and a native route to its own
    /// pointer. This is a linear search over both beat lists.
    /// </summary>
    private long SourceKey(FootPatrolRoute route)
    {
        foreach (var compact in compactRoutes)
            if (compact.Route != null && compact.Route.Pointer == route.Pointer)
                return compact.Source.Route!.Pointer.ToInt64();
        foreach (var compact in retiredRoutes)
            if (compact.Route != null && compact.Route.Pointer == route.Pointer)
                return compact.Source.Route!.Pointer.ToInt64();
        return route.Pointer.ToInt64();
    }

    /// <summary>
    /// Tells whether a route is one of this class's beats, whether active or retired. A native
    /// route is never found in either list, so it returns false.
    /// </summary>
    private bool IsCompactRoute(FootPatrolRoute route)
    {
        foreach (var compact in compactRoutes)
            if (compact.Route != null && compact.Route.Pointer == route.Pointer) return true;
        foreach (var compact in retiredRoutes)
            if (compact.Route != null && compact.Route.Pointer == route.Pointer) return true;
        return false;
    }
    /// <summary>
    /// Returns the squared horizontal distance from a point to the nearest counted patrolling
    /// officer. With no patrols it returns 1,000,000, the square of 1000 m.
    /// </summary>
    private float Clearance(Vector3 point)
    {
        var nearest = 1_000_000f;
        foreach (var position in patrolPositions) nearest = Math.Min(nearest, HorizontalSquared(point, position));
        return nearest;
    }

    /// <summary>
    /// Turns queued legs into beat routes. Each call makes at most RouteBuildBudget attempts and
    /// stops once MaximumCompactRoutes beats exist. Each attempt picks the candidate whose source
    /// has the fewest beats so far, breaking ties by the largest squared distance to an existing
    /// beat centre. For example, if source A already has two beats and source B has none, a B
    /// candidate wins whatever the distances.
    /// </summary>
    private void BuildCompactRoutes()
    {
        if (compactRoutes.Count >= PatrolSpreadPolicy.MaximumCompactRoutes) return;
        beatPath ??= new NavMeshPath();
        for (var produced = 0; produced < PatrolSpreadPolicy.RouteBuildBudget && pendingBeats.Count > 0 &&
            compactRoutes.Count < PatrolSpreadPolicy.MaximumCompactRoutes; produced++)
        {
            var chosen = -1;
            var bestSources = int.MaxValue;
            var bestClearance = -1f;
            for (var index = 0; index < pendingBeats.Count; index++)
            {
                var candidate = pendingBeats[index];
                if (candidate.Source.Route == null) continue;
                var sources = 0;
                var nearest = 1_000_000f;
                foreach (var compact in compactRoutes)
                {
                    if (compact.Source.Route!.Pointer == candidate.Source.Route.Pointer) sources++;
                    nearest = Math.Min(nearest, HorizontalSquared(compact.Center, candidate.Center));
                }
                if (sources < bestSources || (sources == bestSources && nearest > bestClearance))
                { chosen = index; bestSources = sources; bestClearance = nearest; }
            }
            // chosen stays at -1 only when every remaining candidate's source route has been
            // destroyed.
            if (chosen < 0) break;
            // The candidate is removed before the build is tried, so a candidate that fails
            // NavMesh checks is never tried again.
            var selected = pendingBeats[chosen]; pendingBeats.RemoveAt(chosen);
            if (!TryMakeBeat(selected, beatPath, out var first, out var second)) continue;
            var midpoint = (first + second) * 0.5f;
            var tooClose = false;
            foreach (var compact in compactRoutes)
                if (HorizontalSquared(compact.Center, midpoint) < 484f) { tooClose = true; break; }
            if (tooClose) continue;

            GameObject? root = null;
            try
            {
                // The prefix increment gives the first beat the number 01; the number is written
                // with two digits.
                var routeName = $"Difficulty_Patrol_Beat_{++beatSerial:00}";
                root = new GameObject(routeName);
                root.SetActive(false);
                // The beat is placed in the same scene as the route it was cut from.
                SceneManager.MoveGameObjectToScene(root, selected.Source.Route!.gameObject.scene);
                var compact = root.AddComponent<FootPatrolRoute>();
                compact.RouteName = $"Difficulty street beat {beatSerial:00} ({selected.Source.Route.RouteName})";
                var waypoints = new Transform[2];
                for (var index = 0; index < 2; index++)
                {
                    var waypoint = new GameObject($"Waypoint {index}");
                    waypoint.transform.SetParent(root.transform, false);
                    // Each waypoint faces the other one, so the first faces along first-to-second
                    // and the second faces back. PairStartUsable relies on these rotations when it
                    // turns side offsets into world positions.
                    waypoint.transform.position = index == 0 ? first : second;
                    waypoint.transform.rotation = Tangent(index == 0 ? second - first : first - second);
                    waypoints[index] = waypoint.transform;
                }
                compact.Waypoints = new Il2CppReferenceArray<Transform>(waypoints);
                compact.StartWaypointIndex = 0;
                compactRoutes.Add(new CompactRoute(selected.Source, compact, root, new[] { first, second }, midpoint));
                // Both waypoints are marked usable up front, because ValidatePairWaypoints already
                // checked the same side offsets before the beat was built.
                phaseValidity[(compact.Pointer, 0)] = phaseValidity[(compact.Pointer, 1)] = true;
            }
            catch (Exception exception)
            {
                // A root that was only partly built is destroyed. beatSerial has already been
                // advanced, so the next beat gets the following number.
                if (root != null) UnityEngine.Object.Destroy(root);
                MelonLogger.Warning("Compact police street route skipped: " + exception.Message);
            }
        }
    }
    /// <summary>
    /// Snaps both ends of a leg onto the NavMesh within 2 m and rejects the leg if snapping shifts
    /// either end by more than 3 m in height or leaves no complete path between them. It then
    /// places two points around the middle of the path, each up to 24 m away, or 40 percent of the
    /// path length when the path is shorter. For a 100 m path, halfSpan is 24 and the points sit at
    /// 26 m and 74 m; for a 30 m path, they sit at 3 m and 27 m.
    /// </summary>
    private static bool TryMakeBeat(BeatCandidate candidate, NavMeshPath path, out Vector3 first, out Vector3 second)
    {
        first = second = Vector3.zero;
        // The source waypoint may be visibly off a bridge or out in traffic;
        // the nearest connected surface can still be the current street level.
        if (!NavMesh.SamplePosition(candidate.A, out var a, 2f, NavMesh.AllAreas) ||
            !NavMesh.SamplePosition(candidate.B, out var b, 2f, NavMesh.AllAreas) ||
            Mathf.Abs(a.position.y - candidate.A.y) > 3f || Mathf.Abs(b.position.y - candidate.B.y) > 3f ||
            !CompletePath(a.position, b.position, path)) return false;
        var corners = path.corners;
        if (corners == null || corners.Length < 2) return false;
        float length = 0f;
        for (var index = 1; index < corners.Length; index++) length += Vector3.Distance(corners[index - 1], corners[index]);
        // Paths shorter than 26 m are rejected before any points are placed.
        if (length < 26f) return false;
        var halfSpan = Math.Min(24f, length * 0.4f);
        first = AlongPath(corners, length * 0.5f - halfSpan);
        second = AlongPath(corners, length * 0.5f + halfSpan);
        // The two points must still be at least 18 m apart in a straight horizontal line (324 is
        // 18 squared) and within 2 m of each other in height, even if the path between them bends.
        if (HorizontalSquared(first, second) < 324f || Mathf.Abs(first.y - second.y) > 2f) return false;
        return ValidatePairWaypoints(first, second, path);
    }
    /// <summary>
    /// Walks along the path corners, taking off each segment's length until the remaining distance
    /// falls inside a segment, then interpolates along it. Segments shorter than 0.001 are stepped
    /// over. A distance past the end returns the last corner.
    /// </summary>
    private static Vector3 AlongPath(Il2CppStructArray<Vector3> corners, float distance)
    {
        for (var index = 1; index < corners.Length; index++)
        {
            var previous = corners[index - 1]; var next = corners[index];
            var segment = Vector3.Distance(previous, next);
            if (distance <= segment && segment > 0.001f) return previous + (next - previous) * (distance / segment);
            distance -= segment;
        }
        return corners[corners.Length - 1];
    }
    /// <summary>
    /// For each waypoint, checks the two spots a pair member would stand on, at local (0.6, 0, 0)
    /// and (-0.6, 0, -1) with the waypoint facing the other end. Each spot must be on the NavMesh
    /// within 0.3 m, and the matching spots at the two ends must connect in both directions.
    /// </summary>
    private static bool ValidatePairWaypoints(Vector3 first, Vector3 second, NavMeshPath path)
    {
        var firstRotation = Tangent(second - first); var secondRotation = Tangent(first - second);
        for (var side = 0; side < 2; side++)
        {
            // Match native pair offsets.
            var local = new Vector3(side == 0 ? 0.6f : -0.6f, 0f, -side);
            var a = first + firstRotation * local; var b = second + secondRotation * local;
            if (!NavMesh.SamplePosition(a, out var sampledA, 0.5f, NavMesh.AllAreas) ||
                !NavMesh.SamplePosition(b, out var sampledB, 0.5f, NavMesh.AllAreas) ||
                Vector3.Distance(a, sampledA.position) > 0.3f || Vector3.Distance(b, sampledB.position) > 0.3f ||
                !CompletePath(sampledA.position, sampledB.position, path) || !CompletePath(sampledB.position, sampledA.position, path)) return false;
        }
        return true;
    }
    /// <summary>
    /// Fills the shared path object. A caller that still needs earlier corners must have read them
    /// before this call.
    /// </summary>
    private static bool CompletePath(Vector3 from, Vector3 to, NavMeshPath path)
        => NavMesh.CalculatePath(from, to, NavMesh.AllAreas, path) && path.status == NavMeshPathStatus.PathComplete;
    /// <summary>
    /// Returns a yaw-only rotation whose forward axis points along the horizontal direction. For
    /// example, (1,0,0) gives 90 degrees and (0,0,-1) gives 180 degrees.
    /// </summary>
    private static Quaternion Tangent(Vector3 direction) => Quaternion.Euler(0f, Mathf.Atan2(direction.x, direction.z) * Mathf.Rad2Deg, 0f);
    private static float HorizontalSquared(Vector3 a, Vector3 b) { var x = a.x - b.x; var z = a.z - b.z; return x * x + z * z; }
    private static bool FinitePoint(Vector3 point) => float.IsFinite(point.x) && float.IsFinite(point.y) && float.IsFinite(point.z);
    /// <summary>
    /// Scores every native source route and every active beat through Consider and keeps the best
    /// one according to PatrolSpreadPolicy.Better. The starting best is a sentinel with the largest
    /// possible counts and a clearance of -1, so any usable route can replace it. Returns false
    /// when no route has a usable start waypoint.
    /// </summary>
    private bool ChoosePatrolRoute(out FootPatrolRoute? selected, out int phase)
    {
        FootPatrolRoute? selectedRoute = null;
        var selectedPhase = 0;
        var best = new PatrolPlacement(int.MaxValue, int.MaxValue, false, -1f);
        void Consider(FootPatrolRoute? route, Vector3[] points, long key, bool compact)
        {
            // A route is skipped if it has been destroyed or if its waypoint count no longer
            // matches the snapshot. That check also keeps every phase index below within range.
            if (route == null || route.Waypoints == null || route.Waypoints.Length != points.Length) return;
            sourceCoverage.TryGetValue(key, out var sourceOfficers);
            routeCoverage.TryGetValue(route.Pointer, out var nativeOfficers);
            // Include route-level phase locks too. Otherwise two overlapping
            // compact beats could both begin at their shared waypoint.
            reservedPhases.Clear();
            foreach (var livePhase in livePatrolPhases)
                if (livePhase.Route == route.Pointer) reservedPhases.Add(livePhase.Phase);
            foreach (var placement in groupPlacements.Values)
                if (placement.Group != null && placement.Group.Route != null &&
                    placement.Group.Route.Pointer == route.Pointer &&
                    (placement.Group.Members?.Count ?? 0) > 0) reservedPhases.Add(placement.StartWaypoint);

            var phase = -1;
            var clearance = -1f;
            var phaseReserved = true;
            // The first usable waypoint is taken without comparison. Later waypoints replace it
            // only when PatrolSpreadPolicy.BetterPhase prefers them. A waypoint that fails
            // PairStartUsable is never chosen.
            for (var index = 0; index < points.Length; index++)
            {
                // Clearance is measured at the snapshot position of the waypoint, not at its
                // current transform.
                var candidateClearance = Clearance(points[index]);
                var reserved = reservedPhases.Contains(index);
                if (phase >= 0 && !PatrolSpreadPolicy.BetterPhase(reserved, candidateClearance, phaseReserved, clearance)) continue;
                if (!PairStartUsable(route, index)) continue;
                clearance = candidateClearance;
                phase = index;
                phaseReserved = reserved;
            }
            if (phase < 0) return;
            var candidate = new PatrolPlacement(sourceOfficers, nativeOfficers, compact, clearance);
            if (!PatrolSpreadPolicy.Better(candidate, best)) return;
            selectedRoute = route; selectedPhase = phase; best = candidate;
        }
        // Native routes are keyed by their own pointer, so coverage on their beats also counts
        // against them.
        foreach (var source in patrolSources.Values) Consider(source.Route, source.Points, source.Route!.Pointer.ToInt64(), false);
        // Beats are passed with their source's key, so a busy source makes each of its beats less
        // attractive too.
        foreach (var compact in compactRoutes) Consider(compact.Route, compact.Points, compact.Source.Route!.Pointer.ToInt64(), true);
        selected = selectedRoute;
        phase = selectedPhase;
        return selectedRoute != null;
    }
    /// <summary>
    /// Checks that both pair side offsets at a waypoint, turned into world positions by the
    /// waypoint's own rotation, land on the NavMesh within 0.3 m, and caches the result. A null
    /// waypoint is cached as unusable.
    /// </summary>
    private bool PairStartUsable(FootPatrolRoute route, int phase)
    {
        var key = (route.Pointer, phase);
        if (phaseValidity.TryGetValue(key, out var cached)) return cached;
        var waypoint = route.Waypoints[phase];
        var valid = waypoint != null;
        if (waypoint != null)
            for (var side = 0; side < 2; side++)
            {
                var sample = waypoint.TransformPoint(new Vector3(side == 0 ? 0.6f : -0.6f, 0f, -side));
                if (!NavMesh.SamplePosition(sample, out var navSample, 0.5f, NavMesh.AllAreas) ||
                    Vector3.Distance(sample, navSample.position) > 0.3f) { valid = false; break; }
            }
        phaseValidity[key] = valid;
        return valid;
    }
    /// <summary>
    /// Tops up the extra street patrols. Lone leftover members are retired first, then the goal for
    /// extra officers is worked out and excess patrols are cut. After that, routes, coverage and
    /// beats are refreshed, and at most one new pair is started per call.
    /// </summary>
    private void MaintainSpreadPatrols(float pressure, float now)
    {
        var target = Player.Local;
        if (target == null) return;
        RetireLonePatrols();
        // This is the total officer count, including officers indoors and downed officers.
        var strength = PoliceOfficer.Officers?.Count ?? 0;
        var outsideGoal = PolicePolicy.OutsideGoal(settings.PoliceOutsideLowPressure.Value, settings.PoliceOutsideHighPressure.Value, pressure, strength);
        // The goal is built from the outside-officer target for the current pressure, the number
        // of officers outside now, and the extra patrols already running.
        var desired = PatrolSpreadPolicy.PairedOfficerGoal(PolicePolicy.AdditionalPatrolGoal(outsideGoal, OutsideCount(), extraPatrols.Count));
        ReducePatrols(desired);

        DiscoverPatrolRoutes(now);
        CapturePatrolCoverage();
        BuildCompactRoutes();
        // A new pair is added only when it still fits within desired. For example, with desired 4
        // and 2 extra officers, 2+2 ≤ 4, so a pair is added; with 3 extra officers, 5 > 4, so
        // nothing is added.
        if (extraPatrols.Count + PatrolSpreadPolicy.PairSize > desired || !ChoosePatrolRoute(out var route, out var phase) || route == null) return;
        var point = route.Waypoints[phase];
        if (point == null) return;

        var group = new PatrolGroup(route) { CurrentWaypoint = phase };
        // The placement is recorded before any officers are pulled, and every failure path below
        // removes it again.
        groupPlacements[group.Pointer] = new GroupPlacement(group, SourceKey(route), phase);
        var first = PullOfficer(point.position, 0);
        // Both officers come from the station pool nearest the start waypoint. The second is only
        // tried after the first one succeeds.
        var second = first == null ? null : PullOfficer(point.position, 0);
        if (first == null || second == null)
        {
            // If only one officer could be pulled, that officer goes back, so no lone member is
            // left behind.
            if (first != null) ReleaseOfficer(first);
            groupPlacements.Remove(group.Pointer);
            if (!poolWarning) { poolWarning = true; MelonLogger.Msg("Difficulty Overhaul: waiting for two free officers for the next street patrol."); }
            return;
        }
        var officers = new[] { first, second };
        // The hidden flag is worked out from a point 1 m above the start waypoint and passed to
        // StartFootPatrol for both officers.
        var initiallyHidden = !target.IsPointVisibleToPlayer(point.position + Vector3.up, 1000f, 20f);
        try
        {
            foreach (var officer in officers)
            {
                // DetachPatrol removes the officer from any previous group and any old lease
                // before the new lease is added.
                DetachPatrol(officer);
                extraPatrols.Add(new PatrolLease(officer, group));
                ArmOfficer(officer, pressure, false);
                // ArmOfficer adds no equipment entry when the officer has no PursuitBehaviour, so
                // a missing entry here also means that component is missing.
                if (!equipment.ContainsKey(officer.Pointer) || officer.FootPatrolBehaviour == null || officer.Movement == null)
                    throw new InvalidOperationException("A pooled officer was missing its required patrol or movement component.");
                officer.SetIgnorePlayers(false);
                officer.StartFootPatrol(group, initiallyHidden);
            }
            // The pair counts only if the group ends up with exactly PairSize members once both
            // officers have started.
            if (group.Members.Count != PatrolSpreadPolicy.PairSize) throw new InvalidOperationException("The native street patrol did not form a two-officer pair.");
            groups.Add(group); poolWarning = false;
        }
        catch (Exception exception)
        {
            // The rollback releases both officers, takes them out of the new group and removes
            // only the leases that tie them to this group.
            foreach (var officer in officers)
            {
                ReleaseOfficer(officer);
                group.Members.Remove(officer);
                extraPatrols.RemoveAll(lease => lease.Officer != null && lease.Officer.Pointer == officer.Pointer && lease.Group.Pointer == group.Pointer);
            }
            groupPlacements.Remove(group.Pointer);
            MelonLogger.Warning("Additional street patrol cancelled and both officers returned: " + exception.Message);
        }
    }

    /// <summary>
    /// For a group this class placed, unlinks an officer whose foot patrol is disabled: it removes
    /// the officer from the group's members and clears the behaviour's group. Afterwards,
    /// PrunePatrolPlacementMetadata and RouteReferenced no longer see a reference from that
    /// officer.
    /// </summary>
    private void ForgetOwnedPatrolReference(PoliceOfficer officer)
    {
        var behaviour = officer.FootPatrolBehaviour;
        var group = behaviour?.Group;
        if (behaviour == null || group == null || behaviour.Enabled || !groupPlacements.ContainsKey(group.Pointer)) return;
        group.Members?.Remove(officer);
        behaviour.Group = null;
    }
    /// <summary>
    /// Walks the leases backwards so that RemoveAt does not skip entries.
    /// </summary>
    private void RetireLonePatrols()
    {
        var target = Player.Local;
        if (target == null) return;
        for (var index = extraPatrols.Count - 1; index >= 0; index--)
        {
            var lease = extraPatrols[index]; var officer = lease.Officer;
            // Release a lone stranded member whose companion left the group.
            // An intact pair is skipped.
            if (!OwnsPatrol(lease) || HasProtectedPatrolDuty(officer) || lease.Group.Members.Count != 1 || !officer.IsConscious || target.IsPointVisibleToPlayer(officer.transform.position + Vector3.up, 1000f, 20f)) continue;
            ReleaseOfficer(officer); lease.Group.Members.Remove(officer); extraPatrols.RemoveAt(index);
        }
        // Groups left with no members are dropped from the list of groups this class created.
        groups.RemoveAll(g => g == null || g.Members == null || g.Members.Count == 0);
    }
    /// <summary>
    /// Counts as protected when the foot patrol is not active, or when the officer has a vehicle, a
    /// pursuit, a body search or combat running. Such officers are not retired as lone members.
    /// </summary>
    private static bool HasProtectedPatrolDuty(PoliceOfficer officer) =>
        officer.FootPatrolBehaviour?.Active != true ||
        officer.AssignedVehicle != null ||
        officer.PursuitBehaviour?.Enabled == true ||
        officer.BodySearchBehaviour?.Enabled == true ||
        officer.Behaviour?.CombatBehaviour?.Enabled == true;

    /// <summary>
    /// Keeps a placement only while some officer's foot patrol or this class's group list still
    /// points at that group. Officers with disabled patrols are unlinked first, so they no longer
    /// keep a placement alive.
    /// </summary>
    private void PrunePatrolPlacementMetadata()
    {
        referencedGroups.Clear();
        var all = PoliceOfficer.Officers;
        if (all != null) for (var index = 0; index < all.Count; index++)
        {
            var officer = all[index]; if (officer == null) continue;
            ForgetOwnedPatrolReference(officer);
            var group = officer.FootPatrolBehaviour?.Group;
            if (group != null) referencedGroups.Add(group.Pointer);
        }
        foreach (var group in groups) if (group != null) referencedGroups.Add(group.Pointer);
        // The phase buffers are cleared here as well. CapturePatrolCoverage and Consider rebuild
        // them before they are read again.
        placementKeys.Clear(); livePatrolPhases.Clear(); reservedPhases.Clear(); placementKeys.AddRange(groupPlacements.Keys);
        foreach (var key in placementKeys)
            if (!referencedGroups.Contains(key)) groupPlacements.Remove(key);
    }
    /// <summary>
    /// Diagnostic list of the groups this class created. A group whose members no longer hold their
    /// leases is left out. destination adds up the non-null waypoint positions, each divided by the
    /// full waypoint count.
    /// </summary>
    internal IReadOnlyList<PatrolDiagnostic> SnapshotPatrols()
    {
        var snapshot = new List<PatrolDiagnostic>();
        foreach (var group in groups)
        {
            if (group == null || group.Route == null) continue;
            var positions = new List<Vector3>();
            foreach (var lease in extraPatrols) if (lease.Group.Pointer == group.Pointer && OwnsPatrol(lease)) positions.Add(lease.Officer.transform.position);
            if (positions.Count == 0) continue;
            var route = group.Route;
            var destination = Vector3.zero;
            var waypoints = route.Waypoints;
            if (waypoints == null || waypoints.Length < 2) continue;
            foreach (var waypoint in waypoints) if (waypoint != null) destination += waypoint.position / waypoints.Length;
            // The start phase comes from the placement record while one exists; otherwise the
            // group's current waypoint is reported.
            var startPhase = groupPlacements.TryGetValue(group.Pointer, out var placement) ? placement.StartWaypoint : group.CurrentWaypoint;
            snapshot.Add(new PatrolDiagnostic(group.Pointer.ToInt64(), route.Pointer.ToInt64(), SourceKey(route), route.RouteName, IsCompactRoute(route), positions.Count, startPhase, group.CurrentWaypoint, waypoints.Length, destination, positions));
        }
        return snapshot;
    }
    internal IReadOnlyDictionary<long, int> SnapshotPatrolSourceCoverage()
    {
        // Coverage is recounted and then copied, so the caller's dictionary does not change on
        // later passes.
        CapturePatrolCoverage();
        return new Dictionary<long, int>(sourceCoverage);
    }
    /// <summary>
    /// Lists every native source and every active beat with its current group count per route.
    /// Retired beats are not listed.
    /// </summary>
    internal IReadOnlyList<PatrolRouteDiagnostic> SnapshotAvailablePatrolRoutes()
    {
        CapturePatrolCoverage();
        var snapshot = new List<PatrolRouteDiagnostic>();
        foreach (var source in patrolSources.Values)
        {
            if (source.Route == null) continue;
            routeCoverage.TryGetValue(source.Route.Pointer, out var officers);
            snapshot.Add(new PatrolRouteDiagnostic(source.Route.Pointer.ToInt64(), source.Route.Pointer.ToInt64(),
                source.Route.RouteName, false, Array.AsReadOnly(source.Points), officers));
        }
        foreach (var compact in compactRoutes)
        {
            if (compact.Route == null) continue;
            routeCoverage.TryGetValue(compact.Route.Pointer, out var officers);
            snapshot.Add(new PatrolRouteDiagnostic(compact.Route.Pointer.ToInt64(),
                compact.Source.Route!.Pointer.ToInt64(), compact.Route.RouteName, true, Array.AsReadOnly(compact.Points), officers));
        }
        return snapshot;
    }

    private void ResetPatrolRoutes()
    {
        // Forget and prune route metadata before making routes discoverable
        // again. Otherwise a new source route could inherit old phase locks.
        PrunePatrolPlacementMetadata();
        // All active beats are moved to the retired list at once. They are then destroyed now, or
        // later by the coroutine, depending on whether an officer still walks them.
        retiredRoutes.AddRange(compactRoutes);
        compactRoutes.Clear();
        // A route still referenced by a live officer or patrol group
        // remains tracked until that reference disappears.
        foreach (var compact in retiredRoutes.ToArray())
        {
            ClearDisabledRouteReferences(compact.Route);
            if (!RouteReferenced(compact.Route)) { if (compact.Root != null) UnityEngine.Object.Destroy(compact.Root); retiredRoutes.Remove(compact); }
        }
        // Any beat still in use is checked again once per second by RetireRoutes.
        if (retiredRoutes.Count > 0) MelonCoroutines.Start(RetireRoutes());
        patrolSources.Clear(); pendingBeats.Clear(); plannedSources.Clear(); groupPlacements.Clear();
        sourceCoverage.Clear(); routeCoverage.Clear(); countedGroups.Clear(); patrolPositions.Clear(); sourceKeys.Clear();
        phaseValidity.Clear(); referencedGroups.Clear(); placementKeys.Clear(); livePatrolPhases.Clear(); reservedPhases.Clear();
        // beatPath is set to null so that BuildCompactRoutes creates a new path object on its next
        // call.
        beatPath = null; beatSerial = 0;
    }

    /// <summary>
    /// Rechecks retired beats every real-time second, so a paused game time does not delay the
    /// checks. A beat is destroyed once its route is gone or no officer walks it. The loop ends
    /// when the list is empty.
    /// </summary>
    private IEnumerator RetireRoutes()
    {
        while (retiredRoutes.Count > 0)
        {
            yield return new WaitForSecondsRealtime(1f);
            // The loop iterates over a copy, because entries are removed inside it.
            foreach (var compact in retiredRoutes.ToArray())
            {
                ClearDisabledRouteReferences(compact.Route);
                if (compact.Route != null && RouteReferenced(compact.Route)) continue;
                if (compact.Root != null) UnityEngine.Object.Destroy(compact.Root);
                retiredRoutes.Remove(compact);
            }
        }
    }

    /// <summary>
    /// True when any officer's foot patrol group is on this route, whether or not that patrol is
    /// enabled. A destroyed route counts as unreferenced.
    /// </summary>
    private static bool RouteReferenced(FootPatrolRoute? route)
    {
        if (route == null) return false;
        var officers = PoliceOfficer.Officers;
        if (officers == null) return false;
        for (var index = 0; index < officers.Count; index++)
        {
            var officer = officers[index];
            var group = officer == null ? null : officer.FootPatrolBehaviour?.Group;
            if (group?.Route != null && group.Route.Pointer == route.Pointer) return true;
        }
        return false;
    }
    internal string LastRaidDeploymentDiagnostic { get; private set; } = "No raid deployment attempted.";
    /// <summary>
    /// Each non-null officer falls into exactly one group: downed if unconscious, outside if active
    /// and not in a building, and reserve otherwise.
    /// </summary>
    public string StatusSummary
    {
        get
        {
            var total = 0; var outside = 0; var reserve = 0; var downed = 0;
            var all = PoliceOfficer.Officers;
            if (all != null) for (var index = 0; index < all.Count; index++)
            {
                var officer = all[index]; if (officer == null) continue; total++;
                if (!officer.IsConscious) downed++;
                else if (officer.IsActive && officer.CurrentBuilding == null) outside++;
                else reserve++;
            }
            return $"Police: active {outside}/{total}; new {population.ManagedCount}; reserve {reserve}; downed {downed}; " +
                $"backup {responseOfficers.Count}; raid {raidOfficers.Count}; replacements {recycledCount}.";
        }
    }

    public PolicePressure(Settings settings, Action<string> notify, PolicePopulation population)
    {
        this.settings = settings;
        this.notify = notify;
        this.population = population;
    }

    /// <summary>
    /// Runs only on the authority and at most once per refresh interval. Pressure is forced into
    /// the 0 to 1 range before it is used.
    /// </summary>
    public void Update(float now, float pressure)
    {
        if (!GameWorld.IsAuthority || now < nextRefresh) return;
        nextRefresh = now + RefreshInterval;
        pressure = DifficultyPolicy.Finite(pressure, FallbackPressure, 0f, 1f);

        // Keep the configured police pool filled.
        if (settings.PoliceEnabled.Value || settings.RaidsEnabled.Value) PreparePopulation(false);
        UpdateRaidCombat();
        UpdateResponseCombat(now);
        // Stale leases are pruned before the placement records, so groups emptied by pruning lose
        // their placements in the same pass.
        PrunePatrols();
        PrunePatrolPlacementMetadata();
        // With police disabled, every extra patrol and backup is withdrawn and equipment is
        // restored for all officers except those on a raid. Raids may still be enabled at this
        // point.
        if (!settings.PoliceEnabled.Value)
        {
            ReducePatrols(0); CancelResponses();
            equipmentSnapshot.Clear();
            // The values are copied first, because RestoreEquipment removes entries from the
            // equipment map.
            equipmentSnapshot.AddRange(equipment.Values);
            foreach (var item in equipmentSnapshot) if (item.Officer != null && !raidOfficers.ContainsKey(item.Officer.Pointer)) RestoreEquipment(item.Officer);
            return;
        }

        RecycleOfficers(now, false);
        var officers = PoliceOfficer.Officers;
        if (officers != null) for (var index = 0; index < officers.Count; index++)
        {
            var officer = officers[index]; if (officer == null || !officer.IsActive) continue;
            // Officers not yet tracked are armed for the current pressure.
            if (!equipment.ContainsKey(officer.Pointer)) ArmOfficer(officer, pressure, false);
            if (officer.CurrentBuilding == null) NpcArsenal.Refresh(officer);
        }

        if (now >= nextReinforcement)
        {
            // With low frequency but a variable magnitude, a short wanted-two
            // incident can produce surprise without flooding the map.
            nextReinforcement = now + DifficultyPolicy.Finite(settings.PoliceReinforcementIntervalSeconds.Value, 20f, 5f, 3600f);
            var target = Player.Local;
            // Backup is sent only when the local player is free, conscious, and at a pursuit level
            // of Arresting or higher.
            if (target != null && target.CrimeData != null && !target.IsArrested && !target.IsUnconscious && target.CrimeData.CurrentPursuitLevel >= PlayerCrimeData.EPursuitLevel.Arresting)
            {
                var goal = PolicePolicy.ReinforcementGoal(settings.PoliceWaveSize.Value, pressure, PoliceOfficer.Officers?.Count ?? 0);
                var spawned = SpawnResponse(target, goal, now, pressure, false);
                if (spawned > 0) notify($"Police backup arriving nearby: {spawned} armed officers.");
            }
        }

        MaintainPatrols(pressure, now);
    }

    private void MaintainPatrols(float pressure, float now)
    {
        // One canonical global layer.
        MaintainSpreadPatrols(pressure, now);
    }

    /// <summary>
    /// Sends backup on demand. It fills the pool with several passes, recycles downed officers
    /// without the usual conditions, and marks the leases as forced, so they do not end when the
    /// wanted level drops. The regular reinforcement timer is then pushed back a full interval.
    /// </summary>
    public int ForceResponse(int count, float now, float pressure)
    {
        if (!GameWorld.IsAuthority || !GameWorld.IsReady || Player.Local == null || Player.Local.IsArrested || Player.Local.IsUnconscious) return 0;
        PreparePopulation(true); RecycleOfficers(now, true);
        var result = SpawnResponse(Player.Local, count, now, pressure, true);
        nextReinforcement = now + DifficultyPolicy.Finite(settings.PoliceReinforcementIntervalSeconds.Value,
            20f, 5f, 3600f);
        return result;
    }

    /// <summary>
    /// In immediate mode, up to six passes are made. The loop stops early once the goal is met or a
    /// pass adds no officers. For example, with goal 20: 12, then 16, then 16 stops after the third
    /// pass.
    /// </summary>
    private int PreparePopulation(bool immediate)
    {
        var goal = PolicePolicy.PopulationGoal(settings.PolicePopulationSize.Value);
        var strength = PoliceOfficer.Officers?.Count ?? 0;
        for (var pass = 0; pass < (immediate ? 6 : 1); pass++)
        {
            var before = strength;
            strength = population.EnsurePopulation(goal, immediate);
            if (strength >= goal || strength <= before) break;
        }
        return strength;
    }

    /// <summary>
    /// Counts officers that are conscious, active and outside any building, the same test
    /// StatusSummary uses for outside.
    /// </summary>
    private static int OutsideCount()
    {
        int count = 0; var officers = PoliceOfficer.Officers;
        if (officers != null) for (var index = 0; index < officers.Count; index++)
        {
            var officer = officers[index];
            if (officer != null && officer.IsConscious && officer.IsActive && officer.CurrentBuilding == null) count++;
        }
        return count;
    }

    /// <summary>
    /// Releases every backup officer that is still leased, then clears all leases.
    /// </summary>
    public void CancelResponses()
    {
        SnapshotResponseKeys();
        foreach (var key in responseKeys)
            if (responseOfficers.TryGetValue(key, out var response)) ReleaseOfficer(response.Officer);
        responseOfficers.Clear();
    }

    private void SnapshotResponseKeys()
    {
        responseKeys.Clear();
        responseKeys.AddRange(responseOfficers.Keys);
    }

    /// <summary>
    /// For each backup slot, tries 16 random spots on a 25 to 55 m ring around the player's NavMesh
    /// position. A spot must be within 4 m of the player's height, at least 22 m from the player,
    /// hidden from view, and connected to the player by a complete path. A station officer near
    /// that spot is preferred; otherwise an idle patrol is recruited. Spawning stops at the first
    /// slot that gets no officer.
    /// </summary>
    private int SpawnResponse(Player target, int requested, float now, float pressure, bool forced)
    {
        var active = PoliceOfficer.Officers?.Count ?? 0;
        var desired = PolicePolicy.WaveSize(requested, active);
        // The player must be within 4 m of the NavMesh, or no backup is sent.
        if (desired == 0 || !NavMesh.SamplePosition(target.transform.position, out var targetNav, 4f, NavMesh.AllAreas)) return 0;
        var path = new NavMeshPath(); var spawned = new List<PoliceOfficer>();
        for (var made = 0; made < desired; made++)
        {
            var found = false; var point = Vector3.zero;
            for (var search = 0; search < 16; search++)
            {
                var angle = UnityEngine.Random.value * Mathf.PI * 2f;
                var distance = UnityEngine.Random.Range(25f, 55f);
                if (NavMesh.SamplePosition(targetNav.position + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * distance,
                    out var nav, 7f, NavMesh.AllAreas) &&
                    Mathf.Abs(nav.position.y - targetNav.position.y) <= 4f &&
                    Vector3.Distance(nav.position, target.transform.position) >= 22f &&
                    !target.IsPointVisibleToPlayer(nav.position + Vector3.up, 1000f, 20f) &&
                    NavMesh.CalculatePath(nav.position, targetNav.position, NavMesh.AllAreas, path) && path.status == NavMeshPathStatus.PathComplete)
                { point = nav.position; found = true; break; }
            }
            var officer = found ? PullOfficer(point, 0) : null;
            var stationSource = officer != null;
            if (officer == null) officer = RecruitIdlePatrol(targetNav.position, path);
            if (officer == null) break;
            // The officer is not warped when no hidden spot was found, or when a recruited patrol
            // is currently in the player's view. It then walks from where it stands.
            var simulated = !found || (!stationSource && officer.CurrentBuilding == null && officer.IsActive && target.IsPointVisibleToPlayer(officer.transform.position + Vector3.up, 1000f, 20f));
            // The lease is recorded before setup, so the catch below can take it back out.
            responseOfficers[officer.Pointer] = new ResponseLease(officer, target, now + ResponseLeaseSeconds, forced);
            spawned.Add(officer);
            try
            {
                ArmOfficer(officer, pressure, true);
                if (!equipment.ContainsKey(officer.Pointer) || officer.Movement == null)
                    throw new InvalidOperationException("A response officer was missing required components.");
                DetachPatrol(officer);
                // Native pursuit, patrol and body search are switched off so that only the combat
                // started by BeginAttack drives the officer.
                officer.AutoDeactivate = false; officer.SetIgnorePlayers(true);
                officer.PursuitBehaviour?.Disable_Networked(null);
                officer.FootPatrolBehaviour?.Disable_Networked(null);
                officer.BodySearchBehaviour?.Disable_Networked(null);
                if (!simulated) officer.Movement.Warp(point);
                BeginAttack(officer, target);
            }
            catch (Exception exception)
            {
                // A failed officer is removed from both the lease map and the result, and then
                // released.
                responseOfficers.Remove(officer.Pointer); spawned.Remove(officer); ReleaseOfficer(officer);
                MelonLogger.Warning("Police response officer returned after deployment failure: " + exception.Message);
            }
        }
        return spawned.Count;
    }

    /// <summary>
    /// Returns the first officer in list order that is outdoors, free of any lease or duty, on an
    /// enabled foot patrol, within 220 m and 4 m in height of the destination, and connected to it
    /// by a complete path. The shared path is overwritten by each check.
    /// </summary>
    private PoliceOfficer? RecruitIdlePatrol(Vector3 destination, NavMeshPath path)
    {
        var all = PoliceOfficer.Officers;
        if (all == null) return null;
        for (var index = 0; index < all.Count; index++)
        {
            var officer = all[index];
            if (officer == null || !officer.IsConscious || !officer.IsActive || officer.CurrentBuilding != null ||
                raidOfficers.ContainsKey(officer.Pointer) || responseOfficers.ContainsKey(officer.Pointer) || officer.AssignedVehicle != null ||
                officer.PursuitBehaviour?.Enabled == true || officer.BodySearchBehaviour?.Enabled == true ||
                officer.Behaviour?.CombatBehaviour?.Enabled == true || officer.FootPatrolBehaviour?.Enabled != true ||
                Vector3.Distance(officer.transform.position, destination) > 220f ||
                Mathf.Abs(officer.transform.position.y - destination.y) > 4f ||
                !NavMesh.CalculatePath(officer.transform.position, destination, NavMesh.AllAreas, path) || path.status != NavMeshPathStatus.PathComplete)
                continue;
            return officer;
        }
        return null;
    }

    /// <summary>
    /// Removes the officer from its current group and drops every patrol lease that belongs to it.
    /// </summary>
    private void DetachPatrol(PoliceOfficer officer)
    {
        if (officer.FootPatrolBehaviour?.Group != null)
            officer.FootPatrolBehaviour.Group.Members.Remove(officer);
        extraPatrols.RemoveAll(lease => lease.Officer != null && lease.Officer.Pointer == officer.Pointer);
    }

    /// <summary>
    /// Walks a snapshot of the keys, because leases are removed inside the loop.
    /// </summary>
    private void UpdateResponseCombat(float now)
    {
        SnapshotResponseKeys();
        foreach (var key in responseKeys)
        {
            if (!responseOfficers.TryGetValue(key, out var response)) continue;
            var officer = response.Officer;
            if (officer == null) { responseOfficers.Remove(key); continue; }
            // A downed officer only loses its lease here; RecycleOfficers handles its release and
            // revival.
            if (!officer.IsConscious) { responseOfficers.Remove(officer.Pointer); continue; }
            var target = response.Target;
            // Unforced backup ends once the target has no crime data or drops below Arresting.
            // Forced backup ignores the wanted level and ends only on the other conditions or when
            // the lease runs out.
            var noLongerWanted = !response.Forced && (target == null || target.CrimeData == null ||
                target.CrimeData.CurrentPursuitLevel < PlayerCrimeData.EPursuitLevel.Arresting);
            if (!officer.IsActive || target == null || target.IsArrested || target.IsUnconscious ||
                now >= response.Until || noLongerWanted)
            {
                responseOfficers.Remove(officer.Pointer);
                ReleaseOfficer(officer);
                continue;
            }
            // Refresh weapons, but do not interrupt firing while the combat
            // target is already engaged; only a missing combat target is repaired.
            NpcArsenal.Refresh(officer);
            if (officer.Behaviour?.CombatBehaviour?.Enabled != true ||
                officer.Behaviour?.CombatBehaviour?.Target == null) BeginAttack(officer, target);
            // Only record the player's last known position when this officer
            // itself has current sight.
            if (!response.Forced && officer.Behaviour?.CombatBehaviour?.IsTargetImmediatelyVisible == true)
                target.CrimeData?.RecordLastKnownPosition(true);
        }
    }

    /// <summary>
    /// Handles downed officers. Once the replacement delay has passed and the body is far enough
    /// away and out of sight, the officer is released. It is revived only if the release leaves it
    /// inactive inside a station whose pool holds it. Otherwise downedAt is kept and the check runs
    /// again on the next pass.
    /// </summary>
    private void RecycleOfficers(float now, bool forced)
    {
        var officers = PoliceOfficer.Officers; var target = Player.Local;
        if (officers == null || target == null) return;
        var targetPosition = target.transform.position; var delay = settings.PoliceReplacementDelaySeconds.Value;
        for (var index = 0; index < officers.Count; index++)
        {
            var officer = officers[index];
            if (officer == null || officer.Health == null) continue;
            if (officer.IsConscious) { downedAt.Remove(officer.Pointer); continue; }
            // The downed time is set when an officer is first seen unconscious; started then keeps
            // that value on later passes.
            if (!downedAt.TryGetValue(officer.Pointer, out var started)) downedAt[officer.Pointer] = started = now;
            var isRaidLease = raidOfficers.ContainsKey(officer.Pointer);
            // This first check uses the largest distance, before the body's position is read. The
            // second check uses the real distance.
            if (!PolicePolicy.CanReplace(now - started, delay, isRaidLease, ReplacementDistance, false, forced)) continue;
            var avatar = officer.Avatar;
            var point = avatar != null ? avatar.CenterPoint : officer.transform.position + Vector3.up;
            var insideBuilding = officer.CurrentBuilding != null;
            // A body inside a building is treated as being at the full replacement distance, and
            // the visibility test below is skipped for it.
            var distance = insideBuilding ? ReplacementDistance : Vector3.Distance(point, targetPosition);
            if (!PolicePolicy.CanReplace(now - started, delay, isRaidLease, distance, false, forced)) continue;
            if (!insideBuilding && target.IsPointVisibleToPlayer(point, ReplacementDistance, 20f)) continue;
            try
            {
                DetachPatrol(officer); responseOfficers.Remove(officer.Pointer); ReleaseOfficer(officer);
                // The officer is revived only when the release has left it inside a station, in
                // that station's pool, with its avatar inactive. Otherwise the loop moves on and
                // the check runs again on a later pass.
                if (officer.CurrentBuilding?.TryCast<PoliceStation>() is not { } station || station.OfficerPool?.Contains(officer) != true ||
                    officer.Avatar == null || officer.Avatar.gameObject.activeSelf) continue;
                officer.Health.Revive(); officer.Health.RestoreHealth();
                downedAt.Remove(officer.Pointer); recycledCount++;
            }
            catch (Exception exception) { MelonLogger.Warning("Police replacement will retry: " + exception.Message); }
        }
    }

    /// <summary>
    /// Builds a raid squad around an entry point that must lie within 4 m of the NavMesh. Count is
    /// clamped to 1 to 16. Each slot tries a wide ring, then a close ring, and finally an exterior
    /// approach. Slot numbers continue from the existing raid officers, so a second squad fills new
    /// angles.
    /// </summary>
    public List<NPC> SpawnRaidSquad(Vector3 center, int count, float pressure)
    {
        var squad = new List<NPC>();
        if (!GameWorld.IsAuthority) { LastRaidDeploymentDiagnostic = "Host authority unavailable."; return squad; }
        var strength = PreparePopulation(true);
        LastRaidDeploymentDiagnostic = $"Police pool: {strength}/{PolicePolicy.PopulationGoal(settings.PolicePopulationSize.Value)} total; " +
            $"{population.ManagedCount} new; {OutsideCount()} outside; requested {count}.";
        if (!string.IsNullOrEmpty(population.LastError)) LastRaidDeploymentDiagnostic += " " + population.LastError;
        if (!NavMesh.SamplePosition(center, out var centerNavigation, 4f, NavMesh.AllAreas) ||
            Vector3.Distance(center, centerNavigation.position) > 4f)
        {
            LastRaidDeploymentDiagnostic += $" No accessible entry at {center}.";
            return squad;
        }
        center = centerNavigation.position;
        var path = new NavMeshPath(); var mover = Player.Local;
        count = Math.Clamp(count, 1, 16);
        var existing = raidOfficers.Count;
        try
        {
            for (var made = 0; made < count; made++)
            {
                var slot = existing + made;
                var placed = false; NavMeshHit nav = default(NavMeshHit);
                for (var attempt = 0; attempt < 12; attempt++)
                {
                    // The angle steps by a fixed amount per slot and a twelfth of a turn per
                    // attempt, and the radius cycles through 12, 16, 20, 24 and 28 m. For example,
                    // slot 1 with attempt 0 gives 2.39996 rad and 16 m.
                    var angle = slot * 2.39996323f + attempt / 12f * Mathf.PI * 2f;
                    var radius = 12f + ((slot + attempt) % 5) * 4f;
                    if (NavMesh.SamplePosition(center + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * radius, out nav, 6f, NavMesh.AllAreas) &&
                        Mathf.Abs(nav.position.y - center.y) <= 4f &&
                        NavMesh.CalculatePath(nav.position, center, NavMesh.AllAreas, path) && path.status == NavMeshPathStatus.PathComplete)
                    { placed = true; break; }
                }
                for (var attempt = 0; !placed && attempt < 12; attempt++)
                {
                    var angle = slot * 2.39996323f + attempt / 12f * Mathf.PI * 2f;
                    // The close fallback uses radii of 2, 4 and 6 m and a tighter 2 m sampling
                    // distance.
                    var radius = 2f + ((slot + attempt) % 3) * 2f;
                    if (NavMesh.SamplePosition(center + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * radius, out nav, 2f, NavMesh.AllAreas) &&
                        Mathf.Abs(nav.position.y - center.y) <= 4f &&
                        NavMesh.CalculatePath(nav.position, center, NavMesh.AllAreas, path) && path.status == NavMeshPathStatus.PathComplete)
                    { placed = true; break; }
                }
                // Last resort only: an exterior approach around the building.
                if (!placed && ExteriorApproach.TryFindArrival(center, slot, out var arrival, out var exteriorRoute))
                {
                    nav.position = arrival;
                    placed = true;
                    MelonLogger.Msg($"Raid arrival route slot {slot + 1}: {exteriorRoute}");
                }
                if (placed) MelonLogger.Msg($"Raid arrival slot {slot + 1}: {nav.position}; connected to {center}.");
                // A station officer near the arrival point is preferred; otherwise an idle patrol
                // connected to the raid centre is recruited.
                var officer = placed ? PullOfficer(nav.position, 0) : null;
                var stationSource = officer != null;
                if (officer == null) officer = RecruitIdlePatrol(center, path);
                if (officer == null)
                {
                    LastRaidDeploymentDiagnostic += placed
                        ? " No conscious station officer or available idle patrol could be recruited."
                        : " No reachable arrival position or connected idle patrol was available at the approach.";
                    // Deployment stops at the first slot that gets no officer, and the squad built
                    // so far is kept.
                    break;
                }
                // The officer is not warped when no arrival point was found, or when a recruited
                // patrol is currently in the player's view.
                var simulated = !placed || (!stationSource && mover != null && mover.IsPointVisibleToPlayer(officer.transform.position + Vector3.up, 1000f, 20f));
                raidOfficers[officer.Pointer] = new RaidLease(officer, center);
                squad.Add(officer);
                // raid set to true re-rolls the gun even for officers that were armed before.
                ArmOfficer(officer, DifficultyPolicy.Finite(pressure, FallbackPressure, 0f, 1f), true);
                if (!equipment.ContainsKey(officer.Pointer) || officer.Movement == null) throw new InvalidOperationException("A pooled officer was missing its required AI or movement component.");
                DetachPatrol(officer);
                officer.AutoDeactivate = false;
                officer.SetIgnorePlayers(true);
                officer.PursuitBehaviour?.Disable_Networked(null);
                officer.FootPatrolBehaviour?.Disable_Networked(null);
                officer.BodySearchBehaviour?.Disable_Networked(null);
                if (!simulated) officer.Movement.Warp(nav.position);
                // After the warp, or from where it stands, the officer walks to the raid centre.
                officer.Movement.SetDestination(center);
            }
            // Run at once, so officers already within range of the player start fighting on this
            // call.
            UpdateRaidCombat();
            LastRaidDeploymentDiagnostic += $" Deployed {squad.Count}.";
            return squad;
        }
        catch (Exception exception)
        {
            // Any exception returns every officer borrowed so far and reports an empty squad.
            CleanupSquad(squad);
            LastRaidDeploymentDiagnostic += $" Deployment exception: {exception.GetType().Name}: {exception.Message}.";
            MelonLogger.Warning("Raid police deployment cancelled and borrowed officers returned: " + exception.Message);
            return new List<NPC>();
        }
    }

    /// <summary>
    /// Keeps raid officers tied to their raid centre. When the local player is within 65 m of it,
    /// an officer whose combat is off or has no target attacks. When the player is farther away,
    /// combat is switched off and the officer walks back to the centre.
    /// </summary>
    private void UpdateRaidCombat()
    {
        foreach (var lease in raidOfficers.Values)
        {
            var officer = lease.Officer; if (officer == null || !officer.IsConscious || !officer.IsActive) continue;
            NpcArsenal.Refresh(officer);
            var target = Player.Local; if (target == null || target.IsUnconscious || target.IsArrested) continue;
            var combat = officer.Behaviour?.CombatBehaviour;
            if (Vector3.Distance(target.transform.position, lease.Center) <= 65f)
            {
                if (combat != null && (!combat.Enabled || combat.Target == null)) BeginAttack(officer, target);
            }
            else if (combat != null && combat.Enabled)
            {
                combat.Disable_Networked(null);
                officer.Movement.SetDestination(lease.Center);
            }
        }
    }

    /// <summary>
    /// A lease is owned while its officer is active, outdoors and on an enabled foot patrol whose
    /// group is the leased group.
    /// </summary>
    private static bool OwnsPatrol(PatrolLease lease)
    {
        var officer = lease.Officer;
        return officer != null && officer.IsActive && officer.CurrentBuilding == null &&
            officer.FootPatrolBehaviour != null && officer.FootPatrolBehaviour.Enabled &&
            officer.FootPatrolBehaviour.Group != null && officer.FootPatrolBehaviour.Group.Pointer == lease.Group.Pointer;
    }

    /// <summary>
    /// Drops leases the class no longer owns and removes those officers from the leased groups,
    /// walking backwards so RemoveAt is safe.
    /// </summary>
    private void PrunePatrols()
    {
        for (var index = extraPatrols.Count - 1; index >= 0; index--)
        {
            var lease = extraPatrols[index];
            if (OwnsPatrol(lease)) continue;
            // The native controller may release a pooled officer at any time,
            // often return them to their station pool. Do not recall, disable
            // or adopt a body it no longer owns; just drop the stale relation.
            if (lease.Officer != null) lease.Group.Members.Remove(lease.Officer);
            extraPatrols.RemoveAt(index);
        }
        // Groups that have emptied out are removed from the list of created groups.
        groups.RemoveAll(group => group == null || group.Members == null || group.Members.Count == 0);
    }

    /// <summary>
    /// Finds a station officer to put into the world near a point. Candidates are conscious pool
    /// members that are inactive or still inside a building, ordered by the squared distance from
    /// their station to the point. Every call in this class passes 0 for reserve. Returns null when
    /// no candidate activates.
    /// </summary>
    private PoliceOfficer? PullOfficer(Vector3 point, int reserve)
    {
        var stations = PoliceStation.PoliceStations; if (stations == null) return null;
        officerCandidates.Clear();
        for (var stationIndex = 0; stationIndex < stations.Count; stationIndex++)
        {
            var station = stations[stationIndex];
            if (station == null || station.OfficerPool == null || station.OfficerPool.Count <= reserve) continue;
            var distance = Vector3.SqrMagnitude(station.transform.position - point);
            availableOfficers.Clear();
            for (var index = 0; index < station.OfficerPool.Count; index++)
            {
                var officer = station.OfficerPool[index];
                if (officer == null || !officer.IsConscious) continue;
                if (!officer.IsActive || officer.CurrentBuilding != null) availableOfficers.Add(officer);
            }
            // When reserve is above zero, that many available officers stay in each station's
            // pool.
            for (var index = 0; index < Math.Max(0, availableOfficers.Count - reserve); index++)
                officerCandidates.Add((station, availableOfficers[index], distance));
        }
        officerCandidates.Sort((a, b) => a.Distance.CompareTo(b.Distance));
        foreach (var candidate in officerCandidates)
        {
            var officer = candidate.Officer;
            var pool = candidate.Station.OfficerPool;
            // Activation is attempted only if the officer was actually removed from the pool.
            if (pool.Remove(officer))
                try
                {
                    // Activation may leave the officer inside the station,
                    // so exit the building explicitly.
                    officer.Activate();
                    if (officer.CurrentBuilding != null) officer.ExitBuilding(officer.CurrentBuilding);
                    // An officer that is still inactive, still indoors or has no active avatar
                    // after this counts as a failure.
                    if (!officer.IsActive || officer.CurrentBuilding != null || officer.Avatar == null || !officer.Avatar.gameObject.activeInHierarchy)
                        throw new InvalidOperationException($"Officer {officer.ID} remained unavailable after activation: " +
                            $"active={officer.IsActive}, inside={officer.CurrentBuilding != null}, client={officer.IsClientInitialized}.");
                    return officer;
                }
                catch (Exception exception)
                {
                    try { officer.Deactivate(); } catch { }
                    // A failed officer is put back into the pool only if it is back inside a
                    // building and not already in the pool.
                    if (!pool.Contains(officer) && officer.CurrentBuilding != null) pool.Add(officer);
                    MelonLogger.Warning("Police pool activation failed; trying another available officer: " + exception.Message);
                }
        }
        return null;
    }
    /// <summary>
    /// On first sight, records the officer's original gun and flags; after that, only raids re-arm
    /// it. With raid set, or when a roll falls below the gun chance, the officer gets a rarer
    /// weapon at rarity odds and a shotgun otherwise; the remaining officers get a pistol. Rarity
    /// is the endgame chance plus 0.15 times pressure, capped at 1, and is 0 when the endgame
    /// chance is 0. For example, endgame 0.25 and pressure 0.8 give 0.37.
    /// </summary>
    public void ArmOfficer(PoliceOfficer? officer, float pressure, bool raid)
    {
        if (!GameWorld.IsAuthority || officer == null || officer.PursuitBehaviour == null) return;
        if (!equipment.ContainsKey(officer.Pointer))
        {
            equipment[officer.Pointer] = new OfficerEquipment(officer, officer.GunPrefab, officer.PursuitBehaviour.Weapon_Gun,
                officer.AutoDeactivate, officer.IgnorePlayers);
        }
        else if (!raid) return; // Already armed officers are re-armed only for raids.
        var roll = UnityEngine.Random.value;
        pressure = DifficultyPolicy.Finite(pressure, FallbackPressure, 0f, 1f);
        var endgame = DifficultyPolicy.Finite(settings.EndgamePoliceGunChance.Value, 0.25f, 0f, 1f);
        var rarity = endgame == 0f ? 0f : Mathf.Clamp01(endgame + pressure * 0.15f);
        var gunChance = DifficultyPolicy.Finite(settings.PoliceGunChance.Value, 0.55f, 0f, 1f); string gun = "pistol";
        if (raid || roll < gunChance)
        {
            if (UnityEngine.Random.value < rarity)
            {
                var variant = UnityEngine.Random.value;
                // A variant below 0.12 gives the sniper only above 0.65 pressure; otherwise any
                // variant below 0.6 gives the rifle and the rest give the automatic pistol. For
                // example, pressure 0.5 with variant 0.1 gives eg_m4.
                gun = pressure > 0.65f && variant < 0.12f ? "eg_sniper" : variant < 0.6f ? "eg_m4" : "eg_auto_pistol";
            }
            else gun = "shotgun";
        }
        NpcArsenal.Equip(officer, gun);
    }

    /// <summary>
    /// Sets the combat target on the server side, marks the player as visible, and refreshes the
    /// NPC's weapons. It does nothing for unconscious NPCs or NPCs without combat behaviour.
    /// </summary>
    public static void BeginAttack(NPC npc, Player target)
    {
        if (!GameWorld.IsAuthority || npc == null || target == null || !npc.IsConscious) return;
        var combat = npc.Behaviour?.CombatBehaviour; if (combat == null) return;
        // Mirror the game's own low-level combat controller.
        combat.SetTargetAndEnable_Server(target.NetworkObject);
        combat.MarkPlayerVisible();
        NpcArsenal.Refresh(npc);
    }

    /// <summary>
    /// Releases only the squad members still leased as raid officers. The lease is removed first,
    /// so each officer is released once. If releasing fails, the officer's equipment is restored
    /// and it is deactivated directly.
    /// </summary>
    public void CleanupSquad(IReadOnlyList<NPC> squad)
    {
        foreach (var npc in squad)
        {
            var officer = npc?.TryCast<PoliceOfficer>();
            if (officer == null || !raidOfficers.Remove(officer.Pointer)) continue;
            try { ReleaseOfficer(officer); }
            catch (Exception exception)
            {
                try { RestoreEquipment(officer); } catch { }
                try { if (GameWorld.IsAuthority) officer.Deactivate(); } catch { }
                MelonLogger.Warning("Raid officer cleanup needed a fallback: " + exception.Message);
            }
        }
    }

    /// <summary>
    /// Each step is wrapped in its own try block, so one failing step does not stop the rest.
    /// Forgetting the patrol reference comes after the patrol is disabled, because
    /// ForgetOwnedPatrolReference does nothing while the behaviour is still enabled.
    /// </summary>
    private void ReleaseOfficer(PoliceOfficer officer)
    {
        void Attempt(Action action)
        {
            try { action(); }
            catch (Exception exception) { MelonLogger.Warning("Police cleanup action failed; continuing to return the officer: " + exception.Message); }
        }
        if (officer == null) return;
        Attempt(() => officer.Behaviour?.CombatBehaviour?.Disable_Networked(null));
        Attempt(() => officer.PursuitBehaviour?.Disable_Networked(null));
        Attempt(() => officer.FootPatrolBehaviour?.Disable_Networked(null));
        Attempt(() => ForgetOwnedPatrolReference(officer));
        Attempt(() => officer.Movement?.Stop());
        Attempt(() => RestoreEquipment(officer));
        Attempt(() => { if (GameWorld.IsAuthority) officer.Deactivate(); });
    }

    /// <summary>
    /// The finally block restores the original gun and flags even when forgetting the arsenal state
    /// throws. Officers that were never armed here are left as they are.
    /// </summary>
    private void RestoreEquipment(PoliceOfficer officer)
    {
        try { NpcArsenal.Forget(officer); }
        finally
        {
            if (equipment.Remove(officer.Pointer, out var item))
            {
                officer.GunPrefab = item.OriginalGun;
                if (officer.PursuitBehaviour != null) officer.PursuitBehaviour.Weapon_Gun = item.OriginalPursuitGun;
                officer.AutoDeactivate = item.OriginalAutoDeactivate;
                if (GameWorld.IsAuthority) officer.SetIgnorePlayers(item.OriginalIgnorePlayers);
            }
        }
    }

    /// <summary>
    /// Withdraws everything this class deployed, then clears all its state, resets the population
    /// and retires the beat routes. Routes are handled last so that officers have already been
    /// released before RouteReferenced checks them.
    /// </summary>
    public void Reset()
    {
        CancelResponses();
        foreach (var lease in extraPatrols.ToArray())
        {
            // Unmanaged officers on protected duty are left to the native controller.
            try { if (OwnsPatrol(lease) && (population.IsManaged(lease.Officer) || !HasProtectedPatrolDuty(lease.Officer))) ReleaseOfficer(lease.Officer); }
            catch { }
        }
        // Iterate a snapshot because releasing an officer removes its
        // equipment entry.
        equipmentSnapshot.Clear();
        equipmentSnapshot.AddRange(equipment.Values);
        foreach (var item in equipmentSnapshot)
            try
            {
                if (item.Officer == null) continue;
                // Raid officers are fully released; all other tracked officers only get their
                // equipment restored.
                if (raidOfficers.ContainsKey(item.Officer.Pointer)) ReleaseOfficer(item.Officer);
                else RestoreEquipment(item.Officer);
            }
            catch { }
        foreach (var group in groups)
            try
            {
                if (group?.Members == null) continue;
                for (var index = group.Members.Count - 1; index >= 0; index--)
                {
                    var member = group.Members[index]; var officer = member?.TryCast<PoliceOfficer>();
                    // Members that are not officers stay; missing or managed
                    // officers and officers no longer walking this group are dropped.
                    if (member != null && officer == null) continue;
                    if (officer == null || population.IsManaged(officer)) { group.Members.RemoveAt(index); continue; }
                    var behaviour = officer.FootPatrolBehaviour;
                    if (behaviour?.Enabled != true || behaviour.Group == null || behaviour.Group.Pointer != group.Pointer) group.Members.RemoveAt(index);
                }
            }
            catch { }
        // All leases, timers, counters and scratch buffers go back to their starting values, so
        // the next Update starts from an empty state.
        extraPatrols.Clear(); raidOfficers.Clear(); responseOfficers.Clear(); downedAt.Clear(); groups.Clear(); equipment.Clear(); cachedRoutes.Clear();
        officerCandidates.Clear(); availableOfficers.Clear(); responseKeys.Clear(); equipmentSnapshot.Clear();
        nextRefresh = nextReinforcement = nextRouteDiscovery = 0f; RouteDiscoveryCount = 0; poolWarning = false; recycledCount = 0; LastRaidDeploymentDiagnostic = "No raid deployment attempted.";
        population.Reset();
        ResetPatrolRoutes();
    }

    /// <summary>
    /// Points and Center are taken once at discovery. Route becomes null once the native route is
    /// destroyed.
    /// </summary>
    private sealed record SourceRoute(FootPatrolRoute? Route, Vector3[] Points, Vector3 Center);

    /// <summary>
    /// Root is the GameObject that holds the built route; destroying it removes the beat.
    /// </summary>
    private sealed record CompactRoute(SourceRoute Source, FootPatrolRoute? Route, GameObject? Root, Vector3[] Points, Vector3 Center);

    /// <summary>
    /// A and B are consecutive source waypoints, and Center is their midpoint, used to spread beats
    /// apart.
    /// </summary>
    private sealed record BeatCandidate(SourceRoute Source, Vector3 A, Vector3 B, Vector3 Center);

    /// <summary>
    /// StartWaypoint is the phase this group was started at, used to reserve that phase for other
    /// new pairs.
    /// </summary>
    private sealed record GroupPlacement(PatrolGroup Group, long SourceKey, int StartWaypoint);

    /// <summary>
    /// The values ArmOfficer captured before changing the officer, which RestoreEquipment writes
    /// back.
    /// </summary>
    private sealed record OfficerEquipment(PoliceOfficer Officer, AvatarEquippable OriginalGun, AvatarWeapon OriginalPursuitGun,
        bool OriginalAutoDeactivate, bool OriginalIgnorePlayers);

    private sealed record PatrolLease(PoliceOfficer Officer, PatrolGroup Group);

    /// <summary>
    /// Center is the raid entry point snapped to the NavMesh; officers are pulled back to it when
    /// the player is more than 65 m away.
    /// </summary>
    private sealed record RaidLease(PoliceOfficer Officer, Vector3 Center);

    /// <summary>
    /// Until is the game time at which the lease ends; Forced leases ignore the wanted level.
    /// </summary>
    private sealed record ResponseLease(PoliceOfficer Officer, Player Target, float Until, bool Forced);
}
