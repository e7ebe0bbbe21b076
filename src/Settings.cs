/*
 * Declares the mod's user preferences as MelonLoader entries in a single category. Each entry has
 * a config key, a default, a display name and a description. Other code reads the entries' values.
 * The descriptions state the ranges and pressure bonuses players are told about, and the comments
 * below work those stated figures through with the defaults.
 */
using MelonLoader;

namespace ScheduleIDifficultyOverhaul;

/// <summary>
/// The "Difficulty Overhaul" category in UserData/MelonPreferences.cfg. A value changed there is
/// used after a restart; for example RaidWarningSeconds = 90 gives 90 s to prepare for a raid.
/// Out-of-range values are clamped by the callers (raid intervals to 60–14400 s).
/// </summary>
internal sealed class Settings
{
    /// <summary>
    /// Static, so the category is created once, when the type is first used. That happens before
    /// any instance's property initializers call CreateEntry on it.
    /// </summary>
    private static readonly MelonPreferences_Category Category =
        MelonPreferences.CreateCategory("DifficultyOverhaul", "Difficulty Overhaul");

    /// <summary>
    /// The first CreateEntry argument is the key written to the config file. Renaming a key leaves
    /// an existing file's value unread, and the default applies instead.
    /// </summary>
    internal MelonPreferences_Entry<bool> Enabled { get; } = Category.CreateEntry("Enabled", true,
        "Difficulty Overhaul", "Turn off to stop all automatic raids, gang attacks and extra police.");
    internal MelonPreferences_Entry<bool> ScaleWithProgress { get; } = Category.CreateEntry("ScaleWithProgress", true,
        "Scale with progress", "Events grow more frequent and larger with your rank, properties and wanted heat; off keeps the base difficulty.");
    internal MelonPreferences_Entry<bool> ShowStatus { get; } = Category.CreateEntry("ShowStatus", true,
        "Show threat overlay", "Show the threat level with raid and gang status on screen while an event runs.");
    /// <summary>
    /// The defaults of 120 s here and for RecoverySeconds give two minutes of calm after loading
    /// and after each event.
    /// </summary>
    internal MelonPreferences_Entry<float> StartupGraceSeconds { get; } = Category.CreateEntry("StartupGraceSeconds", 120f,
        "Startup grace (s)", "Seconds of play after loading a save before any raid or gang attack can start (0 to 1800).");
    internal MelonPreferences_Entry<float> RecoverySeconds { get; } = Category.CreateEntry("RecoverySeconds", 120f,
        "Recovery time (s)", "Seconds of calm after a raid or gang attack ends before the next can start (0 to 1800).");

    internal MelonPreferences_Entry<bool> RaidsEnabled { get; } = Category.CreateEntry("RaidsEnabled", true,
        "Property raids", "Police raid your production properties; lose one and workers are fired and contraband seized.");
    /// <summary>
    /// With the defaults, raids fall 900 to 1500 s apart, or 15 to 25 minutes. The stated 35% cut
    /// at full pressure would bring the shortest gap to 900 × 0.65 = 585 s.
    /// </summary>
    internal MelonPreferences_Entry<float> RaidMinIntervalSeconds { get; } = Category.CreateEntry("RaidMinIntervalSeconds", 900f,
        "Raid interval min (s)", "Shortest time between automatic raids (60 to 14400); high pressure shortens it by up to 35%.");
    internal MelonPreferences_Entry<float> RaidMaxIntervalSeconds { get; } = Category.CreateEntry("RaidMaxIntervalSeconds", 1500f,
        "Raid interval max (s)", "Longest time between automatic raids (at least the minimum, up to 14400).");
    internal MelonPreferences_Entry<float> RaidWarningSeconds { get; } = Category.CreateEntry("RaidWarningSeconds", 45f,
        "Raid warning (s)", "Seconds between the raid warning and the police arriving (5 to 600).");
    internal MelonPreferences_Entry<float> RaidDefenseSeconds { get; } = Category.CreateEntry("RaidDefenseSeconds", 180f,
        "Raid defense (s)", "Seconds you have to defeat the raid squad before the property is lost (30 to 1200).");
    /// <summary>
    /// The default of 6 officers plus at most 2 from pressure reaches exactly the stated cap of 8.
    /// </summary>
    internal MelonPreferences_Entry<int> RaidSquadSize { get; } = Category.CreateEntry("RaidSquadSize", 6,
        "Raid squad size", "Officers in a raid at no pressure; pressure adds up to 2, at most 8 in all.");

