// Stand-in of the game's API: smithing's weapon classes, pieces, crafting logic, its view models, state and screen (TaleWorlds.Core, TaleWorlds.CampaignSystem, SandBox.GauntletUI).
using System.Collections.Generic;
using System.Linq;
using TaleWorlds.CampaignSystem.GameState;
using TaleWorlds.CampaignSystem.ViewModelCollection.WeaponCrafting;
using TaleWorlds.CampaignSystem.ViewModelCollection.WeaponCrafting.WeaponDesign;
using TaleWorlds.Core;
using TaleWorlds.Engine.GauntletUI;
using TaleWorlds.Library;
using TaleWorlds.ObjectSystem;
using TaleWorlds.ScreenSystem;

namespace TaleWorlds.Core
{
    public class CraftingPiece : MBObjectBase
    {
        public enum PieceTypes
        {
            Blade,
            Guard,
            Handle,
            Pommel,
        }

        private CraftingPiece(string stringId, PieceTypes pieceType) : base(stringId)
        {
            PieceType = pieceType;
        }

        public PieceTypes PieceType { get; }

        /// <summary>
        /// Nine pieces are built in here. The game loads its crafting pieces from the modules' data
        /// through its object manager.
        /// </summary>
        public static IReadOnlyList<CraftingPiece> All { get; } = new List<CraftingPiece>
        {
            new CraftingPiece("sword_blade_1", PieceTypes.Blade),
            new CraftingPiece("sword_blade_2", PieceTypes.Blade),
            new CraftingPiece("sword_guard_1", PieceTypes.Guard),
            new CraftingPiece("sword_guard_2", PieceTypes.Guard),
            new CraftingPiece("sword_handle_1", PieceTypes.Handle),
            new CraftingPiece("sword_pommel_1", PieceTypes.Pommel),
            new CraftingPiece("axe_head_1", PieceTypes.Blade),
            new CraftingPiece("axe_handle_1", PieceTypes.Handle),
            new CraftingPiece("axe_handle_2", PieceTypes.Handle),
        };
    }

    /// <summary>A weapon class and the pieces it is built from.</summary>
    public class CraftingTemplate : MBObjectBase
    {
        private CraftingTemplate(string stringId, params string[] pieces) : base(stringId)
        {
            Pieces = CraftingPiece.All.Where(piece => pieces.Contains(piece.StringId)).ToList();
        }

        /// <summary>
        /// Only two weapon classes exist here, while the game reads its crafting templates from the
        /// modules' data.
        /// </summary>
        internal static readonly List<CraftingTemplate> All = new List<CraftingTemplate>
        {
            new CraftingTemplate("OneHandedSword", "sword_blade_1", "sword_blade_2", "sword_guard_1", "sword_guard_2", "sword_handle_1", "sword_pommel_1"),
            new CraftingTemplate("TwoHandedAxe", "axe_head_1", "axe_handle_1", "axe_handle_2"),
        };

        public List<CraftingPiece> Pieces { get; }

        public static CraftingTemplate GetTemplateFromId(string templateId) => All.FirstOrDefault(t => t.StringId == templateId);

        public bool IsPieceTypeUsable(CraftingPiece.PieceTypes pieceType) => Pieces.Any(piece => piece.PieceType == pieceType);
    }

    public class WeaponDesignElement
    {
        internal WeaponDesignElement(CraftingPiece craftingPiece, int scalePercentage)
        {
            CraftingPiece = craftingPiece;
            ScalePercentage = scalePercentage;
        }

        public CraftingPiece CraftingPiece { get; }

        public bool IsValid => CraftingPiece != null;

        public int ScalePercentage { get; }
    }

    /// <summary>The designer's logic: the weapon class and the piece chosen for each piece type.</summary>
    public class Crafting
    {
        public Crafting(CraftingTemplate craftingTemplate)
        {
            SwitchToCraftingTemplate(craftingTemplate);
        }

        public CraftingTemplate CurrentCraftingTemplate { get; private set; }

        public WeaponDesignElement[] SelectedPieces { get; } = new WeaponDesignElement[4];

        /// <summary>A new class starts with its first piece of each type, or an empty slot.</summary>
        public void SwitchToCraftingTemplate(CraftingTemplate craftingTemplate)
        {
            CurrentCraftingTemplate = craftingTemplate;
            for (int i = 0; i < SelectedPieces.Length; i++)
                SelectedPieces[i] = new WeaponDesignElement(craftingTemplate.Pieces.FirstOrDefault(p => (int)p.PieceType == i), 100);
        }

