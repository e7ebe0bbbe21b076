/*
 * EventClock keeps pausable time, adding at most 2 seconds per advance. EventGate tracks the
 * active flag across Observe calls; each active-to-inactive edge opens a recovery window, and
 * CanStart refuses new events until both that window and startup grace have passed.
 */
namespace ScheduleIDifficultyOverhaul;

internal sealed class EventClock
{
    internal float Now { get; private set; }
    internal void Advance(float seconds, bool playing)
    {
        if (playing) Now += DifficultyPolicy.Finite(seconds, 0, 0, 2);
    }
    internal void Reset() => Now = 0;
}

/// <summary>Prevents chained/overlapping event punishment after a response ends.</summary>
internal sealed class EventGate
{
    private bool previouslyActive;
    private float recoverUntil;

    internal void Observe(float now, bool active, float recoverySeconds)
    {
        // Only a falling edge sets recovery: an event ending at 300 with 120 seconds blocks starts
        // until 420.
        if (previouslyActive && !active)
            recoverUntil = now + DifficultyPolicy.Finite(recoverySeconds, 120f, 0f, 1800f);
        previouslyActive = active;
    }

    internal bool CanStart(float now, bool active, float startupGrace) =>
        !active && now >= Math.Max(recoverUntil, DifficultyPolicy.Finite(startupGrace, 120f, 0f, 1800f));

    internal void Reset() { previouslyActive = false; recoverUntil = 0f; }
}
