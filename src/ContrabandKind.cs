namespace ScheduleIDifficultyOverhaul;

/// <summary>
/// Standard is an ordinary item that a failed raid leaves alone; every other kind is seized.
/// </summary>
internal enum ContrabandKind { Standard, Product, Seed, FunguiSpawn, SporeSyringe, LiquidMeth }
