/*
 * Holds the data shapes for builds received from the server and formats a build for the preview
 * window. CharacterBuildDto carries the creation fields (culture, starting age, race, origin
 * choices by stage key) and the plan fields (level, attributes, skills, perks). BuildListResult
 * pairs the fetched list with an error text. BuildSummaryText.Format turns a build into
 * newline-separated lines, preferring the server's summary names and falling back to the raw build
 * fields.
 */
using System.Collections.Generic;

namespace BLCharacterImport
{
    public sealed class CharacterBuildDto
    {
        public int Id;
        public string Name = "";
        public string Culture;
        public int? StartingAge;
        /// <summary>
        /// Only builds with HasCreation set are offered in the picker by the activation patch in
        /// ImportFlow.
        /// </summary>
        public bool HasCreation;
        // Human race for TAOM builds (FaceGen.GetRaceNames entry), null otherwise.
        public string Race;
        public CareerPlanDto Career;
        public string Profile = "";
        public BuildSummaryDto Summary;
        /// <summary>
        /// The keys are the stage keys looked up by AutoBuilder through its menu table ("parents",
        /// "childhood", "youth" and so on), and the values are option ids.
        /// </summary>
        public Dictionary<string, string> OriginChoices = new Dictionary<string, string>();
        // Plan fields.
        public int? Level;
        public Dictionary<string, int> Attributes = new Dictionary<string, int>();
        public Dictionary<string, PlanSkillDto> Skills = new Dictionary<string, PlanSkillDto>();
        public List<string> Perks = new List<string>();

        /// <summary>
        /// True when any plan field is present; for example, a build with only one perk and no
        /// level still has a plan.
        /// </summary>
        public bool HasPlan => Level != null || Attributes.Count > 0 || Skills.Count > 0 || Perks.Count > 0;
    }

    public sealed class CareerPlanDto
    {
        public string Id = "";
        public List<string> Choices = new List<string>();
    }

    // Summary of a build for the preview window.
    public sealed class BuildSummaryDto
    {
        public int FocusTotal;
        public int FocusSpent;
        public int FocusUnspent;
        public string CultureName = "";
        public string AgeName = "";
        public List<string> Origins = new List<string>();
        public List<SkillLineDto> Skills = new List<SkillLineDto>();
    }

    public sealed class SkillLineDto
    {
        public int Focus;
        public int Level;
        public string Name = "";
    }

    // One skill of a plan: planned focus points and level.
    public sealed class PlanSkillDto
    {
        public int Focus;
        public int Level;
    }

    public sealed class BuildListResult
    {
        public List<CharacterBuildDto> Builds = new List<CharacterBuildDto>();
        /// <summary>
        /// When Error is not null, the activation patch shows it and does not read Builds.
        /// </summary>
        public string Error;
    }

    public static class BuildSummaryText
    {
        // Short labelled lines for the game's preview window.
        public static string Format(CharacterBuildDto build)
        {
            BuildSummaryDto s = build.Summary;
            var sb = new System.Text.StringBuilder();

            // The culture shows the summary's name when it is non-empty, else the raw culture id,
            // else "-".
            string culture = s != null && s.CultureName.Length > 0 ? s.CultureName : build.Culture ?? "-";
            // The same fallback applies to age; for example, with no summary and StartingAge 30,
            // the line reads "Starting age: 30 years".
            string age = s != null && s.AgeName.Length > 0 ? s.AgeName
                : build.StartingAge.HasValue ? build.StartingAge.Value + " years" : "-";

            Line(sb, "Culture: " + culture);
            Line(sb, "Starting age: " + age);
            if (!string.IsNullOrEmpty(build.Race))
            {
                Line(sb, "Race: " + build.Race + " (set by hand on the appearance screen)");
            }
            if (build.Career != null)
            {
                Line(sb, "Career: " + build.Career.Id + " (" + build.Career.Choices.Count + " choices)");
            }
            // Without a summary, the text ends after the culture, age, race and career lines,
            // followed by a note.
            if (s == null)
            {
                Line(sb, "");
                Line(sb, "The server did not send a summary (old API version), showing basic info only.");
                return sb.ToString();
            }

            if (s.Origins.Count > 0)
            {
                Line(sb, "Background: " + string.Join(", ", s.Origins));
            }
            Line(sb, "");
            Line(sb, "Skills (focus / level):");
            if (s.Skills.Count == 0)
            {
                Line(sb, "  no bonuses");
            }
            foreach (SkillLineDto sk in s.Skills)
            {
                // A skill with Focus 2 and Level 10 prints as "  Name: +2 / +10".
                Line(sb, "  " + sk.Name + ": +" + sk.Focus + " / +" + sk.Level);
            }
            Line(sb, "");
            Line(sb, "Focus points: " + s.FocusTotal + " (spent " + s.FocusSpent + ", unspent " + s.FocusUnspent + ")");
            return sb.ToString();
        }

        private static void Line(System.Text.StringBuilder sb, string text)
        {
            // Lines end in '\n' rather than Environment.NewLine, so the text is the same on every
            // platform.
            sb.Append(text).Append('\n');
        }
    }
}
