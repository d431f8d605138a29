// Stand-in of the game's API: game, states, multi-selection inquiries, skills, attributes and races (TaleWorlds.Core, TaleWorlds.ObjectSystem).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TaleWorlds.Core.ImageIdentifiers;
using TaleWorlds.Localization;
using TaleWorlds.ObjectSystem;
using TaleWorlds.ScreenSystem;

namespace TaleWorlds.ObjectSystem
{
    public abstract class MBObjectBase
    {
        protected MBObjectBase(string stringId)
        {
            StringId = stringId;
        }

        public string StringId { get; }

        public override string ToString() => StringId;
    }
}

namespace TaleWorlds.Core.ImageIdentifiers
{
    public class ImageIdentifier
    {
    }
}

namespace TaleWorlds.Core
{
    public class InquiryElement
    {
        /// <summary>
        /// The image identifier is ignored and not kept, unlike the game's InquiryElement, which
        /// stores it for the inquiry's display.
        /// </summary>
        public InquiryElement(object identifier, string title, ImageIdentifier imageIdentifier)
        {
            Identifier = identifier;
            Title = title;
        }

        public object Identifier { get; }
        public string Title { get; }
    }

    public class MultiSelectionInquiryData
    {
        /// <summary>
        /// isExitShown, soundEventPath and isSeachAvailable are accepted but not stored, whereas
        /// the game's inquiry data keeps them as properties.
        /// </summary>
        public MultiSelectionInquiryData(string titleText, string descriptionText, List<InquiryElement> inquiryElements,
            bool isExitShown, int minSelectableOptionCount, int maxSelectableOptionCount, string affirmativeText,
            string negativeText, Action<List<InquiryElement>> affirmativeAction, Action<List<InquiryElement>> negativeAction,
            string soundEventPath = "", bool isSeachAvailable = false)
        {
            TitleText = titleText;
            DescriptionText = descriptionText;
            InquiryElements = inquiryElements;
            MinSelectableOptionCount = minSelectableOptionCount;
            MaxSelectableOptionCount = maxSelectableOptionCount;
            AffirmativeText = affirmativeText;
            NegativeText = negativeText;
            AffirmativeAction = affirmativeAction;
            NegativeAction = negativeAction;
        }

        public string TitleText { get; }
        public string DescriptionText { get; }
        public List<InquiryElement> InquiryElements { get; }
        public int MinSelectableOptionCount { get; }
        public int MaxSelectableOptionCount { get; }
        public string AffirmativeText { get; }
        public string NegativeText { get; }
        public Action<List<InquiryElement>> AffirmativeAction { get; }
        public Action<List<InquiryElement>> NegativeAction { get; }
    }

    public static class MBInformationManager
    {
        public static MultiSelectionInquiryData ActiveMultiSelection { get; private set; }

        /// <summary>
        /// The inquiry opens at once and replaces any open one. pauseGameActiveState and prioritize
        /// are ignored, though in the game they pause the running state and put the inquiry ahead
        /// of others.
        /// </summary>
        public static void ShowMultiSelectionInquiry(MultiSelectionInquiryData data, bool pauseGameActiveState = false, bool prioritize = false)
        {
            ActiveMultiSelection = data;
        }

        /// <summary>
        /// The player's answer: the elements picked by title, then the affirmative or negative button.
        /// An affirmative answer outside the selectable count is refused and the inquiry stays open.
        /// </summary>
        public static bool AnswerMultiSelection(bool affirmative, params string[] titles)
        {
            MultiSelectionInquiryData data = ActiveMultiSelection ?? throw new InvalidOperationException("no inquiry is open");
            List<InquiryElement> selected = data.InquiryElements.Where(e => titles.Contains(e.Title)).ToList();
            if (affirmative && (selected.Count < data.MinSelectableOptionCount || selected.Count > data.MaxSelectableOptionCount))
                return false;
            ActiveMultiSelection = null;
            (affirmative ? data.AffirmativeAction : data.NegativeAction)?.Invoke(selected);
            return true;
        }
    }

    public abstract class GameType
    {
    }

    public interface IGameStarter
    {
    }

    public sealed class Game
    {
        public Game(GameType gameType)
        {
            GameType = gameType;
            GameStateManager = new GameStateManager();
        }

        public static Game Current { get; internal set; }

        public GameType GameType { get; }

        public GameStateManager GameStateManager { get; }
    }

    /// <summary>The stack of game states; each pushed state opens its screen and each popped one closes it.</summary>
    public class GameStateManager
    {
        private readonly List<GameState> _states = new List<GameState>();
        private readonly Dictionary<GameState, ScreenBase> _screens = new Dictionary<GameState, ScreenBase>();

        public static GameStateManager Current => Game.Current?.GameStateManager;

        public GameState ActiveState => _states.LastOrDefault();

        /// <summary>
        /// The state below is not deactivated here. The game's manager calls OnDeactivate on the
        /// previously active state before it activates the new one.
        /// </summary>
        public void PushState(GameState gameState)
        {
            _states.Add(gameState);
            gameState.OnActivate();
            ScreenBase screen = gameState.CreateScreen();
            if (screen != null)
            {
                _screens[gameState] = screen;
                ScreenManager.PushScreen(screen);
            }
        }

        /// <summary>
        /// The state that becomes active again after the pop gets no new OnActivate here, as it
        /// does in the game's manager.
        /// </summary>
        public void PopState()
        {
            GameState state = ActiveState ?? throw new InvalidOperationException("no game state to pop");
            _states.Remove(state);
            state.OnFinalize();
            if (_screens.TryGetValue(state, out ScreenBase screen))
            {
                _screens.Remove(state);
                ScreenManager.PopScreen(screen);
            }
        }
    }

    public abstract class GameState
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected internal virtual void OnActivate()
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected internal virtual void OnFinalize()
        {
        }

        internal virtual ScreenBase CreateScreen() => null;
    }

    public sealed class CharacterAttribute : MBObjectBase
    {
        public CharacterAttribute(string stringId, string name) : base(stringId)
        {
            Name = new TextObject(name);
        }

        public TextObject Name { get; }
    }

    public sealed class SkillObject : MBObjectBase
    {
        public SkillObject(string stringId, string name, CharacterAttribute attribute) : base(stringId)
        {
            Name = new TextObject(name);
            CharacterAttribute = attribute;
        }

        public TextObject Name { get; }

        public CharacterAttribute CharacterAttribute { get; }
    }

    public static class FaceGen
    {
        private static readonly string[] RaceNames = { "human", "elf", "dwarf" };

        public static string[] GetRaceNames() => (string[])RaceNames.Clone();
    }
}
