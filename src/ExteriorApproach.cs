/*
 * Finds NavMesh points outside a property that NPCs can walk to. Exterior anchors come from
 * patrol-route waypoints and police-station door access points. TryResolve picks a property center
 * with a complete NavMesh path from one of the nearest anchors, and TryFindArrival places per-slot
 * arrival points a few meters back along such a path. The anchor list is cached in static fields
 * together with the center it was sorted around, so TryResolve normally primes the cache that
 * later TryFindArrival calls reuse, and ClearDeploymentCache drops it. Failures return false with
 * a semicolon-joined detail string.
 */
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.NPCs.Behaviour;
using Il2CppScheduleOne.Property;
using UnityEngine;
using UnityEngine.AI;

namespace ScheduleIDifficultyOverhaul;

internal static class ExteriorApproach
{
    /// <summary>
    /// Anchors sorted nearest-first around deploymentCenter; null means there is no cache, and
    /// TryFindArrival rebuilds the list for any center more than 0.25 m from deploymentCenter.
    /// </summary>
    private static List<Point>? deploymentAnchors;
    private static Vector3 deploymentCenter;

    /// <summary>
    /// Forces the next TryFindArrival call to collect anchors from the scene again.
    /// </summary>
    internal static void ClearDeploymentCache() => deploymentAnchors = null;

    /// <summary>
    /// Sorts the given list in place by squared distance to center and keeps that same list
    /// instance as the cache, so the caller must not modify it afterwards.
    /// </summary>
    private static void CacheAnchors(Vector3 center, List<Point> anchors)
    {
        anchors.Sort((a, b) => DistanceSquared(a.Position, center).CompareTo(DistanceSquared(b.Position, center)));
        deploymentCenter = center;
        deploymentAnchors = anchors;
    }

    /// <summary>
    /// Falls back from the NPC spawn point to the player spawn point and then to the property's own
    /// transform, using the first that is non-null.
    /// </summary>
    internal static Vector3 PreferredPosition(Property property)
    {
        Transform? spawn = property.NPCSpawnPoint != null ? property.NPCSpawnPoint : property.SpawnPoint;
        return spawn != null ? spawn.position : property.transform.position;
    }

    /// <summary>
    /// Tries the NPC spawn point, the player spawn point and the property origin, in that order,
    /// against the exterior anchors around PreferredPosition. The first with a complete path from a
    /// nearby anchor gives the center, and the anchors are cached for it. For example, a property
    /// without an NPC spawn point starts with its player spawn point.
    /// </summary>
    internal static bool TryResolve(Property property, out Vector3 center, out string detail)
    {
        center = Vector3.zero;
        List<string> results = new();
        List<Point> anchors = CollectExteriorAnchors(PreferredPosition(property));
        // One NavMeshPath is shared by every TryCandidate call below and is overwritten by each
        // query.
        NavMeshPath path = new();
        foreach (var (label, transform) in new[] { ("NPC spawn point", property.NPCSpawnPoint),
                     ("player spawn point", property.SpawnPoint), ("property origin", property.transform) })
        {
            List<Point> candidate = new();
            // Add leaves the list empty when the transform is null or its position is not finite;
            // that case is recorded as the label with its position or "missing" and skipped.
            Add(candidate, property.PropertyName + " " + label, transform, 4f);
            if (candidate.Count == 0) { results.Add($"{label}: {TransformText(transform)}"); continue; }
            if (TryCandidate(candidate[0], anchors, path, out center, out string result))
            {
                // The anchors were sorted around PreferredPosition; caching re-sorts them around
                // the resolved center, which is the position TryFindArrival compares against.
                CacheAnchors(center, anchors);
                detail = result;
                return true;
            }
            results.Add(result);
        }
        detail = string.Join("; ", results);
        return false;
    }

