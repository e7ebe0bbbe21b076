using System.Diagnostics;
using System.Reflection;
using Il2CppScheduleOne.Persistence;
using MelonLoader;
using UnityEngine;

namespace ScheduleIDifficultyOverhaul.Tests;

[CollectionDefinition(nameof(World))]
public sealed class WorldCollection : ICollectionFixture<World>
{
}

/// <summary>
/// The game as the launcher runs it: MelonLoader loads the mod once for the whole run, the game
/// boots to its menu, and each test loads a fresh copy of the stand-in save. Console and log lines
/// are captured so a test can read what the player would see.
/// </summary>
public sealed class World : IDisposable
{
    internal static readonly string Root = FindRoot();
    private static readonly string scratch = Directory.CreateTempSubdirectory("difficulty-tests-").FullName;
    private readonly StringWriter output = new();

    public World()
    {
        System.Console.SetOut(output);
        Melons.Load(typeof(DifficultyMod).Assembly);
        Il2CppScheduleOne.Game.Boot();
        LoadLog = output.ToString();
    }

    internal string LoadLog { get; }

    /// <summary>A new empty folder under the run's scratch folder, which Dispose removes.</summary>
    internal static string NewFolder() => Directory.CreateDirectory(Path.Combine(scratch, Guid.NewGuid().ToString("N"))).FullName;

    public void Dispose() => Directory.Delete(scratch, true);

    internal DifficultyMod Mod => (DifficultyMod)MelonBase.RegisteredMelons.Single();

    internal Settings Settings => (Settings)typeof(DifficultyMod).GetField("settings", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(Mod)!;

    internal T Part<T>(string field) => (T)typeof(DifficultyMod).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(Mod)!;

    /// <summary>Unloads any game, loads a copy of the save (edited first when asked) and runs a frame.</summary>
    internal string Load(Func<string, string>? edit = null)
    {
        LoadManager.Instance.ExitToMenu();
        Frame.Step(0.02f);
        var copy = NewFolder();
        var json = File.ReadAllText(Path.Combine(Root, "stubs", "Save", LoadManager.SaveFileName));
        File.WriteAllText(Path.Combine(copy, LoadManager.SaveFileName), edit == null ? json : edit(json));
        Assert.True(LoadManager.TryLoadSaveInfo(copy, 1, out var info, true));
        LoadManager.Instance.StartGame(info);
        Frame.Step(0.02f);
        return copy;
    }

    /// <summary>Runs frames of step seconds until seconds of play have passed.</summary>
    internal void Run(float seconds, float step = 0.25f)
    {
        for (var elapsed = 0f; elapsed < seconds; elapsed += step) Frame.Step(step);
    }

    /// <summary>Types a line into the game console and returns what it printed.</summary>
    internal string Type(string line)
    {
        var start = output.GetStringBuilder().Length;
        Il2CppScheduleOne.Console.SubmitCommand(line);
        return output.ToString()[start..];
    }

    /// <summary>Everything printed since the mark.</summary>
    internal string Since(int mark) => output.ToString()[mark..];

    internal int Mark => output.GetStringBuilder().Length;

    /// <summary>Runs the launcher with the arguments and input lines in workingDirectory.</summary>
    internal static (int ExitCode, string Output) Launch(string workingDirectory, string input, params string[] arguments)
    {
        var launcher = Path.Combine(Path.GetDirectoryName(typeof(World).Assembly.Location)!.Replace(
            Path.Combine("tests", "ScheduleIDifficultyOverhaul.Tests"), Path.Combine("stubs", "Launcher")), "Launcher.dll");
        var start = new ProcessStartInfo("dotnet") { WorkingDirectory = workingDirectory, RedirectStandardInput = true, RedirectStandardOutput = true };
        start.ArgumentList.Add(launcher);
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        using var process = Process.Start(start)!;
        var text = process.StandardOutput.ReadToEndAsync();
        process.StandardInput.Write(input);
        process.StandardInput.Close();
        Assert.True(process.WaitForExit(240_000), "The launcher did not finish.");
        return (process.ExitCode, text.Result);
    }

    private static string FindRoot()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(directory.FullName, "ScheduleIDifficultyOverhaul.sln"))) directory = directory.Parent!;
        return directory.FullName;
    }
}
