// Stand-in for Unity's math value types (Vector3, Quaternion, Mathf, Random); not Unity's code.
// Left-handed, y up, as in Unity: yaw 0 faces +z and yaw 90 faces +x.
namespace UnityEngine;

public struct Vector3
{
    public float x, y, z;

    public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

    public static Vector3 zero => new(0f, 0f, 0f);
    public static Vector3 up => new(0f, 1f, 0f);
    public static Vector3 forward => new(0f, 0f, 1f);

    public float sqrMagnitude => x * x + y * y + z * z;
    public float magnitude => MathF.Sqrt(sqrMagnitude);
    public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;

    public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
    public static float SqrMagnitude(Vector3 value) => value.sqrMagnitude;
    public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;

    /// <summary>Moves at most maxDistance toward target, stopping on it.</summary>
    public static Vector3 MoveTowards(Vector3 current, Vector3 target, float maxDistance)
    {
        var delta = target - current;
        var distance = delta.magnitude;
        return distance <= maxDistance || distance < 1e-5f ? target : current + delta / distance * maxDistance;
    }

    public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
    public static Vector3 operator -(Vector3 a) => new(-a.x, -a.y, -a.z);
    public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
    public static Vector3 operator *(float d, Vector3 a) => a * d;
    public static Vector3 operator /(Vector3 a, float d) => new(a.x / d, a.y / d, a.z / d);

    public override string ToString() =>
        string.Format(System.Globalization.CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
}

/// <summary>Only rotations about the vertical axis occur in this world, so a yaw angle is kept.</summary>
public struct Quaternion
{
    /// <summary>
    /// A default Quaternion has yaw 0 and acts as the identity, unlike Unity, where
    /// default(Quaternion) has all four components zero.
    /// </summary>
    internal float yaw;

    /// <summary>
    /// x and z are ignored, unlike Unity, which builds the rotation from all three angles.
    /// </summary>
    public static Quaternion Euler(float x, float y, float z) => new() { yaw = y };

    public static Vector3 operator *(Quaternion rotation, Vector3 point)
    {
        var radians = rotation.yaw * Mathf.Deg2Rad;
        float cos = MathF.Cos(radians), sin = MathF.Sin(radians);
        return new Vector3(point.x * cos + point.z * sin, point.y, -point.x * sin + point.z * cos);
    }

    public static Quaternion operator *(Quaternion a, Quaternion b) => new() { yaw = a.yaw + b.yaw };

    public static Quaternion Inverse(Quaternion rotation) => new() { yaw = -rotation.yaw };
}

public static class Mathf
{
    public const float PI = MathF.PI;
    public const float Rad2Deg = 180f / MathF.PI;
    public const float Deg2Rad = MathF.PI / 180f;

    public static float Sin(float value) => MathF.Sin(value);
    public static float Cos(float value) => MathF.Cos(value);
    public static float Atan2(float y, float x) => MathF.Atan2(y, x);
    public static float Abs(float value) => Math.Abs(value);
    public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
    public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
    public static float Clamp01(float value) => Clamp(value, 0f, 1f);
}

public static class Random
{
    private static readonly System.Random source = new();

    /// <summary>A value from 0 to 1 inclusive.</summary>
    public static float value => (float)source.NextDouble();

    public static float Range(float min, float max) => min + (max - min) * value;
}
