using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.CharacterCreationContent;
using TaleWorlds.Core;
using TaleWorlds.Library;

namespace BLCharacterImport
{
    // Shared between the picker patch and the stage patch so state does not run twice.
    internal static class ImportSession
    {
        public static CharacterBuildDto PendingBuild;
        public static bool NarrativeQueued;
        /// <summary>
        /// Shared wait value handed to the narrative runner, which reads it.
        /// </summary>
        public static float NarrativeWait;
        public static CharacterCreationState AskedForState;
        // True while the mod's own dialogs are on screen: the picker and the summary
        // screen (see TaomFactionMapTooltip_Patch below).
        public static bool PickerOpen;
        /// <summary>
        /// Holds stage types, not instances, so a stage type is driven at most once per creation
        /// state; a narrative stage stopped for the race is removed and driven again.
        /// </summary>
        public static readonly HashSet<System.Type> DrivenStages = new HashSet<System.Type>();
    }

    // Asks for a build once per character creation state.
    [HarmonyPatch(typeof(CharacterCreationState), "OnActivate")]
    internal static class CharacterCreationState_OnActivate_Patch
    {
        private static void Postfix(CharacterCreationState __instance)
        {
            // The game can activate the same state more than once; the list is fetched only the
            // first time for each state.
            if (ReferenceEquals(ImportSession.AskedForState, __instance))
            {
                return;
            }
            // The session is reset before any early return, so an unconfigured mod or a failed
            // fetch leaves no build from an earlier character.
            ImportSession.AskedForState = __instance;
            ImportSession.PendingBuild = null;
            ImportSession.DrivenStages.Clear();
            ImportSession.NarrativeQueued = false;
            ImportSession.PickerOpen = false;

            if (!ImportConfig.IsConfigured)
            {
                return;
            }

            BuildListResult result = ApiClient.FetchBuilds();
            if (result.Error != null)
            {
                InformationManager.DisplayMessage(new InformationMessage("GalriDor: " + result.Error));
                return;
            }

            // Builds without a background cannot fill the narrative stage, so only builds with
            // HasCreation are offered.
            List<CharacterBuildDto> usable = result.Builds.Where(b => b.HasCreation).ToList();
            if (usable.Count == 0)
            {
                InformationManager.DisplayMessage(new InformationMessage(
                    "GalriDor: no saved character builds with a background on this account."));
                return;
            }

            ShowBuildPicker(__instance, usable);
        }

        private static void ShowBuildPicker(CharacterCreationState state, List<CharacterBuildDto> builds)
        {
            ImportSession.PickerOpen = true;
            // A tooltip still up from the map would stay visible behind the picker.
            InformationManager.HideTooltip();
            var elements = builds.Select(b => new InquiryElement(b, b.Name, null)).ToList();
            MBInformationManager.ShowMultiSelectionInquiry(new MultiSelectionInquiryData(
                "GalriDor - choose a character build",
                "Game profile: " + GameProfile.Detect() + ". The build sets culture, background and starting age."
                + " You create the appearance yourself; the background and age are applied after it. Banner and clan name stay manual.",
                elements,
                true, 1, 1, "Apply", "Skip",
                selected =>
                {
                    // Min and max are both 1, but an empty selection still returns here without
                    // applying anything.
                    if (!(selected.FirstOrDefault()?.Identifier is CharacterBuildDto chosen))
                    {
                        return;
                    }
                    ShowBuildSummary(state, builds, chosen);
                },
                selected => { ImportSession.PickerOpen = false; }),
                false, false);
        }

        // Preview of the chosen build: Apply starts filling it in, Back returns to the list.
        private static void ShowBuildSummary(CharacterCreationState state, List<CharacterBuildDto> builds, CharacterBuildDto build)
        {
            ImportSession.PickerOpen = true;
            InformationManager.HideTooltip();
            InformationManager.ShowInquiry(new InquiryData(
                "GalriDor - summary: " + build.Name,
                BuildSummaryText.Format(build),
                true, true, "Apply", "Back",
                () =>
                {
                    ImportSession.PickerOpen = false;
                    // The plan is stored before PendingBuild is set, so later stage activations
                    // already find it.
                    PlanStore.SetPlan(Hero.MainHero, build, false);
                    ImportSession.PendingBuild = build;
                    // The current stage is driven at once because its ActivateStage ran before a
                    // build was chosen.
                    CharacterCreationManager_ActivateStage_Patch.DriveCurrentStage(state.CharacterCreationManager, build);
                },
                () => ShowBuildPicker(state, builds)));
        }
    }

    // Fires for every stage, including the first (culture) one right after game start.
    [HarmonyPatch(typeof(CharacterCreationManager), "ActivateStage")]
    internal static class CharacterCreationManager_ActivateStage_Patch
    {
        private static void Postfix(CharacterCreationManager __instance)
        {
            CharacterBuildDto build = ImportSession.PendingBuild;
            if (build == null)
            {
                return;
            }
            DriveCurrentStage(__instance, build);
        }

        public static void DriveCurrentStage(CharacterCreationManager manager, CharacterBuildDto build)
        {
            CharacterCreationStageBase stage = manager.CurrentStage;
            string stageName = stage == null ? "none" : stage.GetType().Name;
            ImportLog.Write("stage activated: " + stageName + " (build '" + build.Name + "')");

            // Drive each stage type once, so returning to it does not re-apply the build (unless
            // the narrative runner stopped it for the race).
            if (stage == null || !ImportSession.DrivenStages.Add(stage.GetType()))
            {
                return;
            }

            try
            {
                if (stage is CharacterCreationCultureStage)
                {
                    AutoBuilder.ApplyCultureStage(manager, build);
                    // Advancing from inside the stage patch triggers ActivateStage for the next
                    // stage, which is driven right away.
                    manager.NextStage();
                }
                else if (stage is CharacterCreationNarrativeStage)
                {
                    // Deferred to the narrative runner.
                    InformationManager.DisplayMessage(new InformationMessage(
                        "GalriDor: applying background and starting age from the build."));
                    NarrativeRunner.Queue();
                }
            }
            catch (System.Exception ex)
            {
                ImportLog.Write("error in stage " + stageName + ": " + ex);
                InformationManager.DisplayMessage(new InformationMessage(
                    "GalriDor: auto-fill stopped (" + ex.Message + "). Finish the rest manually."));
                // After an error the build is dropped, so later stages stay manual.
                ImportSession.PendingBuild = null;
            }
        }
    }

    // TAOM shows a faction-map tooltip on hover. The mod's own dialogs open over the
    // map, so the tooltip could stay visible behind them.
    // Hide it while a dialog of the mod's own is open.
    [HarmonyPatch]
    internal static class TaomFactionMapTooltip_Patch
    {
        /// <summary>
        /// The type is looked up by name, so without TAOM loaded Prepare returns false and Harmony
        /// skips this patch.
        /// </summary>
        private static System.Reflection.MethodBase Target() =>
            AccessTools.TypeByName("TAOM.Features.FactionMap.FactionDisplayHelper") is System.Type t
                ? AccessTools.Method(t, "ShowHoverTooltip")
                : null;

        private static bool Prepare() => Target() != null;

        private static System.Reflection.MethodBase TargetMethod() => Target();

        private static bool Prefix()
        {
            // While a dialog of the mod's own is open the faction tooltip stays hidden.
            if (!ImportSession.PickerOpen)
            {
                return true;
            }
            InformationManager.HideTooltip();
            // Returning false skips TAOM's own method, so the tooltip is not shown while the flag
            // is set.
            return false;
        }
    }
}
