/*
 * Checks that the mod has logged its start after a short wait, and that
 * PropertyManager.LoadProperty carries a Harmony prefix from a class named PropKitHold.
 */
using BaysideMod;
using HarmonyLib;
using Il2CppScheduleOne.Property;
using Xunit;

public class StartTests
{
    [Fact]
    public void TheLoaderStartsTheModWithItsPatches()
    {
        World.Host.Wait(0.1f);
        Assert.Contains("[Bayside] Bayside loaded:", World.Log);
        var patches = Harmony.GetPatchInfo(typeof(PropertyManager).GetMethod(nameof(PropertyManager.LoadProperty)));
        Assert.Contains(patches.Prefixes, p => p.PatchMethod.DeclaringType.Name == "PropKitHold");
    }
}
