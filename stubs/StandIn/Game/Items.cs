// Stand-in for the game's item framework: definitions, instances, slots, slot owners and pickups;
// not the game's code. A slot really stores and clears its item. A removal-locked slot refuses to
// change until it is unlocked.
using Il2CppFishNet.Connection;
using UnityEngine;

namespace Il2CppScheduleOne.ItemFramework
{
    public enum ELegalStatus
    {
        Legal,
        ControlledSubstance,
        LowSeverityDrug,
        ModerateSeverityDrug,
        HighSeverityDrug,
    }

    /// <summary>Numbered as the raid rules expect: Product 0, Growing 2 and Ingredient 9 can be contraband.</summary>
    public enum EItemCategory
    {
        Product = 0, Packaging = 1, Growing = 2, Tools = 3, Furniture = 4, Lighting = 5,
        Cash = 6, Consumable = 7, Equipment = 8, Ingredient = 9, Decoration = 10, Clothing = 11,
    }

    public class ItemDefinition : ScriptableObject
    {
        public string ID = "";
        public ELegalStatus legalStatus;
        public EItemCategory Category;

        public virtual ItemInstance GetDefaultInstance(int quantity = 1) => new(this, quantity);
    }

    public class ItemInstance : Il2CppSystem.Object
    {
        public ItemInstance(ItemDefinition definition, int quantity) { Definition = definition; Quantity = quantity; }

        public ItemDefinition Definition { get; }

        public string ID => Definition?.ID ?? "";

        public int Quantity { get; set; }
    }

    public sealed class CashDefinition : ItemDefinition
    {
        public override ItemInstance GetDefaultInstance(int quantity = 1) => new CashInstance(this, quantity);
    }

    public sealed class CashInstance : ItemInstance
    {
        public CashInstance(ItemDefinition definition, int quantity) : base(definition, quantity) { }

        public float Balance { get; private set; }

        public void SetBalance(float newBalance, bool network = true) => Balance = newBalance;
    }

    public sealed class ItemSlot : Il2CppSystem.Object
    {
        public ItemInstance ItemInstance { get; private set; }

        public bool IsRemovalLocked { get; private set; }

        public void SetIsRemovalLocked(bool locked) => IsRemovalLocked = locked;

        public void SetStoredItem(ItemInstance instance, bool network = true)
        {
            if (!IsRemovalLocked) ItemInstance = instance;
        }

        public void ClearStoredInstance(bool _internal = false)
        {
            if (!IsRemovalLocked) ItemInstance = null;
        }
    }

    /// <summary>Anything that holds item slots; the owner-level call stores into or clears one slot.</summary>
    public interface IItemSlotOwner
    {
        IntPtr Pointer { get; }

        Il2CppSystem.Collections.Generic.List<ItemSlot> ItemSlots { get; }

        void SetStoredInstance(NetworkConnection conn, int itemSlotIndex, ItemInstance instance)
        {
            if (instance == null) ItemSlots[itemSlotIndex].ClearStoredInstance();
            else ItemSlots[itemSlotIndex].SetStoredItem(instance);
        }
    }

    /// <summary>Loose stock lying in the world; taking or destroying it removes the object.</summary>
    public class ItemPickup : MonoBehaviour
    {
        public ItemDefinition ItemToGive;

        public void Destroy() => UnityEngine.Object.Destroy(gameObject);
    }

    public sealed class NetworkedItemPickup : MonoBehaviour
    {
        public ItemDefinition ItemToGive;

        public void Destroy() => UnityEngine.Object.Destroy(gameObject);
    }

    /// <summary>A fixed number of slots made on creation.</summary>
    public class SlotHolder : MonoBehaviour, IItemSlotOwner
    {
        public Il2CppSystem.Collections.Generic.List<ItemSlot> ItemSlots { get; private set; } = new();

        internal void CreateSlots(int count)
        {
            for (var index = 0; index < count; index++) ItemSlots.Add(new ItemSlot());
        }
    }
}

namespace Il2CppScheduleOne.Product
{
    using Il2CppScheduleOne.ItemFramework;

    public sealed class ProductDefinition : ItemDefinition
    {
        public override ItemInstance GetDefaultInstance(int quantity = 1) => new ProductItemInstance(this, quantity);
    }

    public sealed class ProductItemInstance : ItemInstance
    {
        public ProductItemInstance(ItemDefinition definition, int quantity) : base(definition, quantity) { }
    }

    public sealed class LiquidMethDefinition : ItemDefinition
    {
    }
}

namespace Il2CppScheduleOne.Growing
{
    using Il2CppScheduleOne.ItemFramework;

    public sealed class SeedDefinition : ItemDefinition
    {
    }

    public sealed class ShroomSpawnDefinition : ItemDefinition
    {
    }

    public sealed class SporeSyringeDefinition : ItemDefinition
    {
    }

    /// <summary>A crop in a pot; harvesting it fully empties the pot.</summary>
    public sealed class Plant : MonoBehaviour
    {
        public ObjectScripts.Pot Pot;
        public SeedDefinition Seed;

        public void OnFullyHarvested() => Pot?.OnPlantFullyHarvested();
    }

    public sealed class ShroomColony : MonoBehaviour
    {
        public ObjectScripts.MushroomBed Bed;

        public void SetFullyHarvested() => Bed?.OnColonyFullyHarvested();
    }
}
