/*
 * Seize strips a raided property of contraband and workers, running each step through
 * SeizureReport.Attempt so that a thrown exception is counted and logged while later steps still
 * run. It first snapshots the assigned employees and the property's own buildables. For each
 * worker it then clears carried illegal stock and dismisses them. It ends crops and batches on all
 * buildables before clearing their inventories, then sweeps built-in storage, in-bounds player
 * vehicles, the local player's slots and loose pickups. One set of native pointers, shared by the
 * inventory sweeps, keeps a slot owner from being processed twice.
 */
using System;
using System.Collections.Generic;
using Il2CppFishNet.Connection;
using MelonLoader;
using UnityEngine;
using UnityEngine.SceneManagement;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Employees;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.Growing;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.PlayerTasks;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Property;
using Il2CppScheduleOne.Vehicles;

namespace ScheduleIDifficultyOverhaul;

/// <summary>
/// Transfers confirmed contraband and dismisses present workers at a cleared
/// property. The worker and equipment lists are copied before mutation;
/// individual action failures are isolated.
/// </summary>
internal static class RaidConfiscation
{
    internal static SeizureReport Seize(Property property)
    {
        SeizureReport report = new();
        // When the caller is not the authority, the property is null, unowned, a Business or in an
        // invalid scene, the report comes back with every counter at zero and nothing is touched.
        if (!GameWorld.IsAuthority || property == null ||
            !RaidPolicy.CanTargetProperty(property.IsOwned, property.TryCast<Business>() != null,
                property.gameObject.scene.IsValid()))
        {
            return report;
        }

        report.Attempt("cancel property task", () =>
        {
            // Only the local player's active task is cancelled, and only when that player is
            // linked to this property or stands inside its bounds.
            if (Player.Local != null && (SameProperty(Player.Local.CurrentProperty, property) ||
                    property.DoBoundsContainPoint(Player.Local.transform.position)) &&
                TaskManager.Instance != null && TaskManager.Instance.IsTaskActive)
            {
                TaskManager.Instance.CurrentTask?.CancelTask();
            }
        });

        // Later loops walk these copies, not the live property collections, while workers are
        // fired and objects are changed.
        List<Employee> employees = new();
        List<BuildableItem> buildables = new();
        report.Attempt("enumerate workers", () =>
        {
            if (property.Employees == null)
            {
                return;
            }
            for (int i = 0; i < property.Employees.Count; i++)
            {
                Employee employee = property.Employees[i];
                // Employees listed on the property but assigned elsewhere are left out, so they
                // keep their stock and job.
                if (employee != null && SameProperty(employee.AssignedProperty, property))
                {
                    employees.Add(employee);
                }
            }
        });
        report.Attempt("enumerate property equipment", () =>
        {
            if (property.BuildableItems == null)
            {
                return;
            }
            for (int i = 0; i < property.BuildableItems.Count; i++)
            {
                BuildableItem buildable = property.BuildableItems[i];
                if (buildable != null && !buildable.IsDestroyed &&
                    SameProperty(buildable.ParentProperty, property))
                {
                    buildables.Add(buildable);
                }
            }
        });

        // Shared by every SeizeOwner call below, so an owner reached as a buildable, a child
        // component, a container component or vehicle storage is emptied and counted once.
        HashSet<nint> owners = new();
        foreach (Employee employee in employees)
        {
            // Stock is taken before dismissal, in separate attempts, so a failed seizure does not
            // block the firing and vice versa.
            report.Attempt("seize carried stock from " + employee.name, () =>
                SeizeOwner(employee.Inventory?.TryCast<IItemSlotOwner>(), owners, report));
            report.Attempt("remove worker " + employee.name, () =>
            {
                // Assignment is checked again because stock seizure ran in between; a worker no
                // longer assigned here is neither fired nor counted.
                if (!GameWorld.IsAuthority || !SameProperty(employee.AssignedProperty, property))
                {
                    return;
                }
                employee.SendFire();
                // Success means the worker is either marked fired or no longer assigned here;
                // otherwise the throw makes Attempt record a failure and Workers stays unchanged.
                if (!employee.Fired && SameProperty(employee.AssignedProperty, property))
                {
                    throw new InvalidOperationException("Native worker dismissal did not apply.");
                }
                report.Workers++;
            });
        }

        // Crops and batches are ended on all buildables in this pass before any inventory is
        // inspected in the next pass.
        foreach (BuildableItem buildable in buildables)
        {
            report.Attempt("seize crops/batches in " + buildable.name, () =>
            {
                CancelIllegalProcesses(buildable, report);
                buildable.HasChanged = true;
            });
        }
        foreach (BuildableItem buildable in buildables)
        {
            report.Attempt("inspect inventory in " + buildable.name, () =>
            {
                SeizeOwner(buildable.TryCast<IItemSlotOwner>(), owners, report);
                // Includes inactive children; owners already in the shared set are skipped inside
                // SeizeOwner.
                foreach (MonoBehaviour component in buildable.GetComponentsInChildren<MonoBehaviour>(true))
                {
                    SeizeOwner(component?.TryCast<IItemSlotOwner>(), owners, report);
                }
            });
        }
        report.Attempt("inspect built-in property storage", () =>
        {
            if (property.Container == null)
            {
                return;
            }
            foreach (MonoBehaviour component in property.Container.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (component == null)
                {
                    continue;
                }
                // Components nested under another property's buildable are skipped; components not
                // under any buildable are inspected.
                BuildableItem owner = component.GetComponentInParent<BuildableItem>();
                if (owner == null || SameProperty(owner.ParentProperty, property))
                {
                    SeizeOwner(component.TryCast<IItemSlotOwner>(), owners, report);
                }
            }
        });
        report.Attempt("inspect parked vehicle stock", () =>
        {
            // Inactive vehicles are scanned too, and each vehicle gets its own attempt so one
            // failing vehicle does not stop the rest.
            foreach (LandVehicle vehicle in UnityEngine.Object.FindObjectsOfType<LandVehicle>(true))
            {
                report.Attempt("seize parked vehicle inventory", () =>
                {
                    // Only player-owned vehicles in a valid scene whose position lies inside the
                    // property bounds are emptied.
                    if (vehicle == null || !vehicle.IsPlayerOwned ||
                        !vehicle.gameObject.scene.IsValid() ||
                        !property.DoBoundsContainPoint(vehicle.transform.position))
                    {
                        return;
                    }
                    SeizeOwner(vehicle.Storage?.TryCast<IItemSlotOwner>(), owners, report);
                    vehicle.HasChanged = true;
                });
            }
        });
        report.Attempt("seize local player's carried property stock", () =>
            SeizePlayer(property, report));
        report.Attempt("seize loose property stock", () =>
            SeizeLoosePickups(property, report));

        // Set even when nothing was seized or some steps failed.
        property.HasChanged = true;
        MelonLogger.Msg($"Raid seizure at {property.PropertyName}: " +
            $"workers={report.Workers}, units={report.ItemUnits}, crops={report.Growables}, " +
            $"batches={report.Processes}, failures={report.Failures}.");
        return report;
    }

