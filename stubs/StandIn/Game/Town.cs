// Stand-in for the game executable's start and for the world a save holds; not the game's code.
// Game.Boot opens the menu with the managers that live across loads. Town.Build turns a save.json
// into the town: items, gun models, the player, properties with their workers and equipment, police
// stations, patrol routes and officers, hired dealers, civilians and the cartel. Vectors are [x, y, z]
// in metres on the ground plane y = 0; yaw is in degrees, 0 facing +z.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Il2Cpp;
using Il2CppFishNet.Managing;
using Il2CppFishNet.Object;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.AvatarFramework;
using Il2CppScheduleOne.AvatarFramework.Animation;
using Il2CppScheduleOne.AvatarFramework.Equipping;
using Il2CppScheduleOne.Cartel;
using Il2CppScheduleOne.Combat;
using Il2CppScheduleOne.Core.Avatar;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.Employees;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.Growing;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Levelling;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.NPCs.Behaviour;
using Il2CppScheduleOne.NPCs.Framework;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.PlayerTasks;
using Il2CppScheduleOne.Police;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Quests;
using Il2CppScheduleOne.Storage;
using Il2CppScheduleOne.UI;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;

namespace Il2CppScheduleOne
{
    public static class Game
    {
        public static Scene MenuScene { get; private set; }

        /// <summary>Opens the menu once: its scene and the managers that outlive every load.</summary>
        public static void Boot()
        {
            if (Persistence.LoadManager.Instance != null) return;
            MenuScene = SceneManager.CreateScene("Menu");
            SceneManager.SetActiveScene(MenuScene);
            var managers = new GameObject("Managers");
            managers.AddComponent<NetworkManager>();
            managers.AddComponent<Persistence.LoadManager>();
            managers.AddComponent<Persistence.SaveManager>();
            managers.AddComponent<CoroutineService>();
            Persistence.LoadManager.FindSaveGames();
        }
    }
}

namespace Il2CppScheduleOne.Persistence.Datas
{
    public sealed class TownData
    {
        private static readonly JsonSerializerOptions options = new() { IncludeFields = true, PropertyNameCaseInsensitive = true };

        public PlayerData player = new();
        public ItemData[] items = [];
        public WeaponData[] weapons = [];
        public PropertyData[] properties = [];
        public StationData[] policeStations = [];
        public RouteData[] routes = [];
        public OfficerData[] officers = [];
        public PersonData[] dealers = [];
        public PersonData[] civilians = [];
        public CartelData cartel = new();

        public static TownData Read(string path) => JsonSerializer.Deserialize<TownData>(File.ReadAllText(path), options)
            ?? throw new InvalidDataException(path + " holds no save.");
    }

    public sealed class PlayerData { public string name = "Player"; public float[] position = [0, 0, 0]; public float yaw; public int rank; public int pursuit; }
    public sealed class ItemData { public string id = "", name = "", kind = "item"; public int legalStatus, category; }
    public sealed class WeaponData { public string path = ""; public float damage, range, cooldown, reload; public int magazine; }
    public sealed class StackData { public string id = ""; public int quantity = 1; }
    public sealed class PersonData { public string first = "", last = ""; public float[] position = [0, 0, 0]; public StackData[] items = []; public float cash; }
    public sealed class PotData { public float[] position = [0, 0, 0]; public string plant; }
    public sealed class ChemistryData { public float[] position = [0, 0, 0]; public string product; }
    public sealed class StorageData { public float[] position = [0, 0, 0]; public int slots = 4; public StackData[] items = []; }
    public sealed class StationData { public string name = ""; public float[] position = [0, 0, 0], door = [0, 0, 0]; }
    public sealed class RouteData { public string name = ""; public float[][] waypoints = []; }
    public sealed class OfficerData { public string first = "", last = ""; public float[] position = [0, 0, 0]; public int? route; }
    public sealed class CartelData { public string status = "Hostile"; public bool defeatQuestCompleted; public int goons; public float[] position = [0, 0, 0]; }

    public sealed class PropertyData
    {
        public string code = "", name = "";
        public bool owned, business;
        public float[] position = [0, 0, 0], size = [10, 6, 10], spawnPoint, npcSpawnPoint;
        public PersonData[] employees = [];
        public PotData[] pots = [];
        public ChemistryData[] chemistryStations = [];
        public StorageData[] storage = [];
    }

