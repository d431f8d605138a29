using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.CharacterCreationContent;
using TaleWorlds.Core;

namespace BLCharacterImport
{
    /// <summary>
    /// Which BannerlordDB build each companion should be developed along. Plans are
    /// chosen on the character developer screen (PlanPickerLayer) and saved here in the
    /// campaign save, so they follow the save and need nothing from the server.
    ///
    /// CharacterPlanner drives a hero towards their plan whenever they level up, gain
    /// a skill, or on the daily tick, as long as automatic development is on.
    /// </summary>
    public class PlanStore : CampaignBehaviorBase
    {
        /// <summary>
        /// Stored as one JSON string keyed by hero StringId, since the data store saves it as a
        /// plain string.
        /// </summary>
        string _plansJson = "{}";      // heroStringId to plan JSON, string as the data store allows

        public override void RegisterEvents()
        {
            CampaignEvents.HeroLevelledUp.AddNonSerializedListener(this, OnHeroLevelledUp);
            CampaignEvents.HeroGainedSkill.AddNonSerializedListener(this, OnHeroGainedSkill);
            CampaignEvents.DailyTickHeroEvent.AddNonSerializedListener(this, OnDailyTickHero);
            CampaignEvents.OnCharacterCreationIsOverEvent.AddNonSerializedListener(this, OnCharacterCreationIsOver);
            PlanSync.OnCampaignStarted();
        }

        public override void SyncData(IDataStore dataStore)
        {
            dataStore.SyncData("BLDBPlans", ref _plansJson);
            // An older save without this key can leave null; reset so ParseMap and later writes
            // see an object.
            if (_plansJson == null) _plansJson = "{}";
        }

        /// <summary>
        /// Null before a campaign is running, so every public method here becomes a no-op outside
        /// one.
        /// </summary>
        static PlanStore Instance =>
            Campaign.Current?.CampaignBehaviorManager == null
                ? null
                : GetCampaignBehavior<PlanStore>();

        public static CharacterBuildDto GetPlan(Hero hero)
        {
            var store = Instance;
            if (store == null || hero == null) return null;
            var all = ParseMap(store._plansJson);
            // A missing key or a non-object value both give no plan.
            return all[hero.StringId] is JObject obj ? FromJson(obj) : null;
        }

        /// <summary>Save a plan (or remove it, when build is null) and optionally apply it right away.</summary>
        public static void SetPlan(Hero hero, CharacterBuildDto build, bool applyNow = true)
        {
            var store = Instance;
            if (store == null || hero == null)
            {
                ImportLog.Write("SetPlan skipped: plan store or hero missing");
                return;
            }
            var all = ParseMap(store._plansJson);
            // Removing a hero that has no plan does nothing.
            if (build == null) all.Remove(hero.StringId);
            else all[hero.StringId] = ToJson(build);
            store._plansJson = all.ToString(Formatting.None);
            ImportLog.Write("plan for " + hero.StringId + ": " + (build == null ? "none" : build.Name));
            // A removal never applies; only a new plan is applied, and only when asked.
            if (build != null && applyNow) TryApply(hero);
        }

        void OnHeroLevelledUp(Hero hero, bool shouldNotify) => TryApply(hero);

        void OnHeroGainedSkill(Hero hero, SkillObject skill, int change, bool shouldNotify) => TryApply(hero);

        /// <summary>
        /// Applies the plan once a day as well, so a hero without new XP or levels
        /// still follows it.
        /// </summary>
        void OnDailyTickHero(Hero hero) => TryApply(hero);

        /// <summary>
        /// Calls ApplyPlan directly, since TryApply would still see character creation running.
        /// </summary>
        void OnCharacterCreationIsOver() => ApplyPlan(Hero.MainHero);

        /// <summary>
        /// Match saved plans to the freshly fetched list by build Id, taking over any
        /// name change, level, attributes, skills or perks the server now reports. New
        /// builds are never added to companions. Returns the refreshed plan names for the
        /// fetch log.
        /// </summary>
        public static List<string> RefreshFromBuilds(IEnumerable<CharacterBuildDto> builds)
        {
            var refreshed = new List<string>();
            var store = Instance;
            if (store == null || builds == null) return refreshed;
            var all = ParseMap(store._plansJson);
            foreach (var prop in all.Properties().ToList())
            {
                // Entries without a numeric id are left as they are.
                var id = (prop.Value as JObject)?["id"]?.Value<int?>();
                if (id == null) continue;
                var match = builds.FirstOrDefault(build => build.Id == id.Value);
                if (match == null) continue;
                var json = ToJson(match);
                // Unchanged builds are skipped, so the save is rewritten and logged only on a real
                // change.
                if (JToken.DeepEquals(json, prop.Value)) continue;
                prop.Value = json;
                refreshed.Add(match.Name);
                ImportLog.Write("plan refreshed from server for " + prop.Name + ": " + match.Name);
            }
            // Written back only after all entries are compared, as one string.
            if (refreshed.Count > 0) store._plansJson = all.ToString(Formatting.None);
            return refreshed;
        }

