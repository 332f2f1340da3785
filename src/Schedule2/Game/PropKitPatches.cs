using HarmonyLib;
using Il2CppScheduleOne.Persistence.Loaders;
using Il2CppScheduleOne.Property;

namespace Schedule2.Game
{
	// Property kits: the game's lookup of a property by code answers a kit's code with the
	// kit's made property (null until it is made), and skips the game's own search.
	[HarmonyPatch(typeof(PropertyManager), nameof(PropertyManager.GetProperty), new[] { typeof(string) })]
	internal static class PropKitLookup
	{
		private static bool Prefix(string code, ref Property __result)
		{
			// Any exception falls back to the game's own lookup.
			try
			{
				if (!PropKit.IsOurs(code))
					return true;
				__result = PropKit.Find(code)?.Prop;
				return false;
			}
			catch { return true; }
		}
	}

	// Property kits: once the game has applied a loaded save's properties, a made kit that its
	// owner test calls owned is owned again.
	[HarmonyPatch(typeof(PropertiesLoader), nameof(PropertiesLoader.Load), new[] { typeof(string) })]
	internal static class PropKitLoaded
	{
		private static void Postfix()
		{
			foreach (PropKit.Spec s in PropKit.Specs.Values)
			{
				try
				{
					if (s.Prop != null && s.Owned != null && s.Owned() && !s.Prop.IsOwned)
						PropKit.SetOwned(s.Prop);
				}
				catch { }
			}
		}
	}
}