    public static class Town
    {
        public static void Build(TownData data)
        {
            var world = new GameObject("World");
            world.AddComponent<NetworkObject>();
            world.AddComponent<TimeManager>();
            world.AddComponent<LevelManager>().Rank = (ERank)Math.Clamp(data.player.rank, 0, 10);
            world.AddComponent<SleepController>();
            world.AddComponent<PauseMenu>();
            world.AddComponent<TaskManager>();
            foreach (var item in data.items) Registry.items[item.id] = CreateItem(item);
            foreach (var weapon in data.weapons) Resources.Register(weapon.path, CreateWeapon(weapon));
            BuildPlayer(data.player);
            foreach (var property in data.properties) BuildProperty(property);
            foreach (var station in data.policeStations) BuildStation(station);
            var routes = data.routes.Select(BuildRoute).ToArray();
            var officers = data.officers.Select(officer => (officer, npc: BuildNpc<PoliceOfficer>(officer.first, officer.last, officer.position))).ToArray();
            foreach (var person in data.dealers)
            {
                var dealer = BuildNpc<Dealer>(person.first, person.last, person.position);
                dealer.IsRecruited = true;
                dealer.Cash = person.cash;
                dealer.overflowSlots = new Il2CppReferenceArray<ItemSlot>(Enumerable.Range(0, 4).Select(_ => new ItemSlot()).ToArray());
                Fill(dealer.Inventory.ItemSlots, person.items);
                Dealer.AllPlayerDealers.Add(dealer);
            }
            foreach (var person in data.civilians) BuildNpc<NPC>(person.first, person.last, person.position);
            BuildCartel(data.cartel);

            foreach (var network in UnityEngine.Object.FindObjectsOfType<NetworkObject>(true))
                if (!network.IsSpawned && network.gameObject.scene.handle == SceneManager.GetActiveScene().handle)
                    Il2CppFishNet.InstanceFinder.ServerManager.Spawn(network);

            var groups = routes.Select(route => new PatrolGroup(route)).ToArray();
            foreach (var (officer, npc) in officers)
                if (officer.route is int route) npc.StartFootPatrol(groups[route], true);
                else npc.Deactivate();
            foreach (var goon in Cartel.Cartel.Instance.GoonPool.unspawnedGoons)
            {
                goon.SetActive(false);
                goon.Avatar.gameObject.SetActive(false);
            }
        }

        /// <summary>Forgets what the unloaded town registered with the game's static registries.</summary>
        public static void ClearRegistries()
        {
            PoliceOfficer.Officers.Clear();
            NPCManager.NPCRegistry.Clear();
            Player.PlayerList.Clear();
            Player.Local = null;
            Property.Property.Properties.Clear();
            Property.Property.OwnedProperties.Clear();
            Property.Business.OwnedBusinesses.Clear();
            Dealer.AllPlayerDealers.Clear();
            GUIDManager.guidToObject.Clear();
            Registry.items.Clear();
            SaveManager.Instance?.Saveables.Clear();
            SaveManager.Instance?.CompletedSaveables.Clear();
        }

        private static Vector3 V(float[] value) => new(value[0], value[1], value[2]);

        private static ItemDefinition CreateItem(ItemData item)
        {
            ItemDefinition definition = item.kind switch
            {
                "product" => ScriptableObject.CreateInstance<ProductDefinition>(),
                "seed" => ScriptableObject.CreateInstance<SeedDefinition>(),
                "shroomspawn" => ScriptableObject.CreateInstance<ShroomSpawnDefinition>(),
                "sporesyringe" => ScriptableObject.CreateInstance<SporeSyringeDefinition>(),
                "liquidmeth" => ScriptableObject.CreateInstance<LiquidMethDefinition>(),
                "cash" => ScriptableObject.CreateInstance<CashDefinition>(),
                _ => ScriptableObject.CreateInstance<ItemDefinition>(),
            };
            definition.ID = item.id;
            definition.name = item.name;
            definition.legalStatus = (ELegalStatus)item.legalStatus;
            definition.Category = (EItemCategory)item.category;
            return definition;
        }

        private static GameObject CreateWeapon(WeaponData weapon)
        {
            var model = new GameObject(weapon.path[(weapon.path.LastIndexOf('/') + 1)..]);
            model.SetActive(false);
            var gun = model.AddComponent<AvatarRangedWeapon>();
            gun.AssetPath = weapon.path;
            gun.Damage = weapon.damage;
            gun.MaxUseRange = weapon.range;
            gun.CooldownDuration = weapon.cooldown;
            gun.ReloadTime = weapon.reload;
            gun.MagazineSize = gun.currentAmmo = weapon.magazine;
            return model;
        }

        private static void BuildPlayer(PlayerData data)
        {
            var root = new GameObject(data.name);
            root.transform.position = V(data.position);
            root.transform.rotation = Quaternion.Euler(0f, data.yaw, 0f);
            root.AddComponent<NetworkObject>();
            var player = root.AddComponent<Player>();
            player.PlayerName = data.name;
            player.CrimeData = root.AddComponent<PlayerCrimeData>();
            player.CrimeData.CurrentPursuitLevel = (PlayerCrimeData.EPursuitLevel)Math.Clamp(data.pursuit, 0, 4);
            root.AddComponent<PlayerInventory>();
        }