    /// <summary>
    /// Empties illegal items from the local player's inventory when that player is linked to the
    /// property or within its bounds. It uses its own pointer set so the discard slot, if also
    /// returned by GetAllInventorySlots, is handled once.
    /// </summary>
    private static void SeizePlayer(Property property, SeizureReport report)
    {
        Player player = Player.Local;
        PlayerInventory inventory = PlayerSingleton<PlayerInventory>.Instance;
        if (player == null || inventory == null ||
            (!SameProperty(player.CurrentProperty, property) &&
             !property.DoBoundsContainPoint(player.transform.position)))
        {
            return;
        }

        var slots = inventory.GetAllInventorySlots();
        HashSet<nint> seen = new();
        if (slots != null)
        {
            for (int i = 0; i < slots.Count; i++)
            {
                Enqueue(slots[i]);
            }
        }
        Enqueue(inventory.discardSlot);
        // Runs after every slot has been handled, including any that failed.
        inventory.UpdateInventoryVariables();
        inventory.Reequip();

        // Each slot is processed at once when passed in; there is no deferred queue.
        void Enqueue(ItemSlot slot)
        {
            if (slot == null || !seen.Add(slot.Pointer))
            {
                return;
            }
            report.Attempt("seize local player slot", () =>
            {
                ItemInstance item = slot.ItemInstance;
                if (item == null || !IsIllegal(item))
                {
                    return;
                }
                // A negative quantity is counted as zero, e.g. Quantity -3 adds 0 to ItemUnits.
                int quantity = Math.Max(0, item.Quantity);
                slot.ClearStoredInstance(false);
                // Units are only added once the slot is confirmed empty; a slot that still holds
                // the item is recorded as a failure.
                if (slot.ItemInstance != null)
                {
                    throw new InvalidOperationException("Local inventory slot did not clear.");
                }
                report.ItemUnits += quantity;
            });
        }
    }

