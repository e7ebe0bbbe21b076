// Stand-in for the game's hired dealers, the cartel with its pool of gunmen, and its story quest; not
// the game's code. Pooled gunmen are spawned NPCs kept inactive until the pool lends them out; a
// gunman keeps whatever health it had when it went back.
using System.Runtime.CompilerServices;
using Il2CppFishNet.Connection;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.NPCs;
using UnityEngine;

namespace Il2CppScheduleOne.Economy
{
    /// <summary>
    /// Imitates the game's dealer, cartel and quest types. SpawnGoon moves the front gunman of
    /// unspawnedGoons to spawnedGoons and records its pool, and Despawn hands it back through
    /// Return, which never lists it twice. ConfigureGoonSettings relies on that recorded pool and
    /// wraps the index: ClothingIndex 5 with three outfits picks outfits[2], and no outfits gives
    /// an empty string.
    /// </summary>
    public sealed class Dealer : NPC
    {
        public static readonly Il2CppSystem.Collections.Generic.List<Dealer> AllPlayerDealers = new();
        public bool IsRecruited;
        public float Cash;
        public Il2CppReferenceArray<ItemSlot> overflowSlots;

        public Il2CppSystem.Collections.Generic.List<ItemSlot> ItemSlots => Inventory?.ItemSlots;

        /// <summary>The inventory slots followed by the overflow slots.</summary>
        public Il2CppSystem.Collections.Generic.List<ItemSlot> GetAllSlots()
        {
            var slots = new Il2CppSystem.Collections.Generic.List<ItemSlot>();
            if (Inventory != null) slots.AddRange(Inventory.ItemSlots);
            if (overflowSlots != null) slots.AddRange(overflowSlots);
            return slots;
        }

        public void RpcLogic___SetCash_431000436(float cash)
        {
            Cash = cash;
            HasChanged = true;
        }
    }
}

namespace Il2CppScheduleOne.Cartel
{
    public enum ECartelStatus
    {
        Unknown,
        Truced,
        Hostile,
        Defeated,
    }

    public sealed class Cartel : DevUtilities.NetworkSingleton<Cartel>
    {
        public CartelGoonPool GoonPool;

        public ECartelStatus Status { get; private set; }

        public void SetStatus(NetworkConnection conn, ECartelStatus newStatus, bool resetStatusChangeTimer) => Status = newStatus;
    }

    public sealed class GoonAppearance : Il2CppSystem.Object
    {
        public bool IsMale;
        public int ClothingIndex;
    }

    public sealed class CartelGoonPool : MonoBehaviour
    {
        public readonly Il2CppSystem.Collections.Generic.List<CartelGoon> unspawnedGoons = new();
        public readonly Il2CppSystem.Collections.Generic.List<CartelGoon> spawnedGoons = new();
        public Il2CppReferenceArray<string> _maleOutfits;
        public Il2CppReferenceArray<string> _femaleOutfits;

        public int UnspawnedGoonCount => unspawnedGoons.Count;

        /// <summary>Lends out the first pooled gunman, active at the position; null when none is left.</summary>
        public CartelGoon SpawnGoon(Vector3 position)
        {
            if (unspawnedGoons.Count == 0) return null;
            var goon = unspawnedGoons[0];
            unspawnedGoons.RemoveAt(0);
            spawnedGoons.Add(goon);
            goon.Spawned(this, position);
            return goon;
        }

        public GoonAppearance GetRandomAppearance() => new() { IsMale = UnityEngine.Random.value < 0.5f };

        internal void Return(CartelGoon goon)
        {
            spawnedGoons.Remove(goon);
            if (!unspawnedGoons.Contains(goon)) unspawnedGoons.Add(goon);
        }
    }

    public sealed class CartelGoon : NPC
    {
        [NonSerialized] private CartelGoonPool pool;
        private readonly List<CartelGoon> mates = new();

        public bool IsGoonSpawned { get; private set; }

        public string Outfit { get; private set; } = "";

        internal void Spawned(CartelGoonPool owner, Vector3 position)
        {
            pool = owner;
            IsGoonSpawned = true;
            Movement?.Warp(position);
            Avatar?.gameObject.SetActive(true);
            SetActive(true);
        }

        /// <summary>Back to the pool: combat stopped, hidden and inactive; Despawn_Client hides it for clients.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Despawn()
        {
            if (!IsGoonSpawned) return;
            IsGoonSpawned = false;
            Behaviour?.CombatBehaviour?.Disable_Networked(null);
            Deactivate();
            pool?.Return(this);
            Despawn_Client();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Despawn_Client() => Avatar?.gameObject.SetActive(false);

        public void ConfigureGoonSettings(NetworkConnection conn, GoonAppearance appearance)
        {
            var outfits = appearance.IsMale ? pool?._maleOutfits : pool?._femaleOutfits;
            Outfit = outfits != null && outfits.Length > 0 ? outfits[appearance.ClothingIndex % outfits.Length] : "";
        }

        public void AddGoonMate(CartelGoon mate)
        {
            if (!mates.Contains(mate)) mates.Add(mate);
        }

        public void RemoveGoonMate(CartelGoon mate) => mates.Remove(mate);
    }
}

namespace Il2CppScheduleOne.Quests
{
    public enum EQuestState
    {
        Inactive,
        Active,
        Completed,
        Failed,
    }

    public class Quest : MonoBehaviour
    {
        public EQuestState State { get; set; }
    }

    public sealed class Quest_DefeatCartel : Quest
    {
    }
}
