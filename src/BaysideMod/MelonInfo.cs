using MelonLoader;

// How the loader finds the mod, and the game it is for.
[assembly: MelonInfo(typeof(BaysideMod.BaysideCore), "Bayside", "1.0.0", "Bayside")]
[assembly: MelonGame("TVGS", "Schedule I")]
