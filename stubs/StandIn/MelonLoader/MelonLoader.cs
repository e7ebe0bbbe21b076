// Stand-in for MelonLoader, the mod loader that hosts this mod in the game; not MelonLoader's code.
// Melons.Load does MelonLoader's part of starting a mod: it finds the mod class through the
// assembly's MelonInfo attribute, creates it, registers it for OnUpdate and calls OnInitializeMelon.
// Log lines go to standard output as MelonLoader prints them: "[HH:mm:ss.fff] [Mod Name] message".
using System.Collections;
using System.Reflection;

namespace MelonLoader
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        public MelonInfoAttribute(Type type, string name, string version, string author, string downloadLink = null)
        {
            SystemType = type; Name = name;
        }

        public Type SystemType { get; }
        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class MelonGameAttribute : Attribute
    {
        public MelonGameAttribute(string developer, string name) { }
    }

    public abstract class MelonBase
    {
        public static readonly List<MelonBase> RegisteredMelons = new();

        public MelonLogger.Instance LoggerInstance { get; internal set; } = new("Unknown");

        public virtual void OnInitializeMelon() { }

        public virtual void OnUpdate() { }

        public virtual void OnDeinitializeMelon() { }
    }

    public abstract class MelonMod : MelonBase
    {
    }

    public static class Melons
    {
        /// <summary>Loads the mod an assembly declares; an assembly without MelonInfo is refused.</summary>
        public static MelonMod Load(Assembly assembly)
        {
            var info = assembly.GetCustomAttribute<MelonInfoAttribute>()
                ?? throw new InvalidOperationException($"{assembly.GetName().Name} has no MelonInfo attribute.");
            if (assembly.GetCustomAttribute<MelonGameAttribute>() is null)
                throw new InvalidOperationException($"{info.Name} declares no MelonGame.");
            var melon = (MelonMod)Activator.CreateInstance(info.SystemType, nonPublic: true)!;
            melon.LoggerInstance = new MelonLogger.Instance(info.Name);
            MelonLogger.Current = info.Name;
            MelonBase.RegisteredMelons.Add(melon);
            melon.OnInitializeMelon();
            return melon;
        }

        /// <summary>Runs OnDeinitializeMelon for every loaded melon and unregisters them.</summary>
        public static void Quit()
        {
            foreach (var melon in MelonBase.RegisteredMelons.ToArray()) melon.OnDeinitializeMelon();
            MelonBase.RegisteredMelons.Clear();
        }
    }

    public static class MelonLogger
    {
        internal static string Current = "MelonLoader";

        public static void Msg(string text) => Write(Current, text);

        public static void Warning(string text) => Write(Current, "[WARNING] " + text);

        public static void Error(string text) => Write(Current, "[ERROR] " + text);

        private static void Write(string source, string text) =>
            System.Console.WriteLine($"[{DateTime.Now:HH:mm:ss.fff}] [{source}] {text}");

        public sealed class Instance
        {
            private readonly string name;

            public Instance(string name) => this.name = name;

            public void Msg(string text) => Write(name, text);

            public void Warning(string text) => Write(name, "[WARNING] " + text);
        }
    }

    /// <summary>Coroutines run in the game's frame loop (UnityEngine.Frame.Step).</summary>
    public static class MelonCoroutines
    {
        public static object Start(IEnumerator routine) => UnityEngine.Coroutines.Start(routine, null);
    }
}
