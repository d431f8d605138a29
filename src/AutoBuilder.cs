/*
 * Drives character creation from a downloaded build. The culture stage is answered in one call:
 * the build's culture is matched by string id, ignoring case, and applied, with the planned race
 * put on the player first when the game profile is "taom". The narrative stage is answered one
 * menu per NarrativeStep call. The age menu is answered from StartingAge, and every other known
 * menu from the build's OriginChoices. A menu that cannot be answered yields Stuck and a message,
 * leaving it to the player. RaceMatches lets a caller hold back the narrative fill until the race
 * chosen in the game equals the planned one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Newtonsoft.Json.Linq;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.CharacterCreationContent;
using TaleWorlds.Core;
using TaleWorlds.Library;
using Helpers;

namespace BLCharacterImport
{
    public static class AutoBuilder
    {
        /// <summary>
        /// The age menu is not in StageByMenuId; its answer comes from StartingAge through
        /// AgeOptionByAge, not from OriginChoices.
        /// </summary>
        private const string AgeMenuId = "narrative_age_selection_menu";

        // Narrative menu id -> key of the build's origin choices.
        private static readonly Dictionary<string, string> StageByMenuId =
            new Dictionary<string, string>
            {
                { "narrative_parent_menu", "parents" },
                { "narrative_childhood_menu", "childhood" },
                { "narrative_education_menu", "education" },
                { "narrative_youth_menu", "youth" },
                { "narrative_adulthood_menu", "adulthood" },
                { "narrative_career_menu", "career" },
            };

        // Starting age -> age_selection option id.
        private static readonly Dictionary<int, string> AgeOptionByAge =
            new Dictionary<int, string>
            {
                { 20, "age_selection_young_adult_option" },
                { 30, "age_selection_adult_option" },
                { 40, "age_selection_middle_age_option" },
                { 50, "age_selection_elder_option" },
            };

        // Culture stage: selects and applies the build's culture.
        public static void ApplyCultureStage(CharacterCreationManager manager, CharacterBuildDto build)
        {
            var content = manager.CharacterCreationContent;
            // With no content or no culture in the build, nothing is selected here; the stage
            // patch in ImportFlow still calls NextStage afterwards.
            if (content == null || string.IsNullOrEmpty(build.Culture))
            {
                return;
            }

            // Null cultures are skipped and the first case-insensitive StringId match wins, so
            // "Vlandia" and "vlandia" select the same culture.
            var culture = content.GetCultures().FirstOrDefault(
                c => c != null && string.Equals(c.StringId, build.Culture, StringComparison.OrdinalIgnoreCase));
            if (culture == null)
            {
                InformationManager.DisplayMessage(new InformationMessage(
                    "GalriDor: unknown culture '" + build.Culture + "' in this build, skipping auto-pick."));
                return;
            }

            // The race is set before the culture is applied.
            SetRaceFromPlan(build);

            content.SetSelectedCulture(culture, manager);
            content.ApplyCulture(manager);
            // The race is read back after ApplyCulture, so a race changed by applying the culture
            // shows up in the log next to the planned one.
            ImportLog.Write("race after culture: in game '" + (CurrentPlayerRace() ?? "unknown") + "', plan '"
                            + (build.Race ?? "none") + "'");
        }

        // TAOM only: put the plan's race on the player character.
        public static bool SetRaceFromPlan(CharacterBuildDto build)
        {
            // Does nothing and returns false unless the build names a race and the profile is
            // "taom"; ApplyCultureStage ignores the return value.
            if (string.IsNullOrEmpty(build.Race) || GameProfile.Detect() != "taom")
            {
                return false;
            }

            string[] races = FaceGen.GetRaceNames();
            // The race id is the name's index in FaceGen.GetRaceNames(), matched ignoring case; a
            // null name list gives -1, the same as an unknown name.
            int index = races == null
                ? -1
                : Array.FindIndex(races, n => string.Equals(n, build.Race, StringComparison.OrdinalIgnoreCase));
            if (index < 0)
            {
                ImportLog.Write("race from plan: '" + build.Race + "' is not a FaceGen race name, left to the player");
                return false;
            }

            // Both the main hero's character and PlayerCharacter receive the id; the reference
            // check avoids a second write when they are the same object. If both are null, nothing
            // is set but true is still returned.
            CharacterObject hero = Hero.MainHero == null ? null : Hero.MainHero.CharacterObject;
            if (hero != null)
            {
                hero.Race = index;
            }

            CharacterObject player = CharacterObject.PlayerCharacter;
            if (player != null && !ReferenceEquals(player, hero))
            {
                player.Race = index;
            }

            ImportLog.Write("race from plan: set '" + build.Race + "' (id " + index + ") before culture apply");
            return true;
        }

        // The race the game currently sees on the player character, else null.
        public static string CurrentPlayerRace()
        {
            // Prefers PlayerCharacter and falls back to the main hero's character object.
            CharacterObject hero = CharacterObject.PlayerCharacter ?? Hero.MainHero?.CharacterObject;
            if (hero == null)
            {
                return null;
            }
            string[] races = FaceGen.GetRaceNames();
            int index = hero.Race;
            // An id outside the name list gives null; for example, Race 3 with two names returns
            // null rather than throwing.
            return races != null && index >= 0 && index < races.Length ? races[index] : null;
        }

        // True when the build needs no race change. In TAOM the plan waits until the
        // player has picked the matching race.
        public static bool RaceMatches(CharacterBuildDto build, out string message)
        {
            // The message stays null on every path that returns true.
            message = null;
            if (string.IsNullOrEmpty(build.Race) || GameProfile.Detect() != "taom")
            {
                return true;
            }
            string current = null;
            // A failure while reading the race is logged and then treated as an unreadable race,
            // so the method returns false with the "could not read" message instead of throwing.
            try { current = CurrentPlayerRace(); }
            catch (Exception ex) { ImportLog.Write("race read error: " + ex.Message); }
            if (current == null)
            {
                message = "GalriDor: could not read your race, so the background and age are yours. Build race: '"
                          + build.Race + "'.";
                return false;
            }
            // The names are compared ignoring case, so a plan race "human" matches a current
            // "Human".
            if (string.Equals(current, build.Race, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            message = "GalriDor: the build needs race '" + build.Race + "' (now '" + current
                      + "'). Choose it on the appearance screen; the background is filled automatically"
                      + " when the race matches.";
            return false;
        }

        public enum NarrativeStepResult { Answered, Complete, Stuck }

        // One answer of the narrative runner. Answered means the next menu is showing,
        // Complete means there is no next menu, Stuck means no usable answer.
        public static NarrativeStepResult NarrativeStep(CharacterCreationManager manager, CharacterBuildDto build)
        {
            // On the first call in a stage no menu is showing yet, so the narrative stage is
            // started to open its first menu.
            if (manager.CurrentMenu == null)
            {
                manager.StartNarrativeStage();
            }
            var menu = manager.CurrentMenu;
            if (menu == null || menu.CharacterCreationMenuOptions == null)
            {
                return NarrativeStepResult.Stuck;
            }

            string optionId = OptionIdFor(menu, build);
            var option = optionId == null
                ? null
                : menu.CharacterCreationMenuOptions.FirstOrDefault(o => o != null && o.StringId == optionId);
            bool available = option != null && IsAvailable(option, manager);

            // The reason names the first failing check in order: no id in the build, the option
            // missing from the menu, then its condition failing.
            string why = optionId == null ? "no choice for this stage in the build (empty or missing)"
                        : option == null ? "the game does not offer this option in this menu"
                        : available ? "ok"
                        : "the option's condition fails in the game";

            ImportLog.Write("  menu '" + menu.StringId + "' -> option '" + (optionId ?? "none")
                            + "' found=" + (option != null) + " available=" + available + " (" + why + ")");

            // Stuck leaves the current menu unanswered and on screen for the player to choose.
            if (!available)
            {
                InformationManager.DisplayMessage(new InformationMessage(
                    "GalriDor: no usable answer for '" + menu.StringId + "' (" + why + "), please choose it manually."));
                return NarrativeStepResult.Stuck;
            }

            manager.OnNarrativeMenuOptionSelected(option);
            // TrySwitchToNextMenu returning false means the answered menu was the last one, so the
            // stage reports Complete.
            return manager.TrySwitchToNextMenu() ? NarrativeStepResult.Answered : NarrativeStepResult.Complete;
        }

        // Rewind to the first menu of the narrative stage, answering nothing.
        public static void RewindToFirstMenu(CharacterCreationManager manager)
        {
            // The loop is capped at 16 steps and ends sooner as soon as there is no previous menu.
            for (int guard = 0; guard < 16; guard++)
            {
                if (!manager.TrySwitchToPreviousMenu())
                {
                    break;
                }
            }
        }

        private static string OptionIdFor(NarrativeMenu menu, CharacterBuildDto build)
        {
            if (menu.StringId == AgeMenuId)
            {
                // Only exact ages 20, 30, 40 and 50 map to an option; a StartingAge of 25 gives
                // null, and NarrativeStep then reports Stuck for the age menu.
                return build.StartingAge.HasValue && AgeOptionByAge.TryGetValue(build.StartingAge.Value, out string byAge)
                    ? byAge
                    : null;
            }
            // The menu id maps to a stage key and then to the build's answer; for example,
            // "narrative_youth_menu" becomes "youth", then OriginChoices["youth"]. An unknown
            // menu, a missing key or a blank answer gives null.
            return StageByMenuId.TryGetValue(menu.StringId, out string stage)
                   && build.OriginChoices.TryGetValue(stage, out string option)
                   && !string.IsNullOrWhiteSpace(option)
                ? option
                : null;
        }

        // Checking the option's condition up front gives a message instead of a silent skip.
        private static bool IsAvailable(NarrativeMenuOption option, CharacterCreationManager manager)
        {
            try
            {
                // An exception from the option's own condition counts as unavailable, so
                // NarrativeStep reports Stuck rather than failing the whole stage.
                return option.OnCondition(manager);
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
