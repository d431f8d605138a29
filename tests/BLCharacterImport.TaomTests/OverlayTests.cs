/*
 * Checks how the plan picker is shown when UIExtenderEx is absent. The startup log names the
 * overlay picker. When the picker's prefab file cannot be found, the developer screen falls back
 * to a multi-selection inquiry that lists the synced builds plus a no-development entry.
 */
using System;
using System.IO;
using System.Linq;
using TaleWorlds.CampaignSystem;
using TaleWorlds.Core;
using Xunit;

namespace BLCharacterImport.Tests
{
    public class OverlayTests
    {
        [Fact]
        public void WithoutUIExtenderExTheModLoadsWithTheOverlayPicker()
        {
            Assert.Contains("BannerlordDB v1.3.0 loaded, Harmony patches applied, plan picker: overlay", TestGame.LogText);
        }

        [Fact]
        public void WhenThePickerMovieCannotLoadTheInquiryPickerTakesOver()
        {
            TestGame.NewCampaign();
            string prefab = Path.Combine(AppContext.BaseDirectory, "Modules", "BannerlordDB", "GUI", "Prefabs", "BLDBPlanPicker.xml");
            // Moving the prefab away keeps the picker movie from loading; the finally block moves
            // it back so later tests that use the same output folder still find it.
            File.Move(prefab, prefab + ".away");
            try
            {
                PlanPickerTests.OpenDeveloper();

                MultiSelectionInquiryData inquiry = MBInformationManager.ActiveMultiSelection;
                Assert.Equal("GalriDor - development plan for Player", inquiry.TitleText);
                Assert.Equal(new[] { "Elven Knight", "No automatic development" }, inquiry.InquiryElements.Select(e => e.Title));
                MBInformationManager.AnswerMultiSelection(true, "Elven Knight");
                Assert.Equal("Elven Knight", PlanStore.GetPlan(Hero.MainHero).Name);
                Game.Current.GameStateManager.PopState();
            }
            finally
            {
                File.Move(prefab + ".away", prefab);
            }
        }
    }
}
