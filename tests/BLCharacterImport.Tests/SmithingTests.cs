/*
 * Checks that saved weapons from the sync are matched against the game's crafting pieces and
 * loaded into the weapon designer through a picker overlay on the crafting screen. The first test
 * runs the whole flow: new campaign, wait for the weapon list, push a crafting state, then pick
 * entries and check the designer's pieces, the messages, the refusal under a crafting order,
 * refresh, hiding behind the hero popup and removal when the state is popped. The second test
 * checks the resolver's missing-part reasons directly, and the third the slider-to-scale mapping.
 */
using System.Linq;
using TaleWorlds.CampaignSystem.GameState;
using TaleWorlds.CampaignSystem.ViewModelCollection.WeaponCrafting;
using TaleWorlds.Core;
using TaleWorlds.Engine.GauntletUI;
using TaleWorlds.ScreenSystem;
using Xunit;

namespace BLCharacterImport.Tests
{
    public class SmithingTests
    {
        /// <summary>
        /// Each piece string must be "Type:Id" with a colon, since both halves of the split are
        /// indexed; "Blade:axe_head_1" gives type Blade and id axe_head_1.
        /// </summary>
        private static SavedWeaponDto Weapon(string template, params string[] pieces) => new SavedWeaponDto
        {
            Name = "Test",
            TemplateId = template,
            Pieces = pieces.Select(p => new SavedWeaponPieceDto { PieceType = p.Split(':')[0], PieceId = p.Split(':')[1] }).ToList(),
        };

        [Fact]
        public void AChosenSavedWeaponIsLoadedIntoTheWeaponDesigner()
        {
            TestGame.NewCampaign();
            // Waits for the background sync to fill the weapon list before the crafting screen
            // opens, because the picker below is expected to list those weapons.
            Assert.True(TestGame.TickUntil(() => PlanSync.Weapons != null));
            var state = new CraftingState();
            Game.Current.GameStateManager.PushState(state);
            ScreenBase screen = ScreenManager.TopScreen;
            // Single fails if the picker movie is missing or was added twice.
            GauntletMovieIdentifier picker = PlanPickerTests.Movies(screen).Single(m => m.MovieName == "BLDBCraftPicker");
            var vm = (CraftWeaponPickerVM)picker.DataSource;
            // Index 0 is the prompt entry, so index 1 is the Falchion and index 2 the axe.
            Assert.Contains("Parameter.SelectorDataSource=\"[GalriDor: load weapon...] | Falchion | Woodcutter's Axe\"", picker.Write());

            // Snapshot of the message count, so MessagesSince sees only what this selection
            // produced.
            int messages = TestGame.MessageCount;
            vm.WeaponList.SelectedIndex = 1;
            Assert.Contains("BannerlordDB: 'Falchion' loaded into the designer.", TestGame.MessagesSince(messages));
            // Each selected piece is compared as id:scale percentage, for example the blade at
            // 105.
            Assert.Equal(new[] { "sword_blade_2:105", "sword_guard_2:100", "sword_handle_1:100", "sword_pommel_1:94" },
                state.CraftingLogic.SelectedPieces.Select(p => p.CraftingPiece.StringId + ":" + p.ScalePercentage));
            // The selector goes back to the prompt after loading, and the axe is then picked twice
            // below, each time with its own result.
            Assert.Equal(0, vm.WeaponList.SelectedIndex);

            messages = TestGame.MessageCount;
            vm.WeaponList.SelectedIndex = 2;
            // Loading the axe switches the designer's template, and its unmatched pommel is
            // reported with the reason.
            Assert.Equal("TwoHandedAxe", state.CraftingLogic.CurrentCraftingTemplate.StringId);
            Assert.Equal(new[] { "BannerlordDB: 'Woodcutter's Axe' loaded with 1 missing part(s):", "BannerlordDB:   missing Pommel 'axe_pommel_3' (not in this game version)" },
                TestGame.MessagesSince(messages));

            // The crafting view model is read from the screen's private _dataSource field by
            // reflection, so the test can start an order.
            var crafting = (CraftingVM)HarmonyLib.AccessTools.Field(screen.GetType(), "_dataSource").GetValue(screen);
            // An order for a one-handed sword fixes the weapon class, so the two-handed axe must
            // be refused.
            crafting.WeaponDesign.StartOrder(CraftingTemplate.GetTemplateFromId("OneHandedSword"));
            messages = TestGame.MessageCount;
            vm.WeaponList.SelectedIndex = 2;
            Assert.Contains("BannerlordDB: 'Woodcutter's Axe' not loaded: the current crafting order needs another weapon class.", TestGame.MessagesSince(messages));

            messages = TestGame.MessageCount;
            picker.Click("WeaponRefreshButton");
            Assert.True(TestGame.TickUntil(() => TestGame.MessagesSince(messages).Contains("BannerlordDB: weapons refreshed (2).")));
            Assert.Contains("[GalriDor: load weapon...] | Falchion", picker.Write());

            // Showing the hero popup hides the picker root, and hiding the popup shows the picker
            // again.
            crafting.CraftingHeroPopup.IsVisible = true;
            Assert.Contains("BLDBCraftPickerRoot (hidden)", picker.Write());
            crafting.CraftingHeroPopup.IsVisible = false;
            Assert.DoesNotContain("(hidden)", picker.Write());

            // Popping the crafting state must leave no picker movie on the screen.
            Game.Current.GameStateManager.PopState();
            Assert.Empty(PlanPickerTests.Movies(screen));
        }

        [Fact]
        public void PartsMissingFromTheGameOfUnknownTypeOrNotFittingTheClassAreReported()
        {
            // Four pieces, one for each case: only axe_head_1 resolves; the others are listed in
            // input order as unknown type, absent from the game and wrong class.
            ResolvedWeapon resolved = CraftWeaponApplier.Resolve(Weapon("TwoHandedAxe", "Blade:axe_head_1", "Sheath:axe_sheath", "Blade:axe_head_9", "Guard:sword_guard_1"));

            Assert.Equal("axe_head_1", resolved.Pieces[0].Piece.StringId);
            Assert.Equal(new[] { "Sheath 'axe_sheath' (unknown part type)", "Blade 'axe_head_9' (not in this game version)",
                "Guard 'sword_guard_1' (does not fit weapon class 'TwoHandedAxe')" }, resolved.Missing);
            // An unknown template id gives a null Template.
            Assert.Null(CraftWeaponApplier.Resolve(Weapon("Scythe")).Template);

            TestGame.NewCampaign();
            Game.Current.GameStateManager.PushState(new CraftingState());
            int messages = TestGame.MessageCount;
            // On a real crafting screen, a piece the designer rejects is reported with the
            // designer's reason, not with one of the resolver's reasons.
            CraftWeaponApplier.Apply(ScreenManager.TopScreen, Weapon("TwoHandedAxe", "Handle:sword_handle_1"));
            Assert.Contains("BannerlordDB:   missing Handle 'sword_handle_1' (the designer did not accept it)", TestGame.MessagesSince(messages));
            Game.Current.GameStateManager.PopState();
        }

        [Fact]
        public void TheSliderMapsOntoTheScaleFrom90To110()
        {
            // Slider 0..100 maps onto 90..110 and is clamped outside that range: 37 gives 90 +
            // 7.4, shown as 97; 50 gives 100; -5 and 130 clamp to 90 and 110.
            Assert.Equal(new[] { 90, 90, 97, 100, 110, 110 }, new[] { -5, 0, 37, 50, 100, 130 }.Select(CraftWeaponApplier.ScaleFromSuwak));
        }
    }
}