        private static void BuildProperty(PropertyData data)
        {
            var root = new GameObject(data.name);
            root.transform.position = V(data.position);
            var property = data.business ? root.AddComponent<Property.Business>() : root.AddComponent<Property.Property>();
            property.PropertyName = data.name;
            property.PropertyCode = data.code;
            property.IsOwned = data.owned;
            property.BoundsSize = V(data.size);
            property.Container = Child(root, "Container", property.transform.position);
            if (data.spawnPoint != null) property.SpawnPoint = Child(root, "SpawnPoint", V(data.spawnPoint));
            if (data.npcSpawnPoint != null) property.NPCSpawnPoint = Child(root, "NPCSpawnPoint", V(data.npcSpawnPoint));
            Property.Property.Properties.Add(property);
            if (data.owned) Property.Property.OwnedProperties.Add(property);
            if (data.owned && property is Property.Business business) Property.Business.OwnedBusinesses.Add(business);
            foreach (var person in data.employees)
            {
                var employee = BuildNpc<Employee>(person.first, person.last, person.position);
                employee.AssignedProperty = property;
                Fill(employee.Inventory.ItemSlots, person.items);
                property.Employees.Add(employee);
            }
            foreach (var pot in data.pots)
            {
                var item = Buildable<Pot>(property, "Pot", pot.position);
                if (pot.plant == null) continue;
                var plant = Child(item.gameObject, "Plant", V(pot.position)).gameObject.AddComponent<Plant>();
                plant.Pot = item;
                plant.Seed = Registry.GetItem(pot.plant) as SeedDefinition;
                item.Plant = plant;
            }
            foreach (var chemistry in data.chemistryStations)
            {
                var station = Buildable<ChemistryStation>(property, "Chemistry Station", chemistry.position);
                if (chemistry.product != null)
                    station.CurrentCookOperation = new ChemistryCookOperation
                    { Recipe = new StationRecipe { Product = new ItemQuantity { Item = Registry.GetItem(chemistry.product) } } };
            }
            foreach (var storage in data.storage)
            {
                var entity = Buildable<PlaceableStorageEntity>(property, "Storage Rack", storage.position);
                for (var index = 0; index < storage.slots; index++) entity.ItemSlots.Add(new ItemSlot());
                Fill(entity.ItemSlots, storage.items);
            }
        }

        private static T Buildable<T>(Property.Property property, string name, float[] position) where T : EntityFramework.BuildableItem, new()
        {
            var item = Child(property.gameObject, name, V(position)).gameObject.AddComponent<T>();
            item.gameObject.AddComponent<NetworkObject>();
            item.ParentProperty = property;
            property.BuildableItems.Add(item);
            return item;
        }

        private static void BuildStation(StationData data)
        {
            var root = new GameObject(data.name);
            root.transform.position = V(data.position);
            var station = root.AddComponent<PoliceStation>();
            station.BuildingName = data.name;
            var door = Child(root, "Door", V(data.door)).gameObject.AddComponent<StaticDoor>();
            door.AccessPoint = Child(door.gameObject, "AccessPoint", V(data.door));
            station.Doors = new Il2CppReferenceArray<StaticDoor>(new[] { door });
        }

        private static FootPatrolRoute BuildRoute(RouteData data)
        {
            var root = new GameObject(data.name);
            var route = root.AddComponent<FootPatrolRoute>();
            route.RouteName = data.name;
            route.Waypoints = new Il2CppReferenceArray<Transform>(data.waypoints
                .Select((point, index) => Child(root, $"Waypoint {index}", V(point))).ToArray());
            return route;
        }

        private static void BuildCartel(CartelData data)
        {
            var root = new GameObject("Cartel");
            root.AddComponent<NetworkObject>();
            var cartel = root.AddComponent<Cartel.Cartel>();
            cartel.SetStatus(null, Enum.Parse<ECartelStatus>(data.status, true), false);
            cartel.GoonPool = root.AddComponent<CartelGoonPool>();
            cartel.GoonPool._maleOutfits = new Il2CppReferenceArray<string>(new[] { "Benzies suit", "Sierra Roja jacket", "Costa Verde fatigues" });
            cartel.GoonPool._femaleOutfits = new Il2CppReferenceArray<string>(new[] { "Benzies dress", "Sierra Roja jacket", "Costa Verde fatigues" });
            for (var index = 0; index < data.goons; index++)
                cartel.GoonPool.unspawnedGoons.Add(BuildNpc<CartelGoon>("Cartel", $"Gunman {index + 1}", data.position));
            Child(root, "Defeat Cartel", V(data.position)).gameObject.AddComponent<Quest_DefeatCartel>().State =
                data.defeatQuestCompleted ? EQuestState.Completed : EQuestState.Active;
        }

