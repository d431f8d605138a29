// Stand-in of the game's API: the character developer and kingdom screens with their states and view models (TaleWorlds.CampaignSystem, SandBox.GauntletUI).
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Election;
using TaleWorlds.CampaignSystem.Election.Supporter;
using TaleWorlds.CampaignSystem.GameState;
using TaleWorlds.CampaignSystem.ViewModelCollection.CharacterDeveloper;
using TaleWorlds.CampaignSystem.ViewModelCollection.KingdomManagement;
using TaleWorlds.Core;
using TaleWorlds.Engine.GauntletUI;
using TaleWorlds.Library;
using TaleWorlds.ScreenSystem;

namespace TaleWorlds.CampaignSystem.ViewModelCollection.CharacterDeveloper
{
    public class CharacterDeveloperHeroItemVM : ViewModel
    {
        public CharacterDeveloperHeroItemVM(Hero hero)
        {
            Hero = hero;
        }

        public Hero Hero { get; }

        [DataSourceProperty]
        public string Name => Hero.Name.ToString();
    }

    /// <summary>The character developer: the clan's heroes, one of them selected.</summary>
    public class CharacterDeveloperVM : ViewModel
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public CharacterDeveloperVM()
        {
            foreach (Hero hero in Clan.PlayerClan.Heroes.Concat(Clan.PlayerClan.Companions))
                Heroes.Add(new CharacterDeveloperHeroItemVM(hero));
            SetCurrentHero(Heroes[0]);
        }

        [DataSourceProperty]
        public MBBindingList<CharacterDeveloperHeroItemVM> Heroes { get; } = new MBBindingList<CharacterDeveloperHeroItemVM>();

        public CharacterDeveloperHeroItemVM CurrentCharacter { get; private set; }

        /// <summary>The player selects a hero.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetCurrentHero(CharacterDeveloperHeroItemVM currentHero)
        {
            CurrentCharacter = currentHero;
            RefreshValues();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void RefreshValues()
        {
            base.RefreshValues();
        }
    }
}

namespace TaleWorlds.CampaignSystem.ViewModelCollection.KingdomManagement
{
    public class KingdomPoliciesVM : ViewModel
    {
        /// <summary>The policy tab is open.</summary>
        public bool Show { get; set; }
    }

    public class KingdomGiftFiefPopupVM : ViewModel
    {
        public bool IsOpen { get; set; }
    }

    /// <summary>The kingdom's decision window, where the player votes on a decision.</summary>
    public class KingdomDecisionsVM : ViewModel
    {
        public bool IsActive { get; private set; }

        public KingdomDecision CurrentDecision { get; private set; }

        public void RefreshWith(KingdomDecision decision)
        {
            CurrentDecision = decision;
            IsActive = true;
        }

        /// <summary>The player's vote: for the change or against it, with a support weight; the election then settles it.</summary>
        public void CastVote(bool inFavour, SupportWeights supportWeight)
        {
            KingdomDecision decision = CurrentDecision ?? throw new InvalidOperationException("no decision is open");
            var election = new KingdomElection(decision);
            election.StartElection();
            if (election.IsCancelled)
            {
                decision.Kingdom.RemoveDecision(decision);
            }
            else
            {
                // The first outcome leaves things as they are, the second makes the change.
                election.OnPlayerSupport(election.PossibleOutcomes[inFavour ? 1 : 0], supportWeight);
                election.DetermineOfficialSupport();
                election.ApplySelection();
            }
            CurrentDecision = null;
            IsActive = false;
        }
    }

    public class KingdomManagementVM : ViewModel
    {
        public KingdomPoliciesVM Policy { get; } = new KingdomPoliciesVM();

        public KingdomDecisionsVM Decision { get; } = new KingdomDecisionsVM();

        public KingdomGiftFiefPopupVM GiftFief { get; } = new KingdomGiftFiefPopupVM();
    }
}

namespace TaleWorlds.CampaignSystem.GameState
{
    public class CharacterDeveloperState : TaleWorlds.Core.GameState
    {
        internal override ScreenBase CreateScreen() => new SandBox.GauntletUI.GauntletCharacterDeveloperScreen();
    }

    public class KingdomState : TaleWorlds.Core.GameState
    {
        internal override ScreenBase CreateScreen() => new SandBox.GauntletUI.GauntletKingdomScreen();
    }
}

namespace SandBox.GauntletUI
{
    public class GauntletCharacterDeveloperScreen : ScreenBase
    {
        private readonly CharacterDeveloperVM _dataSource;

        public GauntletCharacterDeveloperScreen()
        {
            _dataSource = new CharacterDeveloperVM();
            var layer = new GauntletLayer("CharacterDeveloper");
            layer.LoadMovie("CharacterDeveloper", _dataSource);
            AddLayer(layer);
        }

        protected internal override void OnFinalize()
        {
            base.OnFinalize();
            _dataSource.OnFinalize();
        }
    }

    /// <summary>The kingdom screen adds its layer first; its view model comes after.</summary>
    public class GauntletKingdomScreen : ScreenBase
    {
        public GauntletKingdomScreen()
        {
            AddLayer(new GauntletLayer("KingdomScreen"));
            DataSource = new KingdomManagementVM();
        }

        public KingdomManagementVM DataSource { get; private set; }
    }
}
