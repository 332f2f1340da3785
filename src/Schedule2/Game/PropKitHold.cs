using HarmonyLib;
using Il2CppScheduleOne.Property;
using Il2CppScheduleOne.Persistence.Datas;

namespace Schedule2.Game
{
	// Property kits: a saved property record that belongs to one of our kits is
	// held aside at PropertyManager.LoadProperty until the kit's home has been
	// built, then loaded through our own gated replay.
	[HarmonyPatch(typeof(PropertyManager), nameof(PropertyManager.LoadProperty))]
	internal static class PropKitHold
	{
		private static bool Prefix(PropertyData propertyData, string propertyDataString)
		{
			// Any exception falls back to the game's normal load.
			try
			{
				if (PropKit.OurLoad || propertyData == null || !PropKit.IsOurs(propertyData.PropertyCode))
					return true; // base-game building, or our own gated replay
				PropKit.Spec spec = PropKit.Find(propertyData.PropertyCode);
				if (spec?.Prop != null)
					return true; // home built already: normal path
				if (spec == null)
				{
					// An owned code without a spec gets a placeholder named by its code, so the
					// held record is kept.
					spec = new PropKit.Spec { Code = propertyData.PropertyCode, Name = propertyData.PropertyCode };
					PropKit.Specs[spec.Code] = spec;
				}
				spec.Pending = propertyData;
				spec.PendingJson = propertyDataString;
				S2Game.L.Msg("Properties: " + propertyData.PropertyCode + " waits for its home to be built before loading.");
				// Returning false skips the game's LoadProperty, so the record waits in Pending.
				return false;
			}
			catch { return true; }
		}
	}
}