        /// <summary>
        /// Apply the saved plans of the main hero and of the player clan's heroes and
        /// companions right now.
        /// </summary>
        public static void ApplyAllAccessible()
        {
            if (Campaign.Current == null || !ImportConfig.AnyAutoDevelopment) return;
            // The list is computed fresh from the clan.
            var heroes = new List<Hero>();
            if (Hero.MainHero != null) heroes.Add(Hero.MainHero);
            if (Clan.PlayerClan != null)
            {
                heroes.AddRange(Clan.PlayerClan.Heroes);
                heroes.AddRange(Clan.PlayerClan.Companions);
            }
            // Distinct drops the main hero or a companion that appears in both lists, so each hero
            // gets one apply.
            foreach (var hero in heroes.Distinct()) TryApply(hero);
        }

        /// <summary>Apply the saved plan to one hero now.</summary>
        public static void ApplyNow(Hero hero) => TryApply(hero);

        static void TryApply(Hero hero)
        {
            // Not during character creation, nor while a developer session is open.
            if (IsCharacterCreationRunning || DeveloperSession.IsOpen) return;
            ApplyPlan(hero);
        }

        static bool IsCharacterCreationRunning =>
            Game.Current?.GameStateManager?.ActiveState is CharacterCreationState;

        static void ApplyPlan(Hero hero)
        {
            if (hero == null || !ImportConfig.AnyAutoDevelopment) return;
            try
            {
                var plan = GetPlan(hero);
                // Exceptions are logged per hero, so one bad plan does not stop the other heroes
                // from being applied.
                if (plan != null) CharacterPlanner.Apply(hero, plan);
            }
            catch (Exception ex) { ImportLog.Write("planner error for " + hero.StringId + ": " + ex); }
        }

        static JObject ParseMap(string json)
        {
            // A damaged or empty string becomes an empty map; the next SetPlan then overwrites
            // every stored plan.
            try { return JObject.Parse(string.IsNullOrWhiteSpace(json) ? "{}" : json); }
            catch (Exception) { return new JObject(); }
        }

        /// <summary>The build's career choices are stored with it when it has a career.</summary>
        static JObject ToJson(CharacterBuildDto build)
        {
            var attributes = new JObject();
            foreach (var kv in build.Attributes) attributes[kv.Key] = kv.Value;
            var skills = new JObject();
            foreach (var kv in build.Skills)
                skills[kv.Key] = new JObject { ["focus"] = kv.Value.Focus, ["level"] = kv.Value.Level };
            var perks = new JArray();
            foreach (var perk in build.Perks) perks.Add(perk);
            var json = new JObject
            {
                ["id"] = build.Id,
                ["name"] = build.Name,
                ["level"] = build.Level == null ? JValue.CreateNull() : (JToken)build.Level.Value,
                ["attributes"] = attributes,
                ["skills"] = skills,
                ["perks"] = perks
            };
            // The key is left out when there is no career, so FromJson leaves Career null.
            if (build.Career != null)
            {
                var choices = new JArray();
                foreach (var choice in build.Career.Choices) choices.Add(choice);
                json["career"] = new JObject { ["id"] = build.Career.Id, ["choices"] = choices };
            }
            return json;
        }

        static CharacterBuildDto FromJson(JObject json)
        {
            var build = new CharacterBuildDto
            {
                Id = (int?)json["id"] ?? 0,
                Name = (string)json["name"] ?? "",
                Level = json["level"]?.Value<int?>()
            };
            if (json["attributes"] is JObject attributes)
                foreach (var kv in attributes) build.Attributes[kv.Key] = (int)kv.Value;
            if (json["skills"] is JObject skills)
                foreach (var kv in skills)
                    build.Skills[kv.Key] = new PlanSkillDto
                    {
                        Focus = (int?)kv.Value["focus"] ?? 0,
                        Level = (int?)kv.Value["level"] ?? 0
                    };
            if (json["perks"] is JArray perks)
                build.Perks.AddRange(perks.Select(perk => (string)perk).Where(id => !string.IsNullOrEmpty(id)));
            if (json["career"] is JObject career)
            {
                var plan = new CareerPlanDto { Id = (string)career["id"] ?? "" };
                if (career["choices"] is JArray choices)
                    plan.Choices.AddRange(choices.Select(choice => (string)choice)
                        .Where(id => !string.IsNullOrEmpty(id)));
                build.Career = plan;
            }
            return build;
        }
    }
}
