/*
 * Exposes read-only checks against the game's singletons for load state, pause, sleep, time scale
 * and the local player's server status, plus a shared Pressure value and a notification hook.
 * Notify writes every message to the MelonLoader log with a [Difficulty] prefix, then forwards it
 * to NotificationSink when one is set.
 */
using MelonLoader;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.UI;
using UnityEngine;

namespace ScheduleIDifficultyOverhaul;

using System;
using Il2CppFishNet.Object;

/// <summary>Thin adapter for the current native singletons.</summary>
internal static class GameWorld
{
    internal static float Pressure { get; set; }
    internal static Action<string>? NotificationSink { get; set; }
    /// <summary>
    /// True only when the local player exists and its network object is server-initialized.
    /// </summary>
    internal static bool IsAuthority
    { get { return Player.Local != null && Player.Local.IsServerInitialized; } }

    internal static bool IsReady
    {
        get
        {
            LoadManager? loader = LoadManager.Instance;
            return loader != null && loader.IsGameLoaded && !loader.IsLoading && Player.Local != null;
        }
    }

    /// <summary>
    /// Requires a time scale above zero and no pause or sleep in progress; a missing pause or sleep
    /// singleton counts as not paused or not sleeping.
    /// </summary>
    internal static bool IsPlaying
    {
        get
        {
            PauseMenu? pause = PauseMenu.Instance;
            SleepController? sleep = SleepController.Instance;
            return Time.timeScale > 0f && (pause == null || !pause.IsPaused) &&
                (sleep == null || !sleep.IsSleepInProgress) && !Player.Local.IsSleeping;
        }
    }

    internal static void Notify(string message)
    {
        MelonLogger.Msg("[Difficulty] " + message);
        NotificationSink?.Invoke(message);
    }
}