    /// <summary>
    /// Picks an arrival point for a slot. For each of the twelve cached anchors nearest center, it
    /// needs a complete path from the anchor to center, walks back from center along that path's
    /// corners by the slot's offset, and accepts the NavMesh point there if it still reaches center
    /// completely; otherwise the anchor's own NavMesh point may be used.
    /// </summary>
    internal static bool TryFindArrival(Vector3 center, int slot, out Vector3 point, out string detail)
    {
        point = Vector3.zero;
        List<string> candidates = new();
        try
        {
            if (!Finite(center))
            {
                detail = "Connected-path arrival rejected invalid approach coordinates.";
                return false;
            }

            List<Point>? anchors = deploymentAnchors;
            // 0.0625 is 0.25 squared, so the cache is reused only while center stays within a
            // quarter meter of the center it was sorted around.
            if (anchors == null || DistanceSquared(center, deploymentCenter) > 0.0625f)
            {
                anchors = CollectExteriorAnchors(center);
                CacheAnchors(center, anchors);
            }

            NavMeshPath anchorPath = new();
            NavMeshPath arrivalPath = new();
            // Slots map to eight offsets from 4 to 18 m in 2 m steps, and the double modulo keeps
            // negative slots in range: slot 3 gives 10 m, slot 9 gives 6 m and slot -1 gives 18 m.
            float offset = 4f + 2f * ((slot % 8 + 8) % 8);
            int candidateCount = Math.Min(12, anchors.Count);
            for (int index = 0; index < candidateCount; index++)
            {
                Point anchor = anchors[index];
                // Anchors whose NavMesh sample is more than 4 m above or below the anchor, or that
                // cannot reach center completely, are skipped without adding a reason.
                if (!NavMesh.SamplePosition(anchor.Position, out NavMeshHit anchorHit,
                        anchor.Radius, NavMesh.AllAreas) ||
                    Math.Abs(anchorHit.position.y - anchor.Position.y) > 4f ||
                    !NavMesh.CalculatePath(anchorHit.position, center, NavMesh.AllAreas, anchorPath) ||
                    anchorPath.status != NavMeshPathStatus.PathComplete)
                    continue;

                Il2CppStructArray<Vector3>? corners = anchorPath.corners;
                Vector3 raw = anchorHit.position;
                float remaining = offset;
                if (corners != null)
                    for (int segment = corners.Length - 1; segment > 0; segment--)
                    {
                        Vector3 end = corners[segment];
                        Vector3 start = corners[segment - 1];
                        float length = Vector3.Distance(start, end);
                        if (length <= 0.001f)
                            continue;
                        if (remaining <= length)
                        {
                            // Moves from end toward start by the leftover distance: with a 5 m
                            // final segment and a 4 m offset, raw lies 4 m before center, 80% of
                            // the way to start.
                            raw = end + (start - end) * (remaining / length);
                            break;
                        }
                        remaining -= length;
                    }

                // The interpolated point must snap to NavMesh within 1 m, stay within 4 m of
                // center's height and still reach center completely.
                if (NavMesh.SamplePosition(raw, out NavMeshHit arrivalHit, 1f, NavMesh.AllAreas) &&
                    Finite(arrivalHit.position) && Vector3.Distance(arrivalHit.position, raw) <= 1f &&
                    Math.Abs(arrivalHit.position.y - center.y) <= 4f &&
                    NavMesh.CalculatePath(arrivalHit.position, center, NavMesh.AllAreas, arrivalPath) &&
                    arrivalPath.status == NavMeshPathStatus.PathComplete)
                {
                    point = arrivalHit.position;
                    detail = $"Connected-path arrival slot={slot}, {offset:0}m behind approach, " +
                             $"raw={PositionText(raw)}, NavMesh={PositionText(point)}; " +
                             $"route from {anchor.Label} {PositionText(anchorHit.position)}, corners={corners?.Length ?? 0}.";
                    return true;
                }
                // Fallback to the anchor's own NavMesh point, accepted when it is within 4 m of
                // center's height and its path to center, recalculated into arrivalPath, is
                // complete.
                if (Finite(anchorHit.position) && Math.Abs(anchorHit.position.y - center.y) <= 4f &&
                    NavMesh.CalculatePath(anchorHit.position, center, NavMesh.AllAreas, arrivalPath) &&
                    arrivalPath.status == NavMeshPathStatus.PathComplete)
                {
                    point = anchorHit.position;
                    detail = $"Verified exterior anchor arrival slot={slot}: {anchor.Label} {PositionText(point)}; " +
                             $"complete path to approach {PositionText(center)} after close route sample was unavailable.";
                    return true;
                }
                candidates.Add(anchor.Label + ": connected route found, but both interpolated and anchor arrivals failed height/path validation");
            }

            // Reached only after every tried anchor failed, since a success returns earlier; with
            // fewer than twelve anchors, fewer are tried.
            candidates.Add("No usable arrival on the twelve nearest native exterior routes.");
        }
        catch (Exception error)
        {
            // An exception from any NavMesh query ends the search and is reported in detail
            // instead of being rethrown; reasons gathered before it are kept.
            candidates.Add("Connected-path arrival query failed: " + error.GetType().Name + ": " + error.Message);
        }
        detail = string.Join("; ", candidates);
        return false;
    }

    /// <summary>
    /// Radius is the NavMesh sampling distance for this point: 3 m for patrol waypoints and 4 m for
    /// doors and property candidates.
    /// </summary>
    private sealed record Point(string Label, Vector3 Position, float Radius);

