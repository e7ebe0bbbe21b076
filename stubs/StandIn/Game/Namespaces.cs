// Stand-ins for game namespaces that src/ imports without naming any of their types; not the game's
// code. Each holds one empty type so that the import resolves.
namespace Il2CppScheduleOne.Ted { internal static class NamespaceAnchor { } }
namespace Il2CppScheduleOne.Equipping { internal static class NamespaceAnchor { } }
namespace Il2CppScheduleOne.PlayerScripts.Health { internal static class NamespaceAnchor { } }
namespace Il2CppScheduleOne.NPCs.Schedules { internal static class NamespaceAnchor { } }
namespace Il2CppScheduleOne.Core.Networked { internal static class NamespaceAnchor { } }
