// Stand-in of the game's API: the campaign, its behaviours, events, data store, game starter and models (TaleWorlds.CampaignSystem).
using System;
using System.Collections.Generic;
using System.Linq;
using TaleWorlds.CampaignSystem.Election;
using TaleWorlds.Core;

namespace TaleWorlds.CampaignSystem
{
    public class Campaign : GameType
    {
        private const float SecondsPerDay = 10f;
        private float _dayTime;

        /// <summary>A campaign over the default world, or over the world of a loaded save.</summary>
        internal Campaign(Campaign saved)
        {
            if (saved == null)
            {
                World.Create(this);
                return;
            }
            MainHero = saved.MainHero;
            PlayerClan = saved.PlayerClan;
            Heroes = saved.Heroes;
            Clans = saved.Clans;
            Kingdoms = saved.Kingdoms;
            Cultures = saved.Cultures;
        }

        public static Campaign Current => Game.Current?.GameType as Campaign;

        public CampaignBehaviorManager CampaignBehaviorManager { get; } = new CampaignBehaviorManager();

        public GameModels Models { get; } = new GameModels();

        public ConversationManager ConversationManager { get; } = new ConversationManager();

        internal CampaignEvents Events { get; } = new CampaignEvents();

        public Hero MainHero { get; internal set; }
        public Clan PlayerClan { get; internal set; }
        public List<Hero> Heroes { get; internal set; } = new List<Hero>();
        public List<Clan> Clans { get; internal set; } = new List<Clan>();
        public List<Kingdom> Kingdoms { get; internal set; } = new List<Kingdom>();
        public List<CultureObject> Cultures { get; internal set; } = new List<CultureObject>();

        public T GetCampaignBehavior<T>() where T : CampaignBehaviorBase =>
            CampaignBehaviorManager.Behaviors.OfType<T>().FirstOrDefault();

        internal void Launch(CampaignGameStarter starter, CampaignSave save)
        {
            CampaignBehaviorManager.Behaviors.AddRange(starter.CampaignBehaviors);
            foreach (CampaignBehaviorBase behavior in CampaignBehaviorManager.Behaviors)
            {
                if (save != null && save.Data.TryGetValue(behavior.GetType().FullName, out Dictionary<string, object> data))
                    behavior.SyncData(new DataStore(data, false));
                behavior.RegisterEvents();
            }
            Events.OnSessionLaunched.Invoke(starter);
        }

        internal CampaignSave Save()
        {
            var save = new CampaignSave(this);
            foreach (CampaignBehaviorBase behavior in CampaignBehaviorManager.Behaviors)
            {
                var data = new Dictionary<string, object>();
                behavior.SyncData(new DataStore(data, true));
                save.Data[behavior.GetType().FullName] = data;
            }
            return save;
        }

        /// <summary>Map time runs while no game state is open; each day raises the daily tick of every living hero.</summary>
        internal void Tick(float dt)
        {
            if (Game.Current.GameStateManager.ActiveState != null)
                return;
            _dayTime += dt;
            // Only the per-hero daily tick is raised here, once for each full 10 seconds of map
            // time. At 1/60 s a frame, that is one day after 600 frames. The game's campaign also
            // raises its hourly and other periodic events as time passes.
            while (_dayTime >= SecondsPerDay)
            {
                _dayTime -= SecondsPerDay;
                foreach (Hero hero in Heroes.Where(h => h.IsAlive).ToList())
                    Events.DailyTickHero.Invoke(hero);
            }
        }
    }

    public sealed class CampaignSave
    {
        internal CampaignSave(Campaign campaign)
        {
            Campaign = campaign;
        }

        internal Campaign Campaign { get; }

        internal Dictionary<string, Dictionary<string, object>> Data { get; } = new Dictionary<string, Dictionary<string, object>>();
    }

    public interface IDataStore
    {
        bool SyncData<T>(string key, ref T data);
    }

    internal sealed class DataStore : IDataStore
    {
        private readonly Dictionary<string, object> _data;
        private readonly bool _isSaving;

        public DataStore(Dictionary<string, object> data, bool isSaving)
        {
            _data = data;
            _isSaving = isSaving;
        }

        public bool SyncData<T>(string key, ref T data)
        {
            if (_isSaving)
                _data[key] = data;
            else if (_data.TryGetValue(key, out object value))
                data = (T)value;
            else
                return false;
            return true;
        }
    }

    public class CampaignBehaviorManager
    {
        public List<CampaignBehaviorBase> Behaviors { get; } = new List<CampaignBehaviorBase>();
    }

    public abstract class CampaignBehaviorBase
    {
        public abstract void RegisterEvents();

        public abstract void SyncData(IDataStore dataStore);

        public static T GetCampaignBehavior<T>() where T : CampaignBehaviorBase => Campaign.Current?.GetCampaignBehavior<T>();
    }

    public abstract class MbEventBase<TListener> where TListener : Delegate
    {
        private readonly List<TListener> _listeners = new List<TListener>();