        /// <summary>An NPC rig as the game's prefabs have it: the NPC on the root and its parts below.</summary>
        private static T BuildNpc<T>(string first, string last, float[] position) where T : NPC, new()
        {
            var root = new GameObject($"{first} {last}".Trim());
            root.transform.position = V(position);
            root.AddComponent<NetworkObject>();
            var npc = root.AddComponent<T>();
            var id = $"{first}_{last}".Trim('_').Replace(' ', '_').ToLowerInvariant();
            npc.Profile = ScriptableObject.CreateInstance<NPCDataObject>();
            npc.Profile.Data = new NPCData { ID = id, FirstName = first, LastName = last };
            npc.BakedGUID = new Guid(MD5.HashData(Encoding.UTF8.GetBytes(id))).ToString();
            npc.Movement = root.AddComponent<NPCMovement>();
            npc.Movement.Npc = npc;
            npc.Movement._agent = root.AddComponent<NavMeshAgent>();
            npc.Health = root.AddComponent<NPCHealth>();
            npc.Health._npc = npc;
            npc.Inventory = root.AddComponent<NPCInventory>();
            npc.Inventory.CreateSlots(5);

            var avatar = Child(root, "Avatar", root.transform.position).gameObject;
            npc.Avatar = avatar.AddComponent<Avatar>();
            avatar.AddComponent<AvatarAnimation>();
            Child(avatar, "Body", avatar.transform.position).gameObject.AddComponent<AvatarObject>();
            Child(avatar, "Cap", avatar.transform.position).gameObject.AddComponent<AvatarAttachment>();
            Child(avatar, "Left Eye", avatar.transform.position).gameObject.AddComponent<Eye>();
            Child(avatar, "Right Eye", avatar.transform.position).gameObject.AddComponent<Eye>();

            var behaviour = Child(root, "Behaviour", root.transform.position).gameObject;
            npc.Behaviour = behaviour.AddComponent<NPCBehaviour>();
            npc.Behaviour.Npc = npc;
            var combat = npc.Behaviour.CombatBehaviour = behaviour.AddComponent<CombatBehaviour>();
            combat.Npc = npc;
            combat.VirtualPunchWeapon = Child(behaviour, "Virtual Punch", root.transform.position).gameObject.AddComponent<AvatarMeleeWeapon>();
            combat.VirtualPunchWeapon.Damage = 15f;
            if (npc is PoliceOfficer officer)
            {
                officer.FootPatrolBehaviour = behaviour.AddComponent<FootPatrolBehaviour>();
                officer.PursuitBehaviour = behaviour.AddComponent<PursuitBehaviour>();
                officer.BodySearchBehaviour = behaviour.AddComponent<BodySearchBehaviour>();
                officer.FootPatrolBehaviour.Npc = officer.PursuitBehaviour.Npc = officer.BodySearchBehaviour.Npc = officer;
            }

            var awareness = Child(root, "Awareness", root.transform.position).gameObject;
            npc.Awareness = awareness.AddComponent<NPCAwareness>();
            npc.Awareness.VisionCone = Child(awareness, "Vision Cone", root.transform.position).gameObject.AddComponent<VisionCone>();
            npc.Responses = Child(root, "Responses", root.transform.position).gameObject.AddComponent<NPCs.Responses.NPCResponses>();
            npc.Actions = Child(root, "Actions", root.transform.position).gameObject.AddComponent<NPCs.Actions.NPCActions>();
            Child(root, "Dialogue", root.transform.position).gameObject.AddComponent<Dialogue.DialogueHandler>();
            Child(root, "Voice", root.transform.position).gameObject.AddComponent<VoiceOver.VOEmitter>();
            return npc;
        }

        private static Transform Child(GameObject parent, string name, Vector3 position)
        {
            var child = new GameObject(name);
            child.transform.SetParent(parent.transform, false);
            child.transform.position = position;
            return child.transform;
        }

        private static void Fill(Il2CppSystem.Collections.Generic.List<ItemSlot> slots, StackData[] items)
        {
            for (var index = 0; index < items.Length && index < slots.Count; index++)
            {
                var definition = Registry.GetItem(items[index].id) ?? throw new InvalidDataException("Unknown item " + items[index].id);
                var instance = definition.GetDefaultInstance(items[index].quantity);
                if (instance is CashInstance cash) cash.SetBalance(items[index].quantity);
                slots[index].SetStoredItem(instance, false);
            }
        }
    }
}
