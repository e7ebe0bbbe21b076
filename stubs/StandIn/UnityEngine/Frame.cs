// Stand-in for Unity's clock, scenes, coroutines, resources, application and player loop; not
// Unity's code. Frame.Step is the one frame step that the launcher and the tests share: it advances
// Time, runs every active MonoBehaviour's Update (the world's own motion), resumes coroutines, calls
// each loaded melon's OnUpdate and then applies the frame's Destroy calls.
using System.Collections;

namespace UnityEngine
{
    public static class Time
    {
        /// <summary>Scaled seconds of the current frame; 0 while timeScale is 0.</summary>
        public static float deltaTime { get; private set; }

        public static float time { get; private set; }

        public static float realtimeSinceStartup { get; private set; }

        public static float timeScale { get; set; } = 1f;

        internal static void Advance(float seconds)
        {
            seconds = Math.Max(0f, seconds);
            realtimeSinceStartup += seconds;
            deltaTime = seconds * timeScale;
            time += deltaTime;
        }
    }

    public static class Frame
    {
        /// <summary>Runs one frame of unscaled length seconds.</summary>
        public static void Step(float seconds)
        {
            Time.Advance(seconds);
            foreach (var gameObject in GameObject.all.ToArray())
            {
                if (!gameObject.activeInHierarchy) continue;
                foreach (var component in gameObject.components.ToArray())
                    if (component is MonoBehaviour behaviour && behaviour.enabled && !behaviour.destroyed && gameObject.activeInHierarchy)
                        behaviour.Update();
            }
            Coroutines.Resume();
            foreach (var melon in MelonLoader.MelonBase.RegisteredMelons.ToArray()) melon.OnUpdate();
            Object.ProcessDestroys();
        }
    }

    public sealed class Coroutine
    {
        private readonly IEnumerator routine;
        private readonly MonoBehaviour owner;
        private object waiting;

        internal Coroutine(IEnumerator routine, MonoBehaviour owner) { this.routine = routine; this.owner = owner; }

        internal bool Finished { get; private set; }

        internal void Stop() => Finished = true;

        /// <summary>Advances to the next yield once its wait is over; an owner gone or inactive ends it.</summary>
        internal void Tick()
        {
            if (Finished) return;
            if (owner is not null && (owner.destroyed || !owner.gameObject.activeInHierarchy)) { Finished = true; return; }
            if (waiting is WaitForSecondsRealtime realtime && Time.realtimeSinceStartup < realtime.until) return;
            if (waiting is WaitForSeconds scaled && Time.time < scaled.until) return;
            if (routine.MoveNext()) waiting = routine.Current;
            else Finished = true;
        }
    }

    internal static class Coroutines
    {
        private static readonly List<Coroutine> running = new();

        /// <summary>The routine runs to its first yield at once, as Unity does.</summary>
        internal static Coroutine Start(IEnumerator routine, MonoBehaviour owner)
        {
            var coroutine = new Coroutine(routine, owner);
            coroutine.Tick();
            if (!coroutine.Finished) running.Add(coroutine);
            return coroutine;
        }

        internal static void Resume()
        {
            foreach (var coroutine in running.ToArray()) coroutine.Tick();
            running.RemoveAll(coroutine => coroutine.Finished);
        }
    }

    public sealed class WaitForSecondsRealtime
    {
        internal readonly float until;

        public WaitForSecondsRealtime(float seconds) => until = Time.realtimeSinceStartup + seconds;
    }

    public sealed class WaitForSeconds
    {
        internal readonly float until;

        public WaitForSeconds(float seconds) => until = Time.time + seconds;
    }

    /// <summary>Assets are registered under their Resources path when the game starts.</summary>
    public static class Resources
    {
        private static readonly Dictionary<string, Object> assets = new(StringComparer.Ordinal);

        public static void Register(string path, Object asset) => assets[path] = asset;

        public static T Load<T>(string path) where T : Object =>
            assets.TryGetValue(path, out var asset) && asset != null ? asset as T : null;
    }

    public static class Application
    {
        /// <summary>Set by Quit; the host ends the process with ExitCode after the current frame.</summary>
        public static bool QuitRequested { get; private set; }

        public static int ExitCode { get; private set; }

        public static void Quit(int exitCode)
        {
            QuitRequested = true;
            ExitCode = exitCode;
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal int handle;

        public string name { get; internal set; }

        public bool IsValid() => handle != 0;
    }

    public static class SceneManager
    {
        private static int nextHandle;
        private static Scene active;

        public static Scene GetActiveScene() => active;

        public static Scene CreateScene(string name) => new() { handle = ++nextHandle, name = name };

        public static bool SetActiveScene(Scene scene)
        {
            if (!scene.IsValid()) return false;
            active = scene;
            return true;
        }

        public static void MoveGameObjectToScene(GameObject gameObject, Scene scene)
        {
            if (gameObject.transform.parent is not null) throw new ArgumentException("Only root GameObjects can be moved to a scene.");
            gameObject.SetScene(scene);
        }
    }
}
