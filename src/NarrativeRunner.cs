/*
 * Drives the narrative stage of character creation one automatic answer at a time, from a
 * per-frame Tick that counts down a delay held in ImportSession. Queue must run first: it sets the
 * queued flag, starts the wait and resets the step counter. Each Tick checks that a build is
 * pending and a narrative stage is still showing, then checks the race, and only then spends time.
 * Once the delay runs out it asks AutoBuilder for one step and acts on the result. Every ending
 * goes through Stop, which clears the flag, so Tick does nothing until Queue is called again.
 */
using Newtonsoft.Json;
using System;
using TaleWorlds.CampaignSystem.CharacterCreationContent;
using TaleWorlds.Core;
using TaleWorlds.Library;

namespace BLCharacterImport
{
    /// <summary>
    /// Autofills the character creation background from the pending build, one
    /// AutoBuilder step per tick. The race is checked first, so no option is picked for
    /// the wrong race. Once the narrative is complete the stage is advanced; the run
    /// stops after MaxNarrativeSteps so a stage that never finishes cannot loop forever.
    /// </summary>
    internal static class NarrativeRunner
    {
        /// <summary>
        /// Seconds between steps; Tick puts the wait back to this after each step.
        /// </summary>
        public const float StepDelay = 0.4f;
        /// <summary>
        /// With the pre-increment below, a run makes at most 16 NarrativeStep calls, and the 17th
        /// attempt stops it.
        /// </summary>
        public const int MaxNarrativeSteps = 16;

        static int _steps;

        public static void Queue()
        {
            ImportSession.NarrativeQueued = true;
            // The first step comes after one full delay, not on the first tick.
            ImportSession.NarrativeWait = StepDelay;
            _steps = 0;
            ImportLog.Write("narrative queued, steps every " + StepDelay + " s");
        }

        public static void Tick(float dt)
        {
            if (!ImportSession.NarrativeQueued) return;
            var build = ImportSession.PendingBuild;
            var state = GameStateManager.Current?.ActiveState
                as CharacterCreationState;
            // Losing the build or leaving the stage ends the run but leaves PendingBuild
            // untouched.
            if (build == null || state == null ||
                !(state.CharacterCreationManager.CurrentStage is CharacterCreationNarrativeStage))
            {
                Stop("narrative no longer active");
                return;
            }

            if (!AutoBuilder.RaceMatches(build, out string raceMessage))
            {
                Stop("race does not match the build, background waits for the race");
                // Driven again when the player comes back to the stage with the build's race.
                ImportSession.DrivenStages.Remove(state.CharacterCreationManager.CurrentStage.GetType());
                InformationManager.DisplayMessage(new InformationMessage(raceMessage));
                return;
            }

            // With dt of 0.1 the wait falls from 0.4 to about zero after roughly four ticks, and
            // only then does a step run.
            ImportSession.NarrativeWait -= dt;
            if (ImportSession.NarrativeWait > 0) return;
            ImportSession.NarrativeWait = StepDelay;

            var manager = state.CharacterCreationManager;
            if (++_steps > MaxNarrativeSteps)
            {
                Stop("too many narrative steps (" + MaxNarrativeSteps + "), player finishes it");
                InformationManager.DisplayMessage(new InformationMessage(
                    "BannerlordDB: the background stopped moving; please finish it manually."));
                return;
            }

            try
            {
                switch (AutoBuilder.NarrativeStep(manager, build))
                {
                    // The run stays queued, so the next answer comes after another delay.
                    case AutoBuilder.NarrativeStepResult.Answered:
                        return;
                    case AutoBuilder.NarrativeStepResult.Complete:
                        Stop("narrative complete, advancing");
                        // Only a finished narrative and an exception drop the build; the race,
                        // rewind and step-cap endings keep it pending.
                        ImportSession.PendingBuild = null;
                        InformationManager.DisplayMessage(new InformationMessage(
                            "BannerlordDB: background and starting age applied."));
                        manager.NextStage();
                        return;
                    default:
                        Stop("narrative stopped, player finishes it");
                        // Going back to the first menu hands the player the background from its
                        // start.
                        AutoBuilder.RewindToFirstMenu(manager);
                        return;
                }
            }
            catch (Exception ex)
            {
                Stop("error: " + ex);
                ImportSession.PendingBuild = null;
                InformationManager.DisplayMessage(new InformationMessage(
                    "BannerlordDB: auto-fill stopped (" + ex.Message +
                    "). Finish the rest manually."));
            }
        }

        /// <summary>
        /// Leaves PendingBuild and _steps as they are; only Queue resets the counter.
        /// </summary>
        static void Stop(string reason)
        {
            ImportSession.NarrativeQueued = false;
            ImportLog.Write("  " + reason);
        }
    }
}
