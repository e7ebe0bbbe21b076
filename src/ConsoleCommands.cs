/*
 * Intercepts both overloads of the game console's SubmitCommand with Harmony prefixes, turns each
 * submission into one line of text, and passes any line that DifficultyCommands.TryParse
 * recognizes to the handler given to Initialize. The handler is stored in a static field, so it is
 * null until Initialize runs and again after Reset. A prefix that returns false skips the game's
 * own command handling.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using MelonLoader;

namespace ScheduleIDifficultyOverhaul;

internal static class ConsoleCommands
{
    private static Action<DifficultyCommand>? execute;

    internal static void Initialize(HarmonyLib.Harmony patches, Action<DifficultyCommand> handler)
    {
        execute = handler;
        patches.Patch(
            AccessTools.Method(typeof(Il2CppScheduleOne.Console), "SubmitCommand", new[] { typeof(string) }),
            new HarmonyMethod(typeof(ConsoleCommands), nameof(BeforeTextCommand)));
        patches.Patch(
            AccessTools.Method(typeof(Il2CppScheduleOne.Console), "SubmitCommand", new[] { typeof(Il2CppSystem.Collections.Generic.List<string>) }),
            new HarmonyMethod(typeof(ConsoleCommands), nameof(BeforeArgumentCommand)));
    }

    private static bool BeforeTextCommand(string __0) => Dispatch(__0);

    private static bool BeforeArgumentCommand(Il2CppSystem.Collections.Generic.List<string>? __0)
    {
        if (__0 == null || __0.Count == 0)
        {
            return true;
        }
        var arguments = new List<string>();
        // At most 256 arguments are copied. They are joined with spaces so both overloads reach
        // the same parser with the same text.
        for (int i = 0; i < __0.Count && i < 256; i++)
        {
            arguments.Add(__0[i]);
        }
        return Dispatch(string.Join(" ", arguments));
    }

    private static bool Dispatch(string text)
    {
        if (!DifficultyCommands.TryParse(text, out var command))
        {
            // Text that does not parse returns true, so the game's console runs it as usual.
            return true;
        }
        try
        {
            execute?.Invoke(command);
        }
        catch (Exception error)
        {
            MelonLogger.Warning($"Difficulty command failed: {error.GetType().Name}: {error.Message}");
            GameWorld.Notify("Difficulty command could not complete. Check the mod log.");
        }
        // Returns false even after a caught failure or with no handler set, so the game never also
        // tries to run a recognized difficulty command.
        return false;
    }

    internal static void Reset() => execute = null;
}