    /// <summary>
    /// Builds a fresh list from every FootPatrolRoute waypoint and every police station door access
    /// point in valid scenes, sorted nearest-first to preferred. Null routes, stations, doors and
    /// waypoints and non-finite positions are skipped.
    /// </summary>
    private static List<Point> CollectExteriorAnchors(Vector3 preferred)
    {
        List<Point> points = new();
        Il2CppArrayBase<FootPatrolRoute> routes = UnityEngine.Object.FindObjectsOfType<FootPatrolRoute>();
        for (int r = 0; r < routes.Length; r++)
        {
            FootPatrolRoute? route = routes[r];
            if (route == null || !route.gameObject.scene.IsValid() || route.Waypoints == null) continue;
            Il2CppArrayBase<Transform> waypoints = route.Waypoints;
            for (int i = 0; i < waypoints.Length; i++)
            {
                Transform? waypoint = waypoints[i];
                if (waypoint != null) Add(points, "patrol " + route.RouteName + "/" + waypoint.name, waypoint, 3f);
            }
        }
        // Police stops can be connected to ordinary patrol routes. Public NPC
        // chairs/doors are deliberately absent: street-level routes may enter
        // or land on those private branches and disappear from the proven
        // patrol graph.
        Il2CppSystem.Collections.Generic.List<PoliceStation> stations = PoliceStation.PoliceStations;
        if (stations != null)
        {
            for (int s = 0; s < stations.Count; s++)
            {
                PoliceStation? station = stations[s];
                if (station == null || !station.gameObject.scene.IsValid() || station.Doors == null) continue;
                for (int d = 0; d < station.Doors.Length; d++)
                    if (station.Doors[d] != null)
                        Add(points, $"station {station.BuildingName} exterior door {d}", station.Doors[d].AccessPoint, 4f);
            }
        }
        points.Sort((a, b) => DistanceSquared(a.Position, preferred).CompareTo(DistanceSquared(b.Position, preferred)));
        return points;
    }

    /// <summary>
    /// Snaps the candidate to NavMesh and rejects a snap more than 4 m off vertically. It then
    /// tries anchors until one has a complete path to the snapped point, and that snapped point
    /// becomes center; the shared path is overwritten by each attempt.
    /// </summary>
    private static bool TryCandidate(Point candidate, IReadOnlyList<Point> anchors, NavMeshPath path,
        out Vector3 center, out string result)
    {
        center = Vector3.zero;
        try
        {
            if (!NavMesh.SamplePosition(candidate.Position, out NavMeshHit hit,
                    candidate.Radius, NavMesh.AllAreas))
            {
                result = $"{candidate.Label} {PositionText(candidate.Position)}: no NavMesh within {candidate.Radius:0}m";
                return false;
            }
            if (!Finite(hit.position) || Math.Abs(hit.position.y - candidate.Position.y) > 4f)
            {
                result = $"{candidate.Label} {PositionText(candidate.Position)}: rejected NavMesh {PositionText(hit.position)} (height mismatch)";
                return false;
            }
            // Re-ranks by distance to the snapped point, so the order of the incoming list does
            // not decide which twelve anchors are tried.
            foreach (Point anchor in anchors.OrderBy(p => DistanceSquared(p.Position, hit.position)).Take(12))
            {
                if (NavMesh.SamplePosition(anchor.Position, out NavMeshHit anchorHit,
                        anchor.Radius, NavMesh.AllAreas) &&
                    Math.Abs(anchorHit.position.y - anchor.Position.y) <= 4f &&
                    NavMesh.CalculatePath(anchorHit.position, hit.position, NavMesh.AllAreas, path) &&
                    path.status == NavMeshPathStatus.PathComplete)
                {
                    center = hit.position;
                    result = $"{candidate.Label} raw={PositionText(candidate.Position)}, NavMesh={PositionText(center)}, " +
                             $"complete exterior path from {anchor.Label} {PositionText(anchorHit.position)}";
                    return true;
                }
            }
            result = $"{candidate.Label} raw={PositionText(candidate.Position)}, NavMesh={PositionText(hit.position)}: disconnected from nearby exterior anchors";
            return false;
        }
        catch (Exception error)
        {
            // The exception becomes a failure message, so TryResolve moves on to its next
            // candidate.
            result = candidate.Label + ": " + error.GetType().Name + ": " + error.Message;
            return false;
        }
    }

    /// <summary>
    /// Only finite positions from non-null transforms become points, so every stored Point can be
    /// used in distance math.
    /// </summary>
    private static void Add(List<Point> points, string label, Transform? transform, float radius)
    {
        if (transform == null) return;
        Vector3 position = transform.position;
        if (Finite(position)) points.Add(new Point(label, position, radius));
    }
    private static float HorizontalDistanceSquared(Vector3 a, Vector3 b)
    { float dx = a.x - b.x, dz = a.z - b.z; return dx * dx + dz * dz; }
    /// <summary>
    /// Squared distance is enough for the ordering and threshold checks here and needs no square
    /// root.
    /// </summary>
    private static float DistanceSquared(Vector3 a, Vector3 b)
    { float dx = a.x - b.x, dy = a.y - b.y, dz = a.z - b.z; return dx * dx + dy * dy + dz * dz; }
    private static bool Finite(Vector3 value)
    { return float.IsFinite(value.x) && float.IsFinite(value.y) && float.IsFinite(value.z); }
    private static string TransformText(Transform? value)
    { return value != null ? PositionText(value.position) : "missing"; }
    /// <summary>
    /// One decimal per axis, for example (12.0, 0.5, -3.3).
    /// </summary>
    private static string PositionText(Vector3 value)
    { return $"({value.x:0.0}, {value.y:0.0}, {value.z:0.0})"; }
}