        /// <summary>Puts a piece in its slot when the current class is built from it.</summary>
        public bool SwitchToPiece(CraftingPiece piece, int scalePercentage)
        {
            if (!CurrentCraftingTemplate.Pieces.Contains(piece))
                return false;
            SelectedPieces[(int)piece.PieceType] = new WeaponDesignElement(piece, scalePercentage);
            return true;
        }
    }
}

namespace TaleWorlds.CampaignSystem.ViewModelCollection.WeaponCrafting
{
    public class CraftingPopupVM : ViewModel
    {
        private bool _isVisible;

        [DataSourceProperty]
        public bool IsVisible
        {
            get => _isVisible;
            set
            {
                if (value == _isVisible)
                    return;
                _isVisible = value;
                OnPropertyChangedWithValue(value, nameof(IsVisible));
            }
        }
    }

    public class CraftingVM : ViewModel
    {
        private readonly Crafting _crafting;
        private bool _isInCraftingMode = true;

        public CraftingVM(Crafting crafting)
        {
            _crafting = crafting;
            WeaponDesign = new WeaponDesignVM(crafting);
        }

        public WeaponDesignVM WeaponDesign { get; }

        public CraftingPopupVM CraftingHeroPopup { get; } = new CraftingPopupVM();

        /// <summary>Smithing's tabs: crafting, or smelting and refining when false.</summary>
        [DataSourceProperty]
        public bool IsInCraftingMode
        {
            get => _isInCraftingMode;
            set
            {
                if (value == _isInCraftingMode)
                    return;
                _isInCraftingMode = value;
                OnPropertyChangedWithValue(value, nameof(IsInCraftingMode));
            }
        }

        /// <summary>
        /// Loads a design: switches to its class (refused under an order for another class), then sets the
        /// pieces the class is built from, each with its scale.
        /// </summary>
        public void SetCurrentDesignManually(CraftingTemplate craftingTemplate, (CraftingPiece, int)[] pieces)
        {
            if (!WeaponDesign.IsInFreeMode && craftingTemplate != WeaponDesign.OrderTemplate)
                return;
            if (_crafting.CurrentCraftingTemplate != craftingTemplate)
                _crafting.SwitchToCraftingTemplate(craftingTemplate);
            foreach ((CraftingPiece piece, int scale) in pieces.Where(p => p.Item1 != null))
                _crafting.SwitchToPiece(piece, scale);
        }
    }
}

namespace TaleWorlds.CampaignSystem.ViewModelCollection.WeaponCrafting.WeaponDesign
{
    public class WeaponDesignVM : ViewModel
    {
        private readonly Crafting _crafting;
        private bool _isInFinalCraftingStage;

        internal WeaponDesignVM(Crafting crafting)
        {
            _crafting = crafting;
        }

        public bool IsInFreeMode { get; private set; } = true;

        public CraftingTemplate OrderTemplate { get; private set; }

        [DataSourceProperty]
        public bool IsInFinalCraftingStage
        {
            get => _isInFinalCraftingStage;
            set
            {
                if (value == _isInFinalCraftingStage)
                    return;
                _isInFinalCraftingStage = value;
                OnPropertyChangedWithValue(value, nameof(IsInFinalCraftingStage));
            }
        }

        public CraftingPopupVM CraftingOrderPopup { get; } = new CraftingPopupVM();
        public CraftingPopupVM WeaponClassSelectionPopup { get; } = new CraftingPopupVM();
        public CraftingPopupVM CraftingHistory { get; } = new CraftingPopupVM();

        /// <summary>The player takes a crafting order: the designer switches to its class and keeps it.</summary>
        public void StartOrder(CraftingTemplate template)
        {
            OrderTemplate = template;
            IsInFreeMode = false;
            _crafting.SwitchToCraftingTemplate(template);
        }
    }
}

namespace TaleWorlds.CampaignSystem.GameState
{
    public class CraftingState : TaleWorlds.Core.GameState
    {
        public Crafting CraftingLogic { get; } = new Crafting(CraftingTemplate.GetTemplateFromId("OneHandedSword"));

        internal override ScreenBase CreateScreen() => new SandBox.GauntletUI.GauntletCraftingScreen(this);
    }
}

namespace SandBox.GauntletUI
{
    public class GauntletCraftingScreen : ScreenBase
    {
        private readonly CraftingVM _dataSource;

        public GauntletCraftingScreen(CraftingState state)
        {
            _dataSource = new CraftingVM(state.CraftingLogic);
            AddLayer(new GauntletLayer("CraftingScreen"));
        }

        protected internal override void OnFinalize()
        {
            base.OnFinalize();
            _dataSource.OnFinalize();
        }
    }
}
