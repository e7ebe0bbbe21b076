// Stand-in for the game executable with MelonLoader in it; not their code. MelonLoader's part loads
// the mod first; the game then opens its menu and loads the save named on the command line, and
// frames run in real time at about 30 a second. Each line on standard input is typed into the game
// console; console lines, log lines and every change of an active UI text (the screen) go to standard
// output. End of input quits, except in a run started with --difficulty-smoke-save=, which the
// mod's fixture ends with Application.Quit; the exit code is Quit's.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Reflection;
using Il2CppScheduleOne.Persistence;
using MelonLoader;
using UnityEngine;
using UnityEngine.UI;

Melons.Load(Assembly.Load("ScheduleIDifficultyOverhaul"));
Il2CppScheduleOne.Game.Boot();
var save = args.FirstOrDefault(argument => !argument.StartsWith("--", StringComparison.Ordinal));
if (save != null)
{
    if (!LoadManager.TryLoadSaveInfo(save, 1, out var info, true))
    {
        System.Console.Error.WriteLine($"No save at {save}.");
        return 2;
    }
    LoadManager.Instance.StartGame(info);
}

var typed = new ConcurrentQueue<string>();
var inputEnded = false;
var untilQuit = args.Any(argument => argument.StartsWith("--difficulty-smoke-save=", StringComparison.OrdinalIgnoreCase));
new Thread(() =>
{
    for (var line = System.Console.ReadLine(); line != null; line = System.Console.ReadLine()) typed.Enqueue(line);
    inputEnded = true;
}) { IsBackground = true }.Start();

var shown = new Dictionary<Text, string>();
var clock = Stopwatch.StartNew();
var last = 0.0;
while (!Application.QuitRequested && !(inputEnded && typed.IsEmpty && !untilQuit))
{
    Thread.Sleep(33);
    var now = clock.Elapsed.TotalSeconds;
    Frame.Step((float)(now - last));
    last = now;
    while (typed.TryDequeue(out var line)) Il2CppScheduleOne.Console.SubmitCommand(line);
    foreach (var text in shown.Keys.ToArray())
        if (!text.gameObject.activeInHierarchy) shown[text] = "";
    foreach (var text in UnityEngine.Object.FindObjectsOfType<Text>())
    {
        if (shown.TryGetValue(text, out var before) && before == text.text) continue;
        shown[text] = text.text;
        if (text.text.Length > 0) System.Console.WriteLine("[Screen] " + text.text);
    }
}
Melons.Quit();
return Application.ExitCode;
