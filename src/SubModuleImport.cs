using BLCharacterImport.UiExt;
using HarmonyLib;
using System.Linq;
using System.Reflection;
using TaleWorlds.CampaignSystem;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.Localization;
using TaleWorlds.MountAndBlade;
using TaleWorlds.ObjectSystem;
using TaleWorlds.ScreenSystem;

// Entry point of the mod: checks its dependencies, applies the Harmony patches, sets up the
// plan picker, drives the background syncs every tick and adds the campaign behaviours.
namespace BLCharacterImport
{
    public class SubModuleImport : MBSubModuleBase
    {
        private static bool _enabled;
        private static bool _noticeShown;
        private static string _missingList;

        protected override void OnSubModuleLoad()
        {
            base.OnSubModuleLoad();

            // Without its dependencies the mod stays out and says what it needs.
            var missing = DependencyCheck.Missing();
            // Nothing else is set up when dependencies are missing; the tick then only shows the
            // notice once.
            if (missing.Count > 0)
            {
                _missingList = string.Join(", ", missing);
                ImportLog.Write("BannerlordDB disabled, missing: " + _missingList + ". BannerlordDB needs Harmony and MCM: enable Bannerlord.Harmony + Mod Configuration Menu, or TAOM.Dependencies.");
                return;
            }

            HarmonyPatches.Apply();
            _enabled = true;

            // Prefer UIExtenderEx for the plan picker; otherwise the overlay is used.
            if (DependencyCheck.IsUiExtenderLoaded())
                PlanPickerUiExtender.TryApply();

            // UsesUiExtender is only true if TryApply succeeded, so this line reports which picker
            // is really in use.
            ImportLog.Write("BannerlordDB v1.3.0 loaded, Harmony patches applied, plan picker: " + (PlanPickerLayer.UsesUiExtender ? "UIExtenderEx" : "overlay"));
        }

        protected override void OnApplicationTick(float dt)
        {
            base.OnApplicationTick(dt);
            // Disabled, the tick shows the notice and skips every sync, since those depend on
            // Harmony and the settings.
            if (!_enabled) { ShowDisabledNotice(); return; }

            NarrativeRunner.Tick(dt);
            PlanSync.ApplicationTick();
            PolicySetSync.ApplicationTick();
            KingdomPolicySetsPanel.Tick();
        }

        protected override void InitializeGameStarter(Game game, IGameStarter starterObject)
        {
            base.InitializeGameStarter(game, starterObject);
            if (!_enabled) return;

            // Both behaviours only make sense in a campaign.
            if (game.GameType is Campaign && starterObject is CampaignGameStarter c)
            {
                c.AddBehavior(new PlanStore());
                c.AddBehavior(new ArenaPlanResetBehavior());
            }
        }

        private static void ShowDisabledNotice()
        {
            // _missingList is set only on the disabled path, so the notice is never shown when the
            // mod loaded normally.
            if (_noticeShown || _missingList == null) return;
            _noticeShown = true;
            InformationManager.DisplayMessage(new InformationMessage("BannerlordDB needs Harmony and MCM: enable Bannerlord.Harmony + Mod Configuration Menu, or TAOM.Dependencies. (missing: " + _missingList + ")"));
        }
    }
}