    /// <summary>
    /// Destroys illegal pickups, including inactive ones, that lie inside the property bounds in a
    /// valid scene and do not sit under another property's buildable.
    /// </summary>
    private static void SeizeLoosePickups(Property property, SeizureReport report)
    {
        bool OnProperty(Component component)
        {
            if (component == null || !component.gameObject.scene.IsValid() ||
                !property.DoBoundsContainPoint(component.transform.position))
            {
                return false;
            }
            BuildableItem owner = component.GetComponentInParent<BuildableItem>();
            return owner == null || SameProperty(owner.ParentProperty, property);
        }
        foreach (NetworkedItemPickup pickup in UnityEngine.Object.FindObjectsOfType<NetworkedItemPickup>(true))
        {
            report.Attempt("seize networked loose pickup", () =>
            {
                if (!OnProperty(pickup) || !IsIllegalDefinition(pickup.ItemToGive))
                {
                    return;
                }
                pickup.Destroy();
                // Each destroyed pickup counts as one unit, whatever its item stack would hold.
                report.ItemUnits++;
            });
        }
        foreach (ItemPickup pickup in UnityEngine.Object.FindObjectsOfType<ItemPickup>(true))
        {
            report.Attempt("seize loose pickup", () =>
            {
                if (!OnProperty(pickup) || !IsIllegalDefinition(pickup.ItemToGive))
                {
                    return;
                }
                pickup.Destroy();
                report.ItemUnits++;
            });
        }
    }

    /// <summary>
    /// Empties illegal items from one slot owner. A null owner or one already in the set is
    /// skipped. The pointer is added before ItemSlots is checked, so an owner with no slots is
    /// still marked as seen.
    /// </summary>
    private static void SeizeOwner(IItemSlotOwner owner,
        HashSet<nint> seen, SeizureReport report)
    {
        if (owner == null || !seen.Add(owner.Pointer) || owner.ItemSlots == null)
        {
            return;
        }
        var slots = owner.ItemSlots;
        for (int i = 0; i < slots.Count; i++)
        {
            // The lambda captures this per-iteration copy of the slot index.
            int index = i;
            report.Attempt($"seize inventory slot {index}", () =>
            {
                // Authority is checked per slot, so slots reached after authority is lost are left
                // alone.
                if (!GameWorld.IsAuthority)
                {
                    return;
                }
                ItemSlot slot = slots[index];
                ItemInstance item = slot?.ItemInstance;
                if (item == null || !IsIllegal(item))
                {
                    return;
                }
                int quantity = Math.Max(0, item.Quantity);
                // Units count only after the slot reads empty; otherwise the throw names the item
                // ID and Attempt records one failure for this slot.
                owner.SetStoredInstance(null, index, null);
                if (slot.ItemInstance != null)
                {
                    throw new InvalidOperationException("Native slot removal left " +
                        item.ID + " in place.");
                }
                report.ItemUnits += quantity;
            });
        }
    }