        /// <summary>
        /// The owner argument is dropped and only the action is kept, so these listeners cannot be
        /// removed by owner. The game's campaign events record the owner so that ClearListeners can
        /// take off every listener an object added.
        /// </summary>
        public void AddNonSerializedListener(object owner, TListener action) => _listeners.Add(action);

        protected IEnumerable<TListener> Listeners => _listeners.ToList();
    }

    public sealed class MbEvent : MbEventBase<Action>
    {
        internal void Invoke()
        {
            foreach (Action listener in Listeners)
                listener();
        }
    }

    public sealed class MbEvent<T1> : MbEventBase<Action<T1>>
    {
        internal void Invoke(T1 t1)
        {
            foreach (Action<T1> listener in Listeners)
                listener(t1);
        }
    }

    public sealed class MbEvent<T1, T2> : MbEventBase<Action<T1, T2>>
    {
        internal void Invoke(T1 t1, T2 t2)
        {
            foreach (Action<T1, T2> listener in Listeners)
                listener(t1, t2);
        }
    }

    public sealed class MbEvent<T1, T2, T3, T4> : MbEventBase<Action<T1, T2, T3, T4>>
    {
        internal void Invoke(T1 t1, T2 t2, T3 t3, T4 t4)
        {
            foreach (Action<T1, T2, T3, T4> listener in Listeners)
                listener(t1, t2, t3, t4);
        }
    }

    /// <summary>The events of the running campaign; a new campaign starts with no listeners.</summary>
    public class CampaignEvents
    {
        internal readonly MbEvent<Hero, bool> LevelledUp = new MbEvent<Hero, bool>();
        internal readonly MbEvent<Hero, SkillObject, int, bool> GainedSkill = new MbEvent<Hero, SkillObject, int, bool>();
        internal readonly MbEvent<Hero> DailyTickHero = new MbEvent<Hero>();
        internal readonly MbEvent CharacterCreationIsOver = new MbEvent();
        internal readonly MbEvent<CampaignGameStarter> OnSessionLaunched = new MbEvent<CampaignGameStarter>();

        private static CampaignEvents Instance => Campaign.Current.Events;

        public static MbEvent<Hero, bool> HeroLevelledUp => Instance.LevelledUp;
        public static MbEvent<Hero, SkillObject, int, bool> HeroGainedSkill => Instance.GainedSkill;
        public static MbEvent<Hero> DailyTickHeroEvent => Instance.DailyTickHero;
        public static MbEvent OnCharacterCreationIsOverEvent => Instance.CharacterCreationIsOver;
        public static MbEvent<CampaignGameStarter> OnSessionLaunchedEvent => Instance.OnSessionLaunched;
    }

    public class CampaignGameStarter : IGameStarter
    {
        private readonly List<CampaignBehaviorBase> _behaviors = new List<CampaignBehaviorBase>();

        public IReadOnlyList<CampaignBehaviorBase> CampaignBehaviors => _behaviors;

        public void AddBehavior(CampaignBehaviorBase campaignBehavior) => _behaviors.Add(campaignBehavior);

        public ConversationSentence AddPlayerLine(string id, string inputToken, string outputToken, string text,
            ConversationSentence.OnConditionDelegate conditionDelegate, ConversationSentence.OnConsequenceDelegate consequenceDelegate,
            int priority = 100, ConversationSentence.OnClickableConditionDelegate clickableConditionDelegate = null)
        {
            return Campaign.Current.ConversationManager.AddLine(new ConversationSentence(id, inputToken, outputToken, text, true,
                conditionDelegate, consequenceDelegate, priority, clickableConditionDelegate));
        }

        public ConversationSentence AddDialogLine(string id, string inputToken, string outputToken, string text,
            ConversationSentence.OnConditionDelegate conditionDelegate, ConversationSentence.OnConsequenceDelegate consequenceDelegate,
            int priority = 100)
        {
            return Campaign.Current.ConversationManager.AddLine(new ConversationSentence(id, inputToken, outputToken, text, false,
                conditionDelegate, consequenceDelegate, priority, null));
        }
    }

    public class GameModels
    {
        public CharacterDevelopmentModel CharacterDevelopmentModel { get; } = new CharacterDevelopmentModel();

        public ClanPoliticsModel ClanPoliticsModel { get; } = new ClanPoliticsModel();
    }

    public class CharacterDevelopmentModel
    {
        public int MaxAttribute => 10;

        public int MaxFocusPerSkill => 5;
    }

    public class ClanPoliticsModel
    {
        /// <summary>
        /// The ruler's price for choosing an outcome over the one with more support: 40 plus 30 per point of
        /// support between them, a fifth less under Royal Privilege.
        /// </summary>
        public int GetInfluenceRequiredToOverrideKingdomDecision(DecisionOutcome popularOption, DecisionOutcome overridingOption, KingdomDecision decision)
        {
            float gap = Math.Max(0f, popularOption.TotalSupportPoints - overridingOption.TotalSupportPoints);
            float cost = 40f + gap * 30f;
            if (decision.Kingdom.ActivePolicies.Contains(DefaultPolicies.RoyalPrivilege))
                cost *= 0.8f;
            return (int)cost;
        }
    }
}
