using HarmonyLib;
using TaleWorlds.Core;
using TaleWorlds.ScreenSystem;
using TaleWorlds.CampaignSystem.GameState;

namespace BLCharacterImport
{
    /// <summary>
    /// Adds the weapon dropdown when a layer is added to the crafting screen; leaving the
    /// crafting state detaches it again.
    /// </summary>
    [HarmonyPatch(typeof(ScreenBase), "AddLayer")]
    internal static class CraftingScreen_AddLayer_Patch
    {
        // the game class is GauntletCraftingScreen.
        private static void Postfix(ScreenBase __instance, ScreenLayer layer)
        {
            // The type is matched by name, which covers subclasses, so the patch needs no
            // compile-time reference to SandBox.
            if (ScreenTypes.IsOrDerivesFrom(__instance.GetType(), "SandBox.GauntletUI.GauntletCraftingScreen"))
            {
                CraftWeaponPickerLayer.Attach(__instance, layer);
            }
        }
    }

    [HarmonyPatch(typeof(GameState), "OnFinalize")]
    internal static class CraftingState_OnFinalize_Patch
    {
        private static void Postfix(GameState __instance)
        {
            // The picker is released when the crafting state ends, even if no layer removal is
            // observed.
            if (__instance is CraftingState)
                CraftWeaponPickerLayer.Detach();
        }
    }
}