    /// <summary>
    /// Any product instance counts as illegal without looking at its definition; other items fall
    /// back to the definition check. Callers pass a non-null item.
    /// </summary>
    internal static bool IsIllegal(ItemInstance item)
    {
        if (item.TryCast<ProductItemInstance>() != null)
        {
            return true;
        }
        return IsIllegalDefinition(item.Definition);
    }

    /// <summary>
    /// A null definition is never illegal. The first matching type in the fixed order below picks
    /// the ContrabandKind, and anything else is Standard. The kind, legal status and category as
    /// integers, and the ID, go to ContrabandPolicy.ShouldSeize.
    /// </summary>
    private static bool IsIllegalDefinition(ItemDefinition definition)
    {
        if (definition == null)
        {
            return false;
        }
        ContrabandKind kind;
        if (definition.TryCast<ProductDefinition>() != null)
        {
            kind = ContrabandKind.Product;
        }
        else if (definition.TryCast<SeedDefinition>() != null)
        {
            kind = ContrabandKind.Seed;
        }
        else if (definition.TryCast<ShroomSpawnDefinition>() != null)
        {
            kind = ContrabandKind.FunguiSpawn;
        }
        else if (definition.TryCast<SporeSyringeDefinition>() != null)
        {
            kind = ContrabandKind.SporeSyringe;
        }
        else if (definition.TryCast<LiquidMethDefinition>() != null)
        {
            kind = ContrabandKind.LiquidMeth;
        }
        else
        {
            kind = ContrabandKind.Standard;
        }
        return ContrabandPolicy.ShouldSeize(kind, (int)definition.legalStatus,
            (int)definition.Category, definition.ID);
    }

    /// <summary>
    /// An empty or unknown ID counts as legal without calling GetItem.
    /// </summary>
    private static bool IsIllegalId(string id) =>
        !string.IsNullOrEmpty(id) && Il2CppScheduleOne.Registry.ItemExists(id) &&
        IsIllegalDefinition(Il2CppScheduleOne.Registry.GetItem(id));

