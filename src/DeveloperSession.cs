/*
 * Tracks the character developer screen through GameState patches. Activation sets IsOpen;
 * finalisation clears it, detaches the plan picker and applies stored plans. FallbackPlanPicker
 * shows the fetched builds plus an opt-out entry in a single-choice inquiry and stores the choice
 * through PlanStore. A prefix on DevelopCharacterStats skips the game's own development for any
 * hero with a stored plan while an automatic development setting is on.
 */
using HarmonyLib;
using System;
using System.Linq;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.CharacterDevelopment;
using TaleWorlds.CampaignSystem.GameState;
using TaleWorlds.Core;
using TaleWorlds.Library;

namespace BLCharacterImport
{
    /// <summary>
    /// Tracks whether the native character developer screen is open.
    /// </summary>
    internal static class DeveloperSession
    {
        /// <summary>
        /// Set true on activation and false on finalisation of a CharacterDeveloperState.
        /// </summary>
        public static bool IsOpen;

        /// <summary>Picker choice that skips automatic development.</summary>
        public static readonly object OffChoice = new object();

    }

    /// <summary>
    /// Patches the base method, so the postfix runs for every state and the type test filters.
    /// </summary>
    [HarmonyPatch(typeof(GameState), "OnActivate")]
    internal static class CharacterDeveloperState_OnActivate_Patch
    {
        private static void Postfix(GameState __instance)
        {
            if (__instance is CharacterDeveloperState)
                DeveloperSession.IsOpen = true;
        }
    }

    [HarmonyPatch(typeof(GameState), "OnFinalize")]
    internal static class CharacterDeveloperState_OnFinalize_Patch
    {
        private static void Postfix(GameState __instance)
        {
            if (!(__instance is CharacterDeveloperState))
                return;
            // IsOpen is cleared first. If Detach throws, ApplyAllAccessible is skipped, and the
            // error is only logged.
            try
            {
                DeveloperSession.IsOpen = false;
                PlanPickerLayer.Detach();
                PlanStore.ApplyAllAccessible();
            }
            catch (Exception ex)
            {
                ImportLog.Write("development apply error: " + ex);
            }
        }
    }

    internal static class FallbackPlanPicker
    {
        public static void Show(Hero hero)
        {
            BuildListResult fetch = ApiClient.FetchBuilds();
            // On a fetch error the message is shown and no inquiry opens.
            if (fetch.Error != null)
            {
                InformationManager.DisplayMessage(new InformationMessage("GalriDor: " + fetch.Error));
                return;
            }

            // The current plan is matched to a build by Id to append " (current)".
            CharacterBuildDto current = PlanStore.GetPlan(hero);
            var elements = fetch.Builds
                .Select(build => new InquiryElement(
                    build,
                    build.Name + (current != null && current.Id == build.Id ? " (current)" : ""),
                    null))
                .ToList();
            // OffChoice is a sentinel object, recognised by reference identity below.
            elements.Add(new InquiryElement(DeveloperSession.OffChoice, "No automatic development", null));

            // The two 1 arguments set both the minimum and the maximum selection, so exactly one
            // entry is chosen. Skip runs the empty action and leaves the plan unchanged.
            var inquiry = new MultiSelectionInquiryData(
                "GalriDor - development plan for " + hero.Name?.ToString(),
                "Current plan: " + (current == null ? "none" : current.Name) + ".",
                elements,
                true,
                1,
                1,
                "Apply",
                "Skip",
                selected =>
                {
                    // With no selection the identifier is null, matches neither case, and nothing
                    // changes.
                    object identifier = selected.FirstOrDefault()?.Identifier;
                    switch (identifier)
                    {
                        case CharacterBuildDto build:
                            PlanStore.SetPlan(hero, build, false);
                            break;
                        case var off when off == DeveloperSession.OffChoice:
                            PlanStore.SetPlan(hero, null, false);
                            break;
                    }
                },
                _ => { },
                string.Empty,
                false);

            MBInformationManager.ShowMultiSelectionInquiry(inquiry, false, false);
        }
    }

    /// <summary>
    /// Skips the game's automatic stat development for heroes that have a stored plan while any
    /// automatic development setting is on.
    /// </summary>
    [HarmonyPatch(typeof(HeroDeveloper), "DevelopCharacterStats")]
    internal static class HeroDeveloper_DevelopCharacterStats_Patch
    {
        /// <summary>
        /// Returning false skips the original method. It returns true (run normally) when no
        /// setting is on, the hero is null, the hero has no plan, or an error occurs.
        /// </summary>
        private static bool Prefix(HeroDeveloper __instance)
        {
            if (!ImportConfig.AnyAutoDevelopment)
                return true;
            try
            {
                Hero hero = __instance.Hero;
                // Example: with AutoPerks on and a stored plan, this returns false, so the game's
                // development is skipped for that hero.
                return hero == null || PlanStore.GetPlan(hero) == null;
            }
            catch (Exception ex)
            {
                ImportLog.Write("develop prefix error: " + ex.Message);
                return true;
            }
        }
    }
}
