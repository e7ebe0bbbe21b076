// Stand-in for the game's local player, crime data and inventory; not the game's code. Plain rule for
// sight: the player sees every point within minDistance, and points up to maxDistance that lie within
// 45 degrees of the direction the player faces; nothing blocks the view.
using Il2CppFishNet.Object;
using Il2CppScheduleOne.ItemFramework;
using UnityEngine;

namespace Il2CppScheduleOne.PlayerScripts
{
    public sealed class Player : NetworkBehaviour
    {
        public static Player Local { get; internal set; }
        public static readonly Il2CppSystem.Collections.Generic.List<Player> PlayerList = new();
        public string PlayerName = "Player";
        public PlayerCrimeData CrimeData;
        public bool IsSleeping;
        public bool IsArrested;
        public bool IsUnconscious;

        public bool PlayerLoaded { get; private set; }

        public bool IsCurrentlyTargetable => PlayerLoaded && !IsArrested && !IsUnconscious && !IsSleeping;

        /// <summary>The property whose bounds hold the player, business or not.</summary>
        public Property.Property CurrentProperty
        {
            get
            {
                foreach (var property in Property.Property.Properties)
                    if (property != null && property.DoBoundsContainPoint(transform.position)) return property;
                return null;
            }
        }

        public Property.Business CurrentBusiness => CurrentProperty?.TryCast<Property.Business>();

        public bool IsPointVisibleToPlayer(Vector3 point, float maxDistance, float minDistance)
        {
            var offset = point - transform.position;
            var distance = offset.magnitude;
            if (distance <= minDistance) return true;
            return distance <= maxDistance && Vector3.Dot(offset / distance, transform.forward) >= MathF.Cos(45f * Mathf.Deg2Rad);
        }

        internal protected override void OnStartServer()
        {
            if (!PlayerList.Contains(this)) PlayerList.Add(this);
        }

        /// <summary>The first player to start on this machine is its local player.</summary>
        internal protected override void OnStartClient()
        {
            Local ??= this;
            PlayerLoaded = true;
        }
    }

    public sealed class PlayerCrimeData : MonoBehaviour
    {
        public enum EPursuitLevel
        {
            None,
            Investigating,
            Arresting,
            NonLethal,
            Lethal,
        }

        public EPursuitLevel CurrentPursuitLevel { get; set; }

        public Vector3 LastKnownPosition { get; private set; }

        public void RecordLastKnownPosition(bool resetTimeSinceSighted) => LastKnownPosition = transform.position;
    }

    /// <summary>Eight hotbar slots and a discard slot; the equipped item follows the selected slot.</summary>
    public sealed class PlayerInventory : DevUtilities.PlayerSingleton<PlayerInventory>
    {
        private readonly List<ItemSlot> hotbar = new();
        public ItemSlot discardSlot = new();

        public int EquippedSlotIndex { get; set; }

        public ItemInstance EquippedItem { get; private set; }

        public int TotalItemCount { get; private set; }

        internal protected override void Awake()
        {
            base.Awake();
            for (var index = 0; index < 8; index++) hotbar.Add(new ItemSlot());
        }

        public Il2CppSystem.Collections.Generic.List<ItemSlot> GetAllInventorySlots() => new(hotbar) { discardSlot };

        public void UpdateInventoryVariables()
        {
            TotalItemCount = 0;
            foreach (var slot in hotbar) TotalItemCount += slot.ItemInstance?.Quantity ?? 0;
        }

        public void Reequip() => EquippedItem = hotbar[EquippedSlotIndex].ItemInstance;
    }
}