    /// <summary>
    /// Pots and mushroom beds are cleared whatever they grow; station batches are cancelled only
    /// when their recipe, ingredient or product is illegal. Each step makes one native call, tries
    /// a fallback when needed and checks the result, throwing on failure. Because Seize runs this
    /// whole method in one attempt, a throw skips the steps after it for that buildable, except
    /// drying batches, which each have their own attempt.
    /// </summary>
    private static void CancelIllegalProcesses(BuildableItem buildable, SeizureReport report)
    {
        if (!GameWorld.IsAuthority)
        {
            return;
        }
        Pot pot = buildable.TryCast<Pot>();
        if (pot != null && pot.Plant != null)
        {
            // The plant's own harvest runs first; the pot handler runs only if the plant is still
            // attached.
            pot.Plant.OnFullyHarvested();
            if (pot.Plant != null)
            {
                pot.OnPlantFullyHarvested();
            }
            if (pot.Plant != null)
            {
                throw new InvalidOperationException("Plant cleanup left an active crop.");
            }
            report.Growables++;
        }
        MushroomBed bed = buildable.TryCast<MushroomBed>();
        if (bed != null && bed.CurrentColony != null)
        {
            bed.CurrentColony.SetFullyHarvested();
            if (bed.CurrentColony != null)
            {
                bed.OnColonyFullyHarvested();
            }
            if (bed.CurrentColony != null)
            {
                throw new InvalidOperationException("Colony cleanup left an active crop.");
            }
            report.Growables++;
        }
        ChemistryStation chemistry = buildable.TryCast<ChemistryStation>();
        if (chemistry?.CurrentCookOperation != null &&
            IsIllegalDefinition(chemistry.CurrentCookOperation.Recipe?.Product?.Item))
        {
            // The operation is cleared before ResetStation, and the check afterwards confirms it
            // stayed cleared.
            chemistry.CurrentCookOperation = null;
            chemistry.ResetStation();
            if (chemistry.CurrentCookOperation != null)
            {
                throw new InvalidOperationException("Chemistry batch was not cancelled.");
            }
            report.Processes++;
        }
        LabOven oven = buildable.TryCast<LabOven>();
        // Cancelled when either the ingredient or the product is illegal.
        if (oven?.CurrentOperation != null && (IsIllegalDefinition(oven.CurrentOperation.Ingredient) ||
            IsIllegalDefinition(oven.CurrentOperation.Product)))
        {
            oven.SetCookOperation(null, null, false);
            if (oven.CurrentOperation != null)
            {
                throw new InvalidOperationException("Oven batch was not cancelled.");
            }
            report.Processes++;
        }
        MixingStation mixer = buildable.TryCast<MixingStation>();
        // The mix is judged by its product ID through the item registry.
        if (mixer?.CurrentMixOperation != null && IsIllegalId(mixer.CurrentMixOperation.ProductID))
        {
            mixer.SetMixOperation(null, null, 0);
            if (mixer.CurrentMixOperation != null)
            {
                throw new InvalidOperationException("Mixing batch was not cancelled.");
            }
            report.Processes++;
        }
        Cauldron cauldron = buildable.TryCast<Cauldron>();
        if (cauldron != null && cauldron.isCooking &&
            IsIllegalDefinition(cauldron.CocaineBaseDefinition))
        {
            // Remaining time is zeroed before FinishCookOperation; success is judged only by
            // isCooking turning false.
            cauldron.RemainingCookTime = 0;
            cauldron.FinishCookOperation();
            if (cauldron.isCooking)
            {
                throw new InvalidOperationException("Cauldron batch was not stopped.");
            }
            report.Processes++;
        }
        DryingRack rack = buildable.TryCast<DryingRack>();
        if (rack?.DryingOperations != null)
        {
            // Walking backwards means removing index i leaves the lower indices still to visit
            // unchanged; e.g. with three batches, removing index 2 keeps indices 0 and 1 valid.
            for (int i = rack.DryingOperations.Count - 1; i >= 0; i--)
            {
                int index = i;
                report.Attempt($"seize drying batch {index}", () =>
                {
                    DryingOperation operation = rack.DryingOperations[index];
                    if (operation == null || !IsIllegalId(operation.ItemID))
                    {
                        return;
                    }
                    int count = rack.DryingOperations.Count;
                    rack.RemoveOperation(index);
                    // Success means the list got shorter, not that the specific batch is gone.
                    if (rack.DryingOperations.Count >= count)
                    {
                        throw new InvalidOperationException("Drying batch was not removed.");
                    }
                    report.Processes++;
                });
            }
        }
    }

    /// <summary>
    /// Compares native pointers; a null left side is never a match, and right must be non-null.
    /// </summary>
    private static bool SameProperty(Property left, Property right) =>
        left != null && left.Pointer == right.Pointer;
}

/// <summary>
/// Counters accumulate across every attempt, nested ones included; Failures can only grow through
/// Attempt.
/// </summary>
internal sealed class SeizureReport
{
    internal int Workers { get; set; }
    internal int ItemUnits { get; set; }
    internal int Growables { get; set; }
    internal int Processes { get; set; }
    internal int Failures { get; private set; }

    /// <summary>
    /// Runs the action synchronously. Any exception is swallowed, counted once and logged with its
    /// description, so an inner failure does not abort the enclosing attempt.
    /// </summary>
    internal void Attempt(string description, Action action)
    {
        try
        {
            action();
        }
        catch (Exception exception)
        {
            Failures++;
            MelonLogger.Warning("Raid action failed (" + description + "): " + exception.Message);
        }
    }
}
