// Stand-in of the game's API: conversation lines, a conversation that walks their tokens, and the arena master's perk reset (TaleWorlds.CampaignSystem).
using System.Collections.Generic;
using System.Linq;
using TaleWorlds.Localization;

namespace TaleWorlds.CampaignSystem
{
    public class ConversationSentence
    {
        public delegate bool OnConditionDelegate();

        public delegate void OnConsequenceDelegate();

        public delegate bool OnClickableConditionDelegate(out TextObject explanation);

        internal ConversationSentence(string id, string inputToken, string outputToken, string text, bool isPlayer,
            OnConditionDelegate condition, OnConsequenceDelegate consequence, int priority, OnClickableConditionDelegate clickableCondition)
        {
            Id = id;
            InputToken = inputToken;
            OutputToken = outputToken;
            Text = new TextObject(text);
            IsPlayer = isPlayer;
            Condition = condition;
            Consequence = consequence;
            Priority = priority;
            ClickableCondition = clickableCondition;
        }

        public string Id { get; }
        public string InputToken { get; }
        public string OutputToken { get; }
        internal TextObject Text { get; }
        internal bool IsPlayer { get; }
        internal OnConditionDelegate Condition { get; }
        internal OnConsequenceDelegate Consequence { get; }
        internal int Priority { get; }
        internal OnClickableConditionDelegate ClickableCondition { get; }
    }

    /// <summary>One line the player may say, with its text filled in and whether it can be clicked, and why not.</summary>
    public sealed class ConversationOption
    {
        internal ConversationOption(ConversationSentence sentence, string text, bool isClickable, string explanation)
        {
            Sentence = sentence;
            Text = text;
            IsClickable = isClickable;
            Explanation = explanation;
        }

        internal ConversationSentence Sentence { get; }
        public string Text { get; }
        public bool IsClickable { get; }
        public string Explanation { get; }
    }

    /// <summary>
    /// A conversation: at each token the NPC says its first line whose condition holds, then the player is
    /// offered the lines of the next token whose condition holds; choosing one runs its consequence.
    /// </summary>
    public class ConversationManager
    {
        private const string CloseWindow = "close_window";
        private readonly List<ConversationSentence> _lines = new List<ConversationSentence>();

        public string NpcText { get; private set; }

        public List<ConversationOption> PlayerOptions { get; } = new List<ConversationOption>();

        public bool IsActive => PlayerOptions.Count > 0;

        internal ConversationSentence AddLine(ConversationSentence sentence)
        {
            _lines.Add(sentence);
            return sentence;
        }

        public void StartConversation(string token) => GoTo(token);

        /// <summary>The player's click on an offered line; a greyed-out line is refused.</summary>
        public bool ChooseOption(int index)
        {
            ConversationOption option = PlayerOptions[index];
            if (!option.IsClickable)
                return false;
            option.Sentence.Consequence?.Invoke();
            GoTo(option.Sentence.OutputToken);
            return true;
        }

        private IEnumerable<ConversationSentence> Lines(string token, bool isPlayer) =>
            _lines.Where(line => line.InputToken == token && line.IsPlayer == isPlayer).OrderByDescending(line => line.Priority);

        private static bool Holds(ConversationSentence line) => line.Condition == null || line.Condition();

        private void GoTo(string token)
        {
            PlayerOptions.Clear();
            NpcText = null;
            ConversationSentence npcLine;
            while (token != CloseWindow && !Lines(token, true).Any() && (npcLine = Lines(token, false).FirstOrDefault(Holds)) != null)
            {
                NpcText = npcLine.Text.ToString();
                npcLine.Consequence?.Invoke();
                token = npcLine.OutputToken;
            }
            if (token == CloseWindow)
                return;
            foreach (ConversationSentence line in Lines(token, true).Where(Holds).ToList())
            {
                string text = line.Text.ToString();
                TextObject explanation = null;
                bool clickable = line.ClickableCondition == null || line.ClickableCondition(out explanation);
                PlayerOptions.Add(new ConversationOption(line, text, clickable, explanation?.ToString()));
            }
        }
    }
}

namespace TaleWorlds.CampaignSystem.CampaignBehaviors
{
    /// <summary>The arena master's retraining: the player picks a hero of the clan, then what to reset.</summary>
    public class PerkResetCampaignBehavior : CampaignBehaviorBase
    {
        private Hero _heroForPerkReset;

        public override void RegisterEvents() => CampaignEvents.OnSessionLaunchedEvent.AddNonSerializedListener(this, AddDialogs);

        public override void SyncData(IDataStore dataStore)
        {
        }

        private void AddDialogs(CampaignGameStarter starter)
        {
            starter.AddDialogLine("arena_master_greeting", "arena_master_pre_talk", "arena_master_talk", "What brings you to the arena?", null, null);
            starter.AddPlayerLine("arena_master_retrain", "arena_master_talk", "arena_master_select_hero", "I want one of my clan retrained.", null, null);
            starter.AddPlayerLine("arena_master_leave", "arena_master_talk", CloseWindowToken, "Farewell.", null, null);
            starter.AddDialogLine("arena_master_which_hero", "arena_master_select_hero", "arena_master_hero_list", "Who is it to be?", null, null);
            foreach (Hero hero in Clan.PlayerClan.Heroes.Concat(Clan.PlayerClan.Companions))
            {
                starter.AddPlayerLine("arena_master_hero_" + hero.StringId, "arena_master_hero_list", "arena_master_hero_selected",
                    hero.Name.ToString(), () => hero.IsAlive, () => _heroForPerkReset = hero);
            }
            starter.AddDialogLine("arena_master_which_skill", "arena_master_hero_selected", "arena_master_select_attribute", "What shall it be?", null, null);
            starter.AddPlayerLine("arena_master_never_mind", "arena_master_select_attribute", "arena_master_pre_talk", "Never mind.", null, null, 0);
            starter.AddDialogLine("arena_master_done", "arena_master_perk_reset_closure", CloseWindowToken, "It is done.", null, null);
        }

        private const string CloseWindowToken = "close_window";
    }
}
