using Il2CppScheduleOne.Cartel;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Quests;

namespace ScheduleIDifficultyOverhaul;

internal sealed partial class RivalGangs
{
    /// <summary>
    /// The Benzies Family may attack only while the cartel is loaded, not Defeated, and its Defeat
    /// Cartel quest is not completed. For example, a save whose cartel status is Defeated gives false.
    /// The quest is looked up again whenever the cartel instance changes, as after a save switch.
    /// </summary>
    internal static bool BenziesAllowedByStory
    {
        get
        {
            var cartel = NetworkSingleton<Cartel>.Instance;
            if (cartel == null)
            { storyCartel = IntPtr.Zero; storyQuest = null; }
            else if (cartel.Pointer != storyCartel)
            {
                storyCartel = cartel.Pointer;
                storyQuest = UnityEngine.Object.FindObjectsOfType<Quest_DefeatCartel>(true).FirstOrDefault();
            }
            return GangPolicy.BenziesAvailable(cartel != null, cartel != null && cartel.Status == ECartelStatus.Defeated,
                storyQuest != null && storyQuest.State == EQuestState.Completed);
        }
    }

    /// <summary>
    /// Harmony prefix on CartelGoon.Despawn and Despawn_Client. When the game itself despawns a gunman
    /// still on loan, the loan ends and its settings are put back; the despawn always goes ahead.
    /// </summary>
    private static void BeforeNativeDespawn(CartelGoon __instance)
    {
        if (__instance != null && owned.Remove(__instance.Pointer, out var goon))
            goon.OnNativeDespawn();
    }
}
