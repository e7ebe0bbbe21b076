/*
 * Pure clamped formulas: Finite swaps NaN or infinity for a fallback before clamping, Pressure
 * blends rank, extra properties and heat into 0..1, IntervalScale cuts intervals by up to 35%, and
 * Heat moves with pursuit.
 */
namespace ScheduleIDifficultyOverhaul;

internal static class DifficultyPolicy
{
    internal static float Finite(float value, float fallback, float min, float max) =>
        Math.Clamp(float.IsFinite(value) ? value : fallback, min, max);

    internal static float Pressure(int rank, int properties, float heat, bool scale)
    {
        if (!scale)
            return 0f;
        // Rank 5, 4 properties, heat .2 gives .275 + .10 + .05 = .425.
        return Math.Clamp(
            Math.Clamp(rank, 0, 10) / 10f * .55f +
            Math.Clamp(properties - 1, 0, 6) / 6f * .20f +
            Finite(heat, 0, 0, 1) * .25f,
            0f, 1f);
    }

    internal static float IntervalScale(float pressure) => 1f - Finite(pressure, 0, 0, 1) * .35f;

    internal static float Heat(float previous, float seconds, int pursuit) =>
        Math.Clamp(Finite(previous, 0, 0, 1) +
            Finite(seconds, 0, 0, 2) * (pursuit >= 2 ? .0015f * Math.Clamp(pursuit, 2, 4) : -.0005f),
            0f, 1f);
}