    /// <summary>
    /// Each gang has its own switch, but all three share the interval, squad size and duration
    /// entries below.
    /// </summary>
    internal MelonPreferences_Entry<bool> BenziesEnabled { get; } = Category.CreateEntry("BenziesEnabled", true,
        "Benzies Family", "Let the Benzies Family attack you and your dealers (never after the story defeats them).");
    internal MelonPreferences_Entry<bool> MexicanEnabled { get; } = Category.CreateEntry("MexicanEnabled", true,
        "Sierra Roja", "Let Sierra Roja attack you and your dealers.");
    internal MelonPreferences_Entry<bool> ColombianEnabled { get; } = Category.CreateEntry("ColombianEnabled", true,
        "Costa Verde", "Let Costa Verde attack you and your dealers.");
    /// <summary>
    /// The defaults space gang attacks 600 to 1200 s apart, or 10 to 20 minutes. The stated 35% cut
    /// at full pressure puts the shortest gap at 600 × 0.65 = 390 s.
    /// </summary>
    internal MelonPreferences_Entry<float> GangMinIntervalSeconds { get; } = Category.CreateEntry("GangMinIntervalSeconds", 600f,
        "Gang interval min (s)", "Shortest time between automatic gang attacks (60 to 14400); high pressure shortens it by up to 35%.");
    internal MelonPreferences_Entry<float> GangMaxIntervalSeconds { get; } = Category.CreateEntry("GangMaxIntervalSeconds", 1200f,
        "Gang interval max (s)", "Longest time between automatic gang attacks (at least the minimum, up to 14400).");
    /// <summary>
    /// The default of 3 gunmen plus up to 2 from pressure gives the stated maximum of 5.
    /// </summary>
    internal MelonPreferences_Entry<int> GangSquadSize { get; } = Category.CreateEntry("GangSquadSize", 3,
        "Gang squad size", "Gunmen in an attack at no pressure; pressure adds up to 2, at most 5 in all.");
    internal MelonPreferences_Entry<float> GangDurationSeconds { get; } = Category.CreateEntry("GangDurationSeconds", 240f,
        "Gang attack length (s)", "Seconds a gang attack lasts before the gunmen withdraw (30 to 900).");

    internal MelonPreferences_Entry<bool> PoliceEnabled { get; } = Category.CreateEntry("PoliceEnabled", true,
        "More police", "Fill the force to 30-40 officers with more street patrols and armed backup while you are wanted.");
    /// <summary>
    /// The default of 40 is the top of the stated 30 to 40 range.
    /// </summary>
    internal MelonPreferences_Entry<int> PolicePopulationSize { get; } = Category.CreateEntry("PolicePopulationSize", 40,
        "Police force size", "Officers kept in town, original ones included (30 to 40).");
    internal MelonPreferences_Entry<int> PoliceOutsideLowPressure { get; } = Category.CreateEntry("PoliceOutsideLowPressure", 12,
        "Officers outside (low pressure)", "Officers on the streets early in the game.");
    /// <summary>
    /// The default of 32 on the streets plus the 8 said to stay in stations equals the default
    /// force of 40. So at high pressure the whole default force is in use.
    /// </summary>
    internal MelonPreferences_Entry<int> PoliceOutsideHighPressure { get; } = Category.CreateEntry("PoliceOutsideHighPressure", 32,
        "Officers outside (high pressure)", "Officers on the streets at full pressure; 8 of the force always stay in the stations.");
    /// <summary>
    /// With the defaults, a wave of 4 plus up to 4 from pressure sends at most 8 officers every 20
    /// s.
    /// </summary>
    internal MelonPreferences_Entry<int> PoliceWaveSize { get; } = Category.CreateEntry("PoliceWaveSize", 4,
        "Backup wave size", "Officers sent in each backup wave while you are wanted (1 to 16); pressure adds up to 4.");
    internal MelonPreferences_Entry<float> PoliceReinforcementIntervalSeconds { get; } = Category.CreateEntry("PoliceReinforcementIntervalSeconds", 20f,
        "Backup interval (s)", "Seconds between backup waves while you are wanted (5 to 3600).");
    internal MelonPreferences_Entry<float> PoliceReplacementDelaySeconds { get; } = Category.CreateEntry("PoliceReplacementDelaySeconds", 30f,
        "Officer replacement delay (s)", "Seconds before a downed officer is replaced out of your sight (5 to 3600).");
    /// <summary>
    /// Stored as a fraction, not a percentage: .55 means a long gun for 55 of every 100 officers on
    /// average.
    /// </summary>
    internal MelonPreferences_Entry<float> PoliceGunChance { get; } = Category.CreateEntry("PoliceGunChance", .55f,
        "Police long gun chance", "Chance from 0 to 1 that an officer carries a long gun instead of a pistol; raid officers always do.");
    /// <summary>
    /// Applies only to officers already holding a long gun. With the defaults, .55 × .25 ≈ .14 of
    /// officers get a rare rifle at no pressure, and .55 × (.25 + .15) = .22 at full pressure.
    /// </summary>
    internal MelonPreferences_Entry<float> EndgamePoliceGunChance { get; } = Category.CreateEntry("EndgamePoliceGunChance", .25f,
        "Police rare gun chance", "Chance from 0 to 1 that a long gun is a rare rifle instead of a shotgun, plus up to .15 with pressure; 0 turns them off.");
}
