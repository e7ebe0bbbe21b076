// Stand-in for the game's loading and saving; not the game's code. A save is a folder holding
// save.json (see Town.cs for its layout). StartGame loads it in one step: the Main scene is created,
// the host's server starts and the town is built and spawned from the file. ExitToMenu unloads it
// again. Save writes every registered saveable's state to Saveables.json in the save folder.
using System.Runtime.CompilerServices;
using System.Text.Json;
using Il2CppScheduleOne.DevUtilities;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Il2CppScheduleOne.Persistence
{
    /// <summary>
    /// Imitates the game's load and save managers. StartGame needs nothing loaded or loading and an
    /// existing NetworkManager. It steps LoadStatus through scene, save and player, and sets the
    /// loaded flags only after the town is built. ExitToMenu destroys every root object of the
    /// active scene before clearing registries and stopping the server. SaveManager keeps each
    /// saveable once, in registration order. Save parses every GetSaveString as JSON, so non-JSON
    /// text throws, and two saveables sharing a SaveFolderName leave only the later state.
    /// </summary>
    public interface ISaveable
    {
        IntPtr Pointer { get; }

        string SaveFolderName { get; }

        T TryCast<T>() where T : class;

        string GetSaveString();
    }

    public sealed class SaveInfo : Il2CppSystem.Object
    {
        public SaveInfo(string savePath) => SavePath = savePath;

        public string SavePath { get; }
    }

    public sealed class LoadManager : Singleton<LoadManager>
    {
        public const string SaveFileName = "save.json";

        public enum ELoadStatus
        {
            None,
            LoadingScene,
            LoadingSave,
            SpawningPlayer,
        }

        /// <summary>The live save slots found under the user's save folder when the game started.</summary>
        public static SaveInfo[] SaveGames { get; private set; } = Array.Empty<SaveInfo>();

        public bool IsLoading { get; private set; }
        public bool IsGameLoaded { get; private set; }
        public bool IsInGameScene { get; private set; }
        public ELoadStatus LoadStatus { get; private set; }
        public string LoadedGameFolderPath { get; private set; } = "";
        public SaveInfo ActiveSaveInfo { get; private set; }

        public string GetLoadStatusText() => LoadStatus switch
        {
            ELoadStatus.LoadingScene => "Loading world...",
            ELoadStatus.LoadingSave => "Loading save...",
            ELoadStatus.SpawningPlayer => "Spawning player...",
            _ => "",
        };

        /// <summary>False unless the folder exists and, when required, holds the save file.</summary>
        public static bool TryLoadSaveInfo(string saveFolderPath, int saveSlotIndex, out SaveInfo saveInfo, bool requireGameFile = false)
        {
            saveInfo = null;
            if (!Directory.Exists(saveFolderPath)) return false;
            if (requireGameFile && !File.Exists(Path.Combine(saveFolderPath, SaveFileName))) return false;
            saveInfo = new SaveInfo(Path.GetFullPath(saveFolderPath));
            return true;
        }

        internal static void FindSaveGames()
        {
            var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "AppData", "LocalLow", "TVGS", "Schedule I", "Saves");
            var found = new List<SaveInfo>();
            if (Directory.Exists(root))
                foreach (var folder in Directory.GetDirectories(root, "*", SearchOption.AllDirectories))
                    if (TryLoadSaveInfo(folder, found.Count + 1, out var info, true)) found.Add(info);
            SaveGames = found.ToArray();
        }

        public void StartGame(SaveInfo info, bool allowLoadStacking = false, bool allowSaveBackup = true)
        {
            if (IsLoading || (IsGameLoaded && !allowLoadStacking)) throw new InvalidOperationException("A game is already loaded or loading.");
            IsLoading = true;
            LoadStatus = ELoadStatus.LoadingScene;
            var scene = SceneManager.CreateScene("Main");
            SceneManager.SetActiveScene(scene);
            Il2CppFishNet.InstanceFinder.ServerManager.StartConnection();
            LoadStatus = ELoadStatus.LoadingSave;
            var data = Persistence.Datas.TownData.Read(Path.Combine(info.SavePath, SaveFileName));
            LoadStatus = ELoadStatus.SpawningPlayer;
            Persistence.Datas.Town.Build(data);
            LoadedGameFolderPath = info.SavePath;
            ActiveSaveInfo = info;
            IsInGameScene = IsGameLoaded = true;
            IsLoading = false;
            LoadStatus = ELoadStatus.None;
        }

        /// <summary>Unloads the game: the Main scene's objects and the game's registries go.</summary>
        public void ExitToMenu()
        {
            if (!IsGameLoaded) return;
            var main = SceneManager.GetActiveScene();
            foreach (var transform in UnityEngine.Object.FindObjectsOfType<Transform>(true))
                if (transform != null && transform.parent == null && transform.gameObject.scene.handle == main.handle)
                    UnityEngine.Object.DestroyImmediate(transform.gameObject);
            Persistence.Datas.Town.ClearRegistries();
            Il2CppFishNet.InstanceFinder.ServerManager.StopConnection();
            SceneManager.SetActiveScene(Game.MenuScene);
            IsInGameScene = IsGameLoaded = false;
            LoadedGameFolderPath = "";
            ActiveSaveInfo = null;
        }
    }

    public sealed class SaveManager : Singleton<SaveManager>
    {
        public readonly Il2CppSystem.Collections.Generic.List<ISaveable> Saveables = new();
        public readonly Il2CppSystem.Collections.Generic.List<ISaveable> CompletedSaveables = new();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RegisterSaveable(ISaveable saveable)
        {
            if (saveable != null && !Saveables.Contains(saveable)) Saveables.Add(saveable);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Save() => Save(LoadManager.Instance.LoadedGameFolderPath);

        /// <summary>Writes {"NPCs/id": state, ...} for every registered saveable to Saveables.json.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Save(string saveFolderPath)
        {
            CompletedSaveables.Clear();
            var states = new Dictionary<string, JsonElement>();
            foreach (var saveable in Saveables)
            {
                states[saveable.SaveFolderName] = JsonDocument.Parse(saveable.GetSaveString()).RootElement.Clone();
                CompletedSaveables.Add(saveable);
            }
            File.WriteAllText(Path.Combine(saveFolderPath, "Saveables.json"), JsonSerializer.Serialize(states, new JsonSerializerOptions { WriteIndented = true }));
        }
    }
}
