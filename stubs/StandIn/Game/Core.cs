// Stand-in for the game's own core API: the console, the item registry, GUID registration, the
// singletons and the coroutine runner; not the game's code. The console knows no commands of its
// own: a line that no patch takes is answered with "Unknown command".
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Il2CppScheduleOne
{
    public static class Console
    {
        /// <summary>Splits a typed line on spaces and runs it as an argument list.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SubmitCommand(string args)
        {
            if (string.IsNullOrWhiteSpace(args)) return;
            SubmitCommand(new Il2CppSystem.Collections.Generic.List<string>(args.Split(' ', StringSplitOptions.RemoveEmptyEntries)));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SubmitCommand(Il2CppSystem.Collections.Generic.List<string> args)
        {
            if (args == null || args.Count == 0) return;
            Log(new Il2CppSystem.String(Il2CppInterop.Runtime.IL2CPP.ManagedStringToIl2Cpp($"Unknown command: {args[0]}")), null);
        }

        /// <summary>Console lines go to standard output.</summary>
        public static void Log(Il2CppSystem.Object message, UnityEngine.Object context = null) =>
            System.Console.WriteLine("[Console] " + message);
    }

    public interface IGUIDRegisterable
    {
        IntPtr Pointer { get; }

        Guid GUID { get; }
    }

    /// <summary>Item definitions by id, filled from the loaded save.</summary>
    public static class Registry
    {
        internal static readonly Dictionary<string, ItemFramework.ItemDefinition> items = new(StringComparer.OrdinalIgnoreCase);

        public static bool ItemExists(string id) => id != null && items.ContainsKey(id);

        public static ItemFramework.ItemDefinition GetItem(string id) => id != null && items.TryGetValue(id, out var item) ? item : null;
    }
}

namespace Il2Cpp
{
    public static class GUIDManager
    {
        public static readonly Il2CppSystem.Collections.Generic.Dictionary<Guid, Il2CppScheduleOne.IGUIDRegisterable> guidToObject = new();

        public static void RegisterObject(Il2CppScheduleOne.IGUIDRegisterable registerable) => guidToObject[registerable.GUID] = registerable;

        /// <summary>Removes the object's GUID only while that GUID still names this object.</summary>
        public static void DeregisterObject(Il2CppScheduleOne.IGUIDRegisterable registerable)
        {
            if (guidToObject.TryGetValue(registerable.GUID, out var owner) && owner.Pointer == registerable.Pointer)
                guidToObject.Remove(registerable.GUID);
        }
    }

    /// <summary>The shared runner that game objects start long-lived coroutines on.</summary>
    public sealed class CoroutineService : Il2CppScheduleOne.DevUtilities.Singleton<CoroutineService>
    {
    }
}

namespace Il2CppScheduleOne.DevUtilities
{
    public abstract class Singleton<T> : MonoBehaviour where T : Singleton<T>
    {
        public static T Instance { get; private set; }

        internal protected override void Awake() => Instance = (T)this;

        internal protected override void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }
    }

    public abstract class NetworkSingleton<T> : Il2CppFishNet.Object.NetworkBehaviour where T : NetworkSingleton<T>
    {
        public static T Instance { get; private set; }

        internal protected override void Awake() => Instance = (T)this;

        internal protected override void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }
    }

    public abstract class PlayerSingleton<T> : MonoBehaviour where T : PlayerSingleton<T>
    {
        public static T Instance { get; private set; }

        internal protected override void Awake() => Instance = (T)this;

        internal protected override void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }
    }
}

namespace Il2CppScheduleOne.GameTime
{
    using UnityEngine.Events;

    /// <summary>Holds the game-time speed and the sleep events that NPCs subscribe to.</summary>
    public sealed class TimeManager : DevUtilities.NetworkSingleton<TimeManager>
    {
        public readonly UnityEvent onSleepStart = new();
        public readonly UnityEvent onSleepEnd = new();

        public float TimeSpeedMultiplier { get; private set; } = 1f;

        public void SetTimeSpeedMultiplier(float multiplier) => TimeSpeedMultiplier = Math.Max(0f, multiplier);
    }

    public sealed class SleepController : DevUtilities.Singleton<SleepController>
    {
        public bool IsSleepInProgress { get; set; }
    }
}

namespace Il2CppScheduleOne.UI
{
    public sealed class PauseMenu : DevUtilities.Singleton<PauseMenu>
    {
        public bool IsPaused { get; set; }
    }
}

namespace Il2CppScheduleOne.Levelling
{
    public enum ERank
    {
        Street_Rat, Hoodlum, Peddler, Hustler, Bagman, Enforcer, Shot_Caller, Block_Boss, Underlord, Baron, Kingpin,
    }

    public sealed class LevelManager : DevUtilities.NetworkSingleton<LevelManager>
    {
        public ERank Rank { get; set; }
    }
}

namespace Il2CppScheduleOne.PlayerTasks
{
    public sealed class TaskManager : DevUtilities.Singleton<TaskManager>
    {
        public Task CurrentTask { get; set; }

        public bool IsTaskActive => CurrentTask != null;
    }

    public sealed class Task : Il2CppSystem.Object
    {
        public void CancelTask()
        {
            if (TaskManager.Instance != null && TaskManager.Instance.CurrentTask == this) TaskManager.Instance.CurrentTask = null;
        }
    }
}
