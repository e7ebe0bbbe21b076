// Stand-in for Unity's navigation (UnityEngine.AI); not Unity's code. The NavMesh is the flat ground
// plane y = 0 with no holes: SamplePosition drops a point onto it when the point is within the given
// distance of the ground, and CalculatePath between two points on the ground is a straight, complete
// path whose corners are the two points.
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine.AI;

public struct NavMeshHit
{
    public Vector3 position { get; set; }
}

public enum NavMeshPathStatus
{
    PathComplete,
    PathPartial,
    PathInvalid,
}

public sealed class NavMeshPath
{
    public NavMeshPathStatus status { get; internal set; } = NavMeshPathStatus.PathInvalid;

    public Il2CppStructArray<Vector3> corners { get; internal set; } = new(Array.Empty<Vector3>());
}

public struct NavMeshQueryFilter
{
    public int agentTypeID { get; set; }

    public int areaMask { get; set; }

    public Il2CppStructArray<float> _costs_k__BackingField;
}

public static class NavMesh
{
    public const int AllAreas = -1;
    private const float OnGround = 0.05f;

    public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
    {
        hit = default;
        if (!float.IsFinite(sourcePosition.x) || !float.IsFinite(sourcePosition.y) || !float.IsFinite(sourcePosition.z) ||
            Math.Abs(sourcePosition.y) > maxDistance) return false;
        hit = new NavMeshHit { position = new Vector3(sourcePosition.x, 0f, sourcePosition.z) };
        return true;
    }

    public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, NavMeshQueryFilter filter) =>
        SamplePosition(sourcePosition, out hit, maxDistance, filter.areaMask);

    public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
    {
        var valid = Math.Abs(sourcePosition.y) <= OnGround && Math.Abs(targetPosition.y) <= OnGround &&
            float.IsFinite(sourcePosition.x + sourcePosition.z + targetPosition.x + targetPosition.z);
        path.status = valid ? NavMeshPathStatus.PathComplete : NavMeshPathStatus.PathInvalid;
        path.corners = new Il2CppStructArray<Vector3>(valid ? new[] { sourcePosition, targetPosition } : Array.Empty<Vector3>());
        return valid;
    }

    public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, NavMeshQueryFilter filter, NavMeshPath path) =>
        CalculatePath(sourcePosition, targetPosition, filter.areaMask, path);
}

/// <summary>
/// The agent only holds its query settings and per-area costs (every area starts at Unity's default
/// cost of 1); NPCMovement does the walking.
/// </summary>
public sealed class NavMeshAgent : Behaviour
{
    private readonly float[] areaCosts = Enumerable.Repeat(1f, 32).ToArray();

    public int agentTypeID { get; set; }

    public int areaMask { get; set; } = NavMesh.AllAreas;

    public float speed { get; set; } = 2.5f;

    public float GetAreaCost(int areaIndex) => areaCosts[areaIndex];
}
