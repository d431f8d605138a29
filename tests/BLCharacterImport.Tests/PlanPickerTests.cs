/*
 * Exercises the plan picker placed on the character developer screen. Helpers list and serialize
 * the screen's Gauntlet movies and open the developer screen the way the game does. The picker
 * lists the synced builds, then a no-development entry. It follows the selected hero and writes
 * choices straight to PlanStore, while the plans are applied only once the screen closes.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.GameState;
using TaleWorlds.CampaignSystem.ViewModelCollection.CharacterDeveloper;
using TaleWorlds.Core;
using TaleWorlds.Engine.GauntletUI;
using TaleWorlds.ScreenSystem;
using Xunit;

namespace BLCharacterImport.Tests
{
    public class PlanPickerTests
    {
        internal static IEnumerable<GauntletMovieIdentifier> Movies(ScreenBase screen) =>
            screen.Layers.OfType<GauntletLayer>().SelectMany(layer => layer.Movies);

        /// <summary>
        /// Joins each movie's Write output, so asserts can search the screen's markup as text.
        /// </summary>
        internal static string Written(ScreenBase screen) => string.Join("\n", Movies(screen).Select(movie => movie.Write()));

        /// <summary>Opens the character developer as the player does; returns its view model.</summary>
        internal static CharacterDeveloperVM OpenDeveloper()
        {
            Game.Current.GameStateManager.PushState(new CharacterDeveloperState());
            // Reads the top screen's private _dataSource field by reflection to reach the view
            // model behind the pushed state.
            return (CharacterDeveloperVM)AccessTools.Field(ScreenManager.TopScreen.GetType(), "_dataSource").GetValue(ScreenManager.TopScreen);
        }

        [Fact]
        public void ThePlayerChoosesAndRemovesHerosPlansOnTheDeveloperScreen()
        {
            TestGame.NewCampaign();
            List<CharacterBuildDto> builds = TestGame.SyncBuilds().Builds;
            Hero ira = TestGame.Companion("companion_ira");

            CharacterDeveloperVM developer = OpenDeveloper();
            ScreenBase screen = ScreenManager.TopScreen;
            string written = Written(screen);
            Assert.Contains("Text=\"BannerlordDB plan\"", written);
            // Entries are the build names in sync order joined by ' | ', with the no-development
            // entry last.
            Assert.Contains(string.Join(" | ", builds.Select(b => b.Name)) + " | [No automatic development]", written);

            PlanPickerVM picker = PlanPickerLayer.Active;
            developer.SetCurrentHero(developer.Heroes.First(h => h.Hero == ira));
            picker.PlanList.SelectedIndex = 0;
            Assert.Equal(builds[0].Id, PlanStore.GetPlan(ira).Id);
            developer.SetCurrentHero(developer.Heroes.First(h => h.Hero.StringId == "companion_borin"));
            // Borin has no plan, so the picker shows the last entry, whose index equals
            // builds.Count.
            Assert.Equal(builds.Count, picker.PlanList.SelectedIndex);
            developer.SetCurrentHero(developer.Heroes.First(h => h.Hero == ira));
            Assert.Equal(0, picker.PlanList.SelectedIndex);
            picker.PlanList.SelectedIndex = builds.Count;
            // Choosing the last entry removes the plan; index 0 then puts it back.
            Assert.Null(PlanStore.GetPlan(ira));
            picker.PlanList.SelectedIndex = 0;

            int messages = TestGame.MessageCount;
            Movies(screen).Single(m => m.Write().Contains("PlanRefreshButton")).Click("PlanRefreshButton");
            // The refresh button syncs over several ticks, and the wait ends when the count
            // message appears.
            Assert.True(TestGame.TickUntil(() => TestGame.MessagesSince(messages).Contains("BannerlordDB: plans refreshed (" + builds.Count + ").")));

            // While the screen is open the plan's perk is not given. Closing it clears the
            // session, the picker and its movies, and then the perk is applied.
            Assert.False(ira.GetPerkValue(TestGame.Perk("OneHandedWrappedHandles")));
            Game.Current.GameStateManager.PopState();
            Assert.False(DeveloperSession.IsOpen);
            Assert.Null(PlanPickerLayer.Active);
            Assert.Empty(Movies(screen));
            Assert.True(ira.GetPerkValue(TestGame.Perk("OneHandedWrappedHandles")));
        }

        [Fact]
        public void ASavedPlanTheListLacksShowsAsSaved()
        {
            TestGame.NewCampaign();
            TestGame.SyncBuilds();
            Hero ira = TestGame.Companion("companion_ira");
            PlanStore.SetPlan(ira, new CharacterBuildDto { Id = 999, Name = "Old plan", Level = 5 }, false);

            CharacterDeveloperVM developer = OpenDeveloper();
            developer.SetCurrentHero(developer.Heroes.First(h => h.Hero == ira));

            // A stored plan absent from the synced list is shown first, with '(saved)' appended,
            // and selected.
            Assert.Equal("Old plan (saved)", PlanPickerLayer.Active.PlanList.SelectedItem.StringItem);
            Assert.Equal(0, PlanPickerLayer.Active.PlanList.SelectedIndex);
            Game.Current.GameStateManager.PopState();
        }
    }
}
