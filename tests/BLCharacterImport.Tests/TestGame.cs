/*
 * Builds one shared game for the whole test process and gives tests helpers to drive it. The
 * static constructor does the setup. It sets HOME to a fresh temporary folder and copies the
 * website data there. It starts SiteServer on a free loopback port and points the mod at it
 * through environment variables. It routes PlanSync's background work through a counted
 * thread-pool scheduler, writes the mod's settings file, and then loads the modules. Tests then
 * tick frames until a condition holds, run character creation, edit the website data, and sync
 * builds. Drain waits for in-flight requests so a test does not read stale results. Test
 * parallelization is disabled because all tests share this static state.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using System.Threading;
using BLCharacterImport;
using Site;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.CharacterCreationContent;
using TaleWorlds.CampaignSystem.CharacterDevelopment;
using TaleWorlds.CampaignSystem.Extensions;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;
using System.Collections.Generic;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BLCharacterImport.Tests
{
    /// <summary>
    /// One game per test process, as the game runs one: documents in a temporary home, the website
    /// replacement on a free loopback port with a copy of its data, the module loaded from SubModule.xml.
    /// </summary>
    public static class TestGame
    {
        public static readonly string DataFile;
        public static readonly string ApiBase;
        public const string Key = "alpha-key";
        private static int _requestsRunning;

        static TestGame()
        {
            // The GUID makes the folder unique, so logs and settings from earlier runs cannot leak
            // into this one. HOME is set before GameHost.DocumentsFolder is first read below.
            string home = Path.Combine(Path.GetTempPath(), "bldb-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(home);
            Environment.SetEnvironmentVariable("HOME", home);
            DataFile = Path.Combine(home, "site-data.json");
            // The tests edit this copy through EditSite, so the file in the build output stays
            // unchanged.
            File.Copy(Path.Combine(AppContext.BaseDirectory, "site-data.json"), DataFile);
            // Binding to port 0 lets the OS pick a free port. The listener is stopped at once so
            // SiteServer can bind that same port number.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            SiteServer.Start(port, DataFile);
            ApiBase = "http://127.0.0.1:" + port;
            UseKey(Key);
            // The counter goes up before the work is queued, so Drain sees the request
            // immediately. It goes down only after the work returns.
            PlanSync.Scheduler = work =>
            {
                Interlocked.Increment(ref _requestsRunning);
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    work();
                    Interlocked.Decrement(ref _requestsRunning);
                });
            };
            // The settings MCM keeps for the mod, as the player left them in the menu.
            string settings = Path.Combine(GameHost.DocumentsFolder, "Configs", "ModSettings", "Global", "BLCharacterImport");
            Directory.CreateDirectory(settings);
            File.WriteAllText(Path.Combine(settings, "BLCharacterImport.json"),
                "{ \"ApiBase\": \"" + ApiBase + "\", \"AutoCareer\": true, \"AutoPerks\": true }");
            string modules = Path.Combine(AppContext.BaseDirectory, "Modules");
            // TAOM is loaded before BannerlordDB, in the same order as the example program.
            if (Taom)
                GameHost.LoadModule(Path.Combine(modules, "TAOM", "SubModule.xml"));
            GameHost.LoadModule(Path.Combine(modules, "BannerlordDB", "SubModule.xml"));
        }

        /// <summary>
        /// This is true whenever this code is compiled into a test assembly with a different name.
        /// </summary>
        public static bool Taom => typeof(TestGame).Assembly.GetName().Name != "BLCharacterImport.Tests";

        public static BLImportSettings Settings => BLImportSettings.Instance;

        public static string LogText =>
            File.ReadAllText(Path.Combine(GameHost.DocumentsFolder, "Configs", "BLCharacterImport.log"));

        /// <summary>The loopback test override with this key; null turns it off.</summary>
        public static void UseKey(string key)
        {
            // A null key clears both variables together. The base URL is set only when a key is
            // given.
            Environment.SetEnvironmentVariable("BLDB_TEST_API_BASE", key == null ? null : ApiBase);
            Environment.SetEnvironmentVariable("BLDB_TEST_MOD_KEY", key);
        }

        /// <summary>Frames of 1/60 s until the condition holds, in real time so background syncs can land.</summary>
        public static bool TickUntil(Func<bool> condition, float seconds = 10f)
        {
            // The condition is checked before each frame. One final check after the loop counts a
            // condition that became true on the last frame. The default of 10 s is about 600
            // frames, each sleeping 2 ms so that thread-pool work can run.
            for (float time = 0; time < seconds; time += 1 / 60f)
            {
                if (condition())
                    return true;
                GameHost.Tick(1 / 60f);
                Thread.Sleep(2);
            }
            return condition();
        }

        /// <summary>
        /// The condition is never true, so the ticking always runs the full duration.
        /// </summary>
        public static void Tick(float seconds) => TickUntil(() => false, seconds);

        /// <summary>A new campaign whose character creation the player finishes without a build.</summary>
        public static Campaign NewCampaign()
        {
            Campaign campaign = GameHost.StartNewCampaign();
            // Any open multi-selection inquiry is dismissed before character creation is walked.
            if (MBInformationManager.ActiveMultiSelection != null)
                MBInformationManager.AnswerMultiSelection(false);
            CharacterCreationManager manager = Manager;
            while (Game.Current.GameStateManager.ActiveState is CharacterCreationState)
            {
                if (manager.CurrentMenu != null)
                {
                    // In each menu this picks the first option whose OnCondition holds. The loop
                    // stays in the stage while TrySwitchToNextMenu succeeds, and otherwise
                    // advances with NextStage.
                    manager.OnNarrativeMenuOptionSelected(manager.CurrentMenu.CharacterCreationMenuOptions.First(o => o.OnCondition(manager)));
                    if (manager.TrySwitchToNextMenu())
                        continue;
                }
                manager.NextStage();
            }
            return campaign;
        }

        public static CharacterCreationManager Manager => ((CharacterCreationState)Game.Current.GameStateManager.ActiveState).CharacterCreationManager;

        /// <summary>Character creation driven by the mod with this build, the player leaving the face stage.</summary>
        internal static string[] Create(CharacterBuildDto build, System.Action onFaceStage = null)
        {
            GameHost.StartNewCampaign();
            // Unlike NewCampaign, this answers without first checking that an inquiry is open.
            MBInformationManager.AnswerMultiSelection(false);
            // The message count is recorded first, so the return value holds only messages
            // produced by this creation.
            int messages = TestGame.MessageCount;
            // The build is set as pending before DriveCurrentStage uses it.
            ImportSession.PendingBuild = build;
            CharacterCreationManager_ActivateStage_Patch.DriveCurrentStage(Manager, build);
            onFaceStage?.Invoke();
            Manager.NextStage();
            // Three seconds of ticks let background work and its messages land.
            TestGame.Tick(3f);
            return TestGame.MessagesSince(messages);
        }

        /// <summary>
        /// Only the culture, age, and childhood vary between calls. The other origin choices and
        /// the name are fixed.
        /// </summary>
        internal static CharacterBuildDto Build(string culture, int age, string childhood) => new CharacterBuildDto
        {
            Name = "Test",
            HasCreation = true,
            Culture = culture,
            StartingAge = age,
            OriginChoices =
            {
                ["parents"] = "parent_merchants_option", ["childhood"] = childhood, ["education"] = "education_rider_option",
                ["youth"] = "youth_guard_option", ["adulthood"] = "adulthood_duelist_option",
            },
        };

        /// <summary>
        /// First throws when no skill has this id, so a mistyped id fails the test.
        /// </summary>
        public static SkillObject Skill(string id) => Skills.All.First(s => s.StringId == id);

        public static CharacterAttribute Attribute(string id) => Attributes.All.First(a => a.StringId == id);

        public static PerkObject Perk(string id) => PerkObject.All.First(p => p.StringId == id);

        /// <summary>The player's clan's companion with this id.</summary>
        public static Hero Companion(string id) => Clan.PlayerClan.Companions.First(h => h.StringId == id);

        public static void EditSite(Action<JsonNode> edit)
        {
            JsonNode data = JsonNode.Parse(File.ReadAllText(DataFile));
            edit(data);
            File.WriteAllText(DataFile, data.ToJsonString());
        }

        /// <summary>
        /// Only the first account in the website data is used.
        /// </summary>
        public static JsonArray Account(JsonNode data, string list) => data["accounts"][0][list].AsArray();

        /// <summary>A fresh build list from the website, through the mod's own sync.</summary>
        public static BuildListResult SyncBuilds()
        {
            // A request already running may have started before the caller changed the website.
            Drain();
            // The comparison is by reference, so the wait ends once PlanSync.Builds is replaced by
            // a new object. If that does not happen within 10 s, the assertion fails.
            BuildListResult before = PlanSync.Builds;
            PlanSync.RequestBuilds(false);
            Assert.True(TickUntil(() => PlanSync.Builds != before));
            return PlanSync.Builds;
        }

        /// <summary>Waits for the running background requests and applies their results.</summary>
        public static void Drain()
        {
            Assert.True(TickUntil(() => _requestsRunning == 0));
            // One more frame lets the game apply the results that the finished requests left
            // behind.
            GameHost.Tick(1 / 60f);
        }

        public static int MessageCount => InformationManager.Messages.Count;

        /// <summary>
        /// For example, MessagesSince(5) returns every message from the sixth onwards.
        /// </summary>
        public static string[] MessagesSince(int count) => InformationManager.Messages.Skip(count).ToArray();
    }
}
