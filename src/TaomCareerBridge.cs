/*
 * Gives the main hero the career choices a build plans, by reflecting into TAOM's career services.
 * EnsureResolved looks up the TAOM assembly, its service interfaces and their methods once per
 * process and caches the outcome in _resolved, _available and _api. Apply gates on hero, plan and
 * screen state, then ApplyCore checks that the hero's career matches the plan. It walks the
 * planned choices in order, checking points, tier gate and keystone rule for each before asking
 * TAOM to add it. The first choice that fails stops the walk, so the choices after it are not
 * tried.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using TaleWorlds.CampaignSystem;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.ScreenSystem;

// Bridges to TAOM's career system so the career choices a build plans can be given to the
// main hero. The services are resolved from TAOM's own IoC.
//
// Every type and member is looked up by name and every call is checked. Any miss switches
// the feature off and the import keeps working without it.
namespace BLCharacterImport
{
    internal static class TaomCareerBridge
    {
        const string TaomAssemblyName = "TAOM";
        const string CareerNs = "TAOM.Features.CareerSystem";
        const BindingFlags PublicInstance = BindingFlags.Public | BindingFlags.Instance;
        const BindingFlags PublicStatic = BindingFlags.Public | BindingFlags.Static;

        /// <summary>
        /// Resolution happens once: after the first call, later calls return the cached _available
        /// even if TAOM loads afterwards.
        /// </summary>
        static bool _resolved;
        static bool _available;
        static Api _api;

        public static bool IsAvailable => EnsureResolved();

        // Gives the main hero the career choices the plan has planned.
        public static void Apply(Hero hero, CharacterBuildDto plan)
        {
            // A hero or plan that is null, a plan with no career, or an empty choice list is a
            // no-op.
            if (hero == null || plan?.Career == null || plan.Career.Choices.Count == 0) return;
            // Only the main hero is handled. Resolution is checked before the screen test, so the
            // log line about a missing API appears on the first call either way.
            if (hero != Hero.MainHero || !EnsureResolved() || IsCareerScreenOpen()) return;

            // Reflection failures, such as a required service that cannot be resolved, end here.
            // They are logged per call and do not switch the feature off.
            try { ApplyCore(hero, plan.Career); }
            catch (Exception ex) { ImportLog.Write("career planner error for " + hero.StringId + ": " + ex); }
        }

        // =============================================================================================

        static void ApplyCore(Hero hero, CareerPlanDto plan)
        {
            var api = _api;
            var heroId = hero.StringId;
            // Resolve throws when a service is absent, which the catch in Apply turns into a log
            // line; only the quest service is optional.
            var data = Resolve(api.DataServiceType);
            var registry = Resolve(api.RegistryType);
            var passive = Resolve(api.PassiveServiceType);
            var questService = TryResolve(api.QuestServiceType);

            // The plan's career id must equal the hero's career exactly (ordinal). Any mismatch,
            // including a hero with no career, warns and changes nothing.
            var heroCareer = (string)api.GetCareerStringId.Invoke(data, new object[] { heroId });
            if (!string.Equals(heroCareer, plan.Id, StringComparison.Ordinal))
            {
                WarnCareerMismatch(plan.Id, heroCareer);
                return;
            }
            var career = api.GetCareer.Invoke(registry, new object[] { heroCareer });
            if (career == null)
            {
                ImportLog.Write("career: '" + heroCareer + "' is not in the TAOM registry, automat skipped");
                return;
            }

            // The level is read once and used for every choice in this pass.
            var level = hero.Level;
            foreach (var choiceId in plan.Choices)
            {
                // Taken choices are re-read on each pass, so a choice added earlier in the loop
                // counts as taken, and choices already owned are skipped without using a point.
                if (ChoiceIds(api, data, heroId).Contains(choiceId)) continue;

                // Free points come from the level and the current number of choices. A value of 0
                // or below stops the walk at this choice.
                var count = (int)api.GetChoiceCount.Invoke(data, new object[] { heroId });
                if ((int)api.GetUnspentPoints.Invoke(registry, new object[] { level, count }) <= 0)
                {
                    Stop(heroId, choiceId, "no free career point at level " + level);
                    return;
                }

                var choice = api.GetChoice.Invoke(registry, new object[] { choiceId });
                if (choice == null) { Stop(heroId, choiceId, "unknown choice id"); return; }

                // A tier of -1 means the hero's career has no group containing this choice.
                var tier = TierOf(api, registry, career, choiceId);
                if (tier < 0) { Stop(heroId, choiceId, "choice not found in any group of career '" + heroCareer + "'"); return; }

                // IsTierUnlocked layers TAOM's story quests on top of the level table; use it
                // when the quest service is there, the plain level check otherwise.
                var unlocked = questService != null
                    ? (bool)api.IsTierUnlocked.Invoke(questService, new object[] { level, tier, heroId })
                    : (bool)api.IsTierAvailable.Invoke(registry, new object[] { level, tier });
                ImportLog.Write("career gate: " + choiceId + " tier " + tier + " open " + unlocked + " at level " + level);
                if (!unlocked) { Stop(heroId, choiceId, "tier " + tier + " is not open at level " + level); return; }

                // One keystone per tier: a keystone of the same tier that is already taken stops
                // the automat, unless a whole tier-3 group is complete.
                if (KeystoneLocked(api, data, registry, career, choice, choiceId, tier, heroId))
                {
                    Stop(heroId, choiceId, "keystone of the same tier already taken");
                    return;
                }

                // The maximum is recomputed for the level and passed along, so TAOM makes the
                // final decision on the cap.
                var maxChoices = (int)api.GetMaxChoicesForHero.Invoke(registry, new object[] { level });
                if (!(bool)api.TryAddChoice.Invoke(data, new object[] { heroId, choiceId, maxChoices }))
                {
                    Stop(heroId, choiceId, "TAOM refused the choice");
                    return;
                }
                // The passive cache is refreshed after each accepted choice, before the next one
                // is checked.
                api.RefreshCache.Invoke(passive, new object[] { data, registry });
                InformationManager.DisplayMessage(new InformationMessage("BannerlordDB: career choice " + choiceId + " given to " + hero.Name + "."));
                ImportLog.Write("career choice " + choiceId + " given to " + heroId);
            }
        }

        // which tier of the career tree this choice sits in, or -1 when the career
        // in the game does not contain it
        static int TierOf(Api api, object registry, object career, string choiceId)
        {
            // A career without a readable ChoiceGroupIds yields -1. Otherwise the first group that
            // lists the choice decides the tier; a group with no Tier value converts to 0, not -1.
            if (!(Read(career, "ChoiceGroupIds") is IEnumerable<string> groupIds)) return -1;
            foreach (var groupId in groupIds.ToList())
            {
                var group = api.GetGroup.Invoke(registry, new object[] { groupId });
                if (group == null) continue;
                if (!(Read(group, "ChoiceIds") is IEnumerable<string> ids)) continue;
                if (ids.Contains(choiceId)) return Convert.ToInt32(Read(group, "Tier"));
            }
            return -1;
        }

        // A keystone is blocked by another taken keystone of its own tier, unless the hero
        // has completed a tier-3 group.
        static bool KeystoneLocked(Api api, object data, object registry, object career, object choice, string choiceId, int tier, string heroId)
        {
            if (!IsKeystone(choice)) return false;
            // Taken ids are copied once into a list, because the loops below test membership many
            // times.
            var taken = ChoiceIds(api, data, heroId).ToList();
            // A career without ChoiceGroupIds gives an empty group list, so a keystone is then
            // never locked.
            var groupIds = ((IEnumerable<string>)Read(career, "ChoiceGroupIds") ?? Enumerable.Empty<string>()).ToList();
            if (HasCompleteTier3Group(api, registry, groupIds, taken)) return false;

            foreach (var groupId in groupIds)
            {
                var group = api.GetGroup.Invoke(registry, new object[] { groupId });
                if (group == null || Convert.ToInt32(Read(group, "Tier")) != tier) continue;
                foreach (var other in (IEnumerable<string>)Read(group, "ChoiceIds") ?? Enumerable.Empty<string>())
                {
                    // The choice itself and choices not taken are ignored. Only another taken
                    // keystone in a group of the same tier locks.
                    if (other == choiceId || !taken.Contains(other)) continue;
                    if (IsKeystone(api.GetChoice.Invoke(registry, new object[] { other }))) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// True when some tier-3 group has at least one choice and every one of its choices is
        /// taken. For example, ids [a, b] with taken [a, b, c] counts, while an empty group never
        /// does.
        /// </summary>
        static bool HasCompleteTier3Group(Api api, object registry, IEnumerable<string> groupIds, List<string> taken)
        {
            foreach (var groupId in groupIds)
            {
                var group = api.GetGroup.Invoke(registry, new object[] { groupId });
                if (group == null || Convert.ToInt32(Read(group, "Tier")) != 3) continue;
                var ids = ((IEnumerable<string>)Read(group, "ChoiceIds") ?? Enumerable.Empty<string>()).ToList();
                if (ids.Count > 0 && ids.All(taken.Contains)) return true;
            }
            return false;
        }

        /// <summary>
        /// The Type member is compared as text, so an enum or a string holding "Keystone" both
        /// match.
        /// </summary>
        static bool IsKeystone(object choice) => choice != null && string.Equals(Read(choice, "Type")?.ToString(), "Keystone", StringComparison.Ordinal);

        /// <summary>
        /// Starts empty so the first warning always shows; after that, only a different text is
        /// shown again.
        /// </summary>
        static string _lastMismatchWarning = "";

        static void WarnCareerMismatch(string planCareer, string heroCareer)
        {
            // An empty or null hero career is shown as 'none', so plan 'x' against no career reads
            // "... career 'x' but your career is 'none'".
            var text = "the build's plan is for career '" + planCareer + "' but your career is '" + (string.IsNullOrEmpty(heroCareer) ? "none" : heroCareer) + "'. Career choices are not automatic until you change it in the game.";
            if (text == _lastMismatchWarning) return;
            _lastMismatchWarning = text;
            InformationManager.DisplayMessage(new InformationMessage("BannerlordDB: " + text));
            ImportLog.Write("career: " + text);
        }

        static void Stop(string heroId, string choiceId, string reason)
        {
            ImportLog.Write("career automat stopped at '" + choiceId + "' for " + heroId + ": " + reason);
        }

        // Career data is left alone while a careers screen or state is open.
        static bool IsCareerScreenOpen()
        {
            // Matches the case-sensitive substring "Career" in the type name of the top screen or
            // the active game state; a missing screen or state counts as an empty name.
            var top = ScreenManager.TopScreen?.GetType().Name ?? "";
            var state = GameStateManager.Current?.ActiveState?.GetType().Name ?? "";
            return top.IndexOf("Career", StringComparison.Ordinal) >= 0 || state.IndexOf("Career", StringComparison.Ordinal) >= 0;
        }

        // ---- resolution ------------------------------------------------------------------------

        sealed class Api
        {
            public Type IocType, DataServiceType, RegistryType, PassiveServiceType, QuestServiceType;
            public MethodInfo ResolveService;
            public MethodInfo GetCareerStringId, GetChoiceCount, GetChoiceIds, TryAddChoice;
            public MethodInfo GetCareer, GetChoice, GetGroup, GetUnspentPoints, GetMaxChoicesForHero, IsTierAvailable;
            public MethodInfo RefreshCache, IsTierUnlocked;
        }

        static bool EnsureResolved()
        {
            if (_resolved) return _available;
            _resolved = true;
            // Nothing is looked up unless the detected profile is "taom", and that answer is
            // cached like any other.
            if (GameProfile.Detect() != "taom") return false;   // no other mod has this system

            var missing = new List<string>();
            try
            {
                // The first loaded assembly whose simple name is exactly TAOM is used.
                var taom = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == TaomAssemblyName);
                _api = taom == null ? null : BuildApi(taom, missing);
                // BuildApi is skipped when the assembly is absent, so the missing list names the
                // assembly instead of its types.
                if (taom == null) missing.Add("assembly TAOM");
            }
            catch (Exception ex) { missing.Add(ex.GetType().Name); }

            // Both conditions are needed: an exception thrown after BuildApi returns can still
            // leave _api set.
            _available = _api != null && missing.Count == 0;
            if (!_available)
            {
                // Name what was not found, so a report from the log is useful.
                ImportLog.Write("career automat disabled, TAOM API not found: " + string.Join(", ", missing));
                // Clearing _api keeps Resolve from ever running against a partly built API.
                _api = null;
            }
            else ImportLog.Write("career automat ready (TAOM career API found)");
            return _available;
        }

        static Api BuildApi(Assembly taom, List<string> missing)
        {
            // Every lookup runs even after a miss, so the log names all the missing parts at once.
            // FindMethod accepts a null type and records it as "?".
            var api = new Api
            {
                IocType = FindType(taom, "TAOM.IoC", missing),
                DataServiceType = FindType(taom, CareerNs + ".ICareerDataService", missing),
                RegistryType = FindType(taom, CareerNs + ".ICareerRegistry", missing),
                PassiveServiceType = FindType(taom, CareerNs + ".ICareerPassiveService", missing),
                QuestServiceType = FindType(taom, CareerNs + ".ICareerQuestService", missing),
            };
            api.ResolveService = FindMethod(api.IocType, "Resolve", PublicStatic, missing);
            api.GetCareerStringId = FindMethod(api.DataServiceType, "GetCareerStringId", PublicInstance, missing);
            api.GetChoiceCount = FindMethod(api.DataServiceType, "GetChoiceCount", PublicInstance, missing);
            api.GetChoiceIds = FindMethod(api.DataServiceType, "GetChoiceIds", PublicInstance, missing);
            api.TryAddChoice = FindMethod(api.DataServiceType, "TryAddChoice", PublicInstance, missing);
            api.GetCareer = FindMethod(api.RegistryType, "GetCareer", PublicInstance, missing);
            api.GetChoice = FindMethod(api.RegistryType, "GetChoice", PublicInstance, missing);
            api.GetGroup = FindMethod(api.RegistryType, "GetGroup", PublicInstance, missing);
            api.GetUnspentPoints = FindMethod(api.RegistryType, "GetUnspentPoints", PublicInstance, missing);
            api.GetMaxChoicesForHero = FindMethod(api.RegistryType, "GetMaxChoicesForHero", PublicInstance, missing);
            api.IsTierAvailable = FindMethod(api.RegistryType, "IsTierAvailable", PublicInstance, missing);
            api.RefreshCache = FindMethod(api.PassiveServiceType, "RefreshCache", PublicInstance, missing);
            api.IsTierUnlocked = FindMethod(api.QuestServiceType, "IsTierUnlocked", PublicInstance, missing);
            // Any miss makes the whole API null; there is no partial mode, even for the optional
            // quest service.
            return missing.Count == 0 ? api : null;
        }

        static Type FindType(Assembly taom, string fullName, List<string> missing)
        {
            // Passing false makes GetType return null instead of throwing when the type is absent.
            var type = taom.GetType(fullName, false);
            if (type == null) missing.Add(fullName);
            return type;
        }

        static MethodInfo FindMethod(Type type, string name, BindingFlags flags, List<string> missing)
        {
            // The first public method with the name is taken, whatever its parameters, so
            // overloads are not told apart.
            var method = type?.GetMethods(flags).FirstOrDefault(candidate => candidate.Name == name);
            if (method == null) missing.Add((type?.Name ?? "?") + "." + name);
            return method;
        }

        // =============================================================================================

        static IEnumerable<string> ChoiceIds(Api api, object data, string heroId)
        {
            // A null answer from TAOM is treated as no choices taken.
            return (IEnumerable<string>)api.GetChoiceIds.Invoke(data, new object[] { heroId }) ?? Enumerable.Empty<string>();
        }

        /// <summary>
        /// Resolve is invoked as a static generic method with no arguments, with the service
        /// interface as its type argument.
        /// </summary>
        static object Resolve(Type serviceType) => _api.ResolveService.MakeGenericMethod(serviceType).Invoke(null, null);

        static object TryResolve(Type serviceType)
        {
            // Any failure makes the service count as absent; ApplyCore then uses the registry's
            // plain IsTierAvailable level check.
            try { return Resolve(serviceType); } catch (Exception) { return null; }
        }

        static object Read(object target, string name)
        {
            // A null target reads as null, which callers treat as a missing value.
            if (target == null) return null;
            var type = target.GetType();
            var property = type.GetProperty(name, PublicInstance);
            // A public instance property wins over a field of the same name. When neither exists,
            // the result is null.
            if (property != null) return property.GetValue(target);
            return type.GetField(name, PublicInstance)?.GetValue(target);
        }
    }
}
