using System.Collections.Generic;
using UnityEngine;

namespace ScheduleIDifficultyOverhaul;

/// <summary>Immutable live-patrol snapshot consumed by observability and screenshot verification.</summary>
/// <param name="GroupId">Inspection runtime group identifier.</param>
/// <param name="RouteId">Route runtime identifier when one is available.</param>
/// <param name="SourceKey">Source-route identity stored with the group.</param>
/// <param name="RouteName">User-facing route name.</param>
/// <param name="IsCustomRoute">True for a player-created route; false when the label is vanilla-derived.</param>
/// <param name="Members">Leased officers currently walking with the group.</param>
/// <param name="StartWaypoint">Route entry waypoint target.</param>
/// <param name="CurrentWaypoint">Round-robin start target for the next member.</param>
/// <param name="WaypointCount">Waypoints currently available on the route.</param>
/// <param name="Center">Average member position.</param>
/// <param name="MemberPositions">Independent officer positions for dispersion diagnostics.</param>
internal sealed record PatrolDiagnostic(
    long GroupId,
    long RouteId,
    long SourceKey,
    string RouteName,
    bool IsCustomRoute,
    int Members,
    int StartWaypoint,
    int CurrentWaypoint,
    int WaypointCount,
    Vector3 Center,
    IReadOnlyList<Vector3> MemberPositions);

/// <summary>Immutable route distribution snapshot for bounded screenshot diagnostics.</summary>
/// <param name="RouteId">Route identifier.</param>
/// <param name="SourceKey">Source-route identity when known.</param>
/// <param name="RouteName">Route name for the screenshot list.</param>
/// <param name="IsCustomRoute">True for a player-created route; false when the label is vanilla-derived.</param>
/// <param name="Waypoints">Nav-grounded waypoint positions, excluding invalid points.</param>
/// <param name="CurrentGroups">Live officer groups currently assigned to this route.</param>
internal sealed record PatrolRouteDiagnostic(
    long RouteId,
    long SourceKey,
    string RouteName,
    bool IsCustomRoute,
    IReadOnlyList<Vector3> Waypoints,
    int CurrentGroups);
