// Stand-in for the game's properties, workers, placed equipment, stations, storage and vehicles; not
// the game's code. A property's bounds are a box of BoundsSize centred on the property. Stations hold
// at most one batch; ending a batch empties the station.
using Il2CppFishNet.Connection;
using Il2CppFishNet.Object;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.NPCs;
using UnityEngine;

namespace Il2CppScheduleOne.Property
{
    /// <summary>
    /// Imitates the game's property, worker and equipment types, with static lists of properties,
    /// owned properties and owned businesses. DoBoundsContainPoint counts the box's faces as
    /// inside: a property at the origin with BoundsSize (10, 4, 10) contains (5, 2, -5) but not
    /// (5.1, 0, 0). SendFire removes the worker from its property's Employees before clearing
    /// AssignedProperty. Each station or bed drops its batch, crop or colony through its own
    /// method, and crop and colony objects are destroyed.
    /// </summary>
    public class Property : MonoBehaviour
    {
        public static readonly Il2CppSystem.Collections.Generic.List<Property> Properties = new();
        public static readonly Il2CppSystem.Collections.Generic.List<Property> OwnedProperties = new();
        public string PropertyName = "";
        public string PropertyCode = "";
        public bool IsOwned;
        public bool HasChanged;
        public Vector3 BoundsSize;
        public Transform Container;
        public Transform SpawnPoint;
        public Transform NPCSpawnPoint;
        public readonly Il2CppSystem.Collections.Generic.List<Employees.Employee> Employees = new();
        public readonly Il2CppSystem.Collections.Generic.List<EntityFramework.BuildableItem> BuildableItems = new();

        public bool DoBoundsContainPoint(Vector3 point)
        {
            var offset = point - transform.position;
            return Math.Abs(offset.x) <= BoundsSize.x / 2f && Math.Abs(offset.y) <= BoundsSize.y / 2f && Math.Abs(offset.z) <= BoundsSize.z / 2f;
        }
    }

    public sealed class Business : Property
    {
        public static readonly Il2CppSystem.Collections.Generic.List<Business> OwnedBusinesses = new();
    }
}

namespace Il2CppScheduleOne.Employees
{
    public sealed class Employee : NPC
    {
        public Property.Property AssignedProperty;
        public bool Fired;

        /// <summary>The worker leaves: unassigned, off the property's list and inactive.</summary>
        public void SendFire()
        {
            Fired = true;
            AssignedProperty?.Employees.Remove(this);
            AssignedProperty = null;
            Deactivate();
        }
    }
}

namespace Il2CppScheduleOne.EntityFramework
{
    public class BuildableItem : NetworkBehaviour
    {
        public Property.Property ParentProperty;
        public bool IsDestroyed;
        public bool HasChanged;
    }
}

namespace Il2CppScheduleOne.Storage
{
    public sealed class PlaceableStorageEntity : EntityFramework.BuildableItem, IItemSlotOwner
    {
        public Il2CppSystem.Collections.Generic.List<ItemSlot> ItemSlots { get; } = new();
    }

    public sealed class StorageEntity : SlotHolder
    {
    }
}

namespace Il2CppScheduleOne.ObjectScripts
{
    using Il2CppScheduleOne.EntityFramework;
    using Il2CppScheduleOne.Growing;

    public sealed class Pot : BuildableItem
    {
        public Plant Plant;

        /// <summary>Removes the crop from the pot.</summary>
        public void OnPlantFullyHarvested()
        {
            if (Plant != null) UnityEngine.Object.Destroy(Plant.gameObject);
            Plant = null;
        }
    }

    public sealed class MushroomBed : BuildableItem
    {
        public ShroomColony CurrentColony;

        public void OnColonyFullyHarvested()
        {
            if (CurrentColony != null) UnityEngine.Object.Destroy(CurrentColony.gameObject);
            CurrentColony = null;
        }
    }

    public sealed class ItemQuantity : Il2CppSystem.Object
    {
        public ItemDefinition Item;
        public int Quantity = 1;
    }

    public sealed class StationRecipe : Il2CppSystem.Object
    {
        public ItemQuantity Product;
    }

    public sealed class ChemistryCookOperation : Il2CppSystem.Object
    {
        public StationRecipe Recipe;
    }

    public sealed class ChemistryStation : BuildableItem
    {
        public ChemistryCookOperation CurrentCookOperation;

        public void ResetStation() => CurrentCookOperation = null;
    }

    public sealed class OvenCookOperation : Il2CppSystem.Object
    {
        public ItemDefinition Ingredient;
        public ItemDefinition Product;
    }

    public sealed class LabOven : BuildableItem
    {
        public OvenCookOperation CurrentOperation { get; private set; }

        public void SetCookOperation(NetworkConnection conn, OvenCookOperation operation, bool playButtonPress) => CurrentOperation = operation;
    }

    public sealed class MixOperation : Il2CppSystem.Object
    {
        public string ProductID = "";
    }

    public sealed class MixingStation : BuildableItem
    {
        public MixOperation CurrentMixOperation { get; private set; }

        public void SetMixOperation(NetworkConnection conn, MixOperation operation, int outputQuantity) => CurrentMixOperation = operation;
    }

    public sealed class Cauldron : BuildableItem
    {
        public ItemDefinition CocaineBaseDefinition;
        public bool isCooking;
        public int RemainingCookTime;

        public void FinishCookOperation()
        {
            isCooking = false;
            RemainingCookTime = 0;
        }
    }

    public sealed class DryingOperation : Il2CppSystem.Object
    {
        public string ItemID = "";
    }

    public sealed class DryingRack : BuildableItem
    {
        public readonly Il2CppSystem.Collections.Generic.List<DryingOperation> DryingOperations = new();

        public void RemoveOperation(int index) => DryingOperations.RemoveAt(index);
    }
}

namespace Il2CppScheduleOne.Vehicles
{
    public sealed class LandVehicle : NetworkBehaviour
    {
        public bool IsPlayerOwned;
        public bool HasChanged;
        public Storage.StorageEntity Storage;
    }
}
