/*
 * Tests fetching builds, weapons and policy sets from the website API through PlanSync and
 * ApiClient, against the test server that TestGame provides. They cover a successful build sync,
 * and a failing sync that keeps the previous list. They also cover the error text for a blank key,
 * a wrong key and a body without the list, the dropping of unusable entries, and the order in
 * which ImportConfig picks its key and API base. Tests that switch the key or settings put the
 * standard test key back in finally blocks, so tests run later use it again.
 */
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using TaleWorlds.MountAndBlade;
using Xunit;

namespace BLCharacterImport.Tests
{
    public class SyncTests
    {
        [Fact]
        public void TheBuildListComesFromTheWebsiteThroughTheSync()
        {
            TestGame.NewCampaign();

            // Runs a build sync to completion and returns its result.
            BuildListResult result = TestGame.SyncBuilds();

            Assert.Null(result.Error);
            // The test key's account yields exactly these three builds, in this order.
            Assert.Equal(new[] { "Vlandian Duelist", "Imperial Envoy", "Company Archer" }, result.Builds.Select(b => b.Name));
            Assert.Contains("sync builds: ok, 3 builds", TestGame.LogText);
        }

        [Fact]
        public void AFailingSyncKeepsTheLastListLogsItsErrorOnceAndTellsThePlayerOnlyWhenAsked()
        {
            TestGame.NewCampaign();
            BuildListResult kept = TestGame.SyncBuilds();
            // Log and message counts are taken first, so the asserts below look only at new lines.
            int logLines = TestGame.LogText.Split('\n').Length;
            int messages = TestGame.MessageCount;
            // The server answers this key with HTTP 401; the finally block restores the real key
            // even if a request throws.
            TestGame.UseKey("wrong-key");
            try
            {
                // Two failing requests, one with true (player asked) and one with false: the
                // asserts expect one log line and one player message for both.
                PlanSync.RequestBuilds(true);
                TestGame.Drain();
                PlanSync.RequestBuilds(false);
                TestGame.Drain();
            }
            finally
            {
                TestGame.UseKey(TestGame.Key);
            }

            // Same, not just equal: the failed sync leaves the earlier list object in place.
            Assert.Same(kept, PlanSync.Builds);
            Assert.Single(TestGame.LogText.Split('\n').Skip(logLines), line => line.Contains("sync builds: Could not connect to BannerlordDB (HTTP 401)"));
            Assert.Single(TestGame.MessagesSince(messages), m => m.StartsWith("BannerlordDB: could not refresh plans: Could not connect to BannerlordDB (HTTP 401)"));
        }

        [Fact]
        public void ABlankKeyAWrongKeyAndABodyWithoutTheListEachGiveTheirMessage()
        {
            // Nothing listens on port 1, so a request would fail with another message.
            Assert.Equal("No mod key set. Paste it in Mod Configuration Menu -> BannerlordDB.",
                ApiClient.FetchBuildsFrom("http://127.0.0.1:1", "  ", "vanilla").Error);
            Assert.StartsWith("Could not connect to BannerlordDB (HTTP 401) - key revoked or invalid; create a new key on the website and paste it in MCM.",
                ApiClient.FetchBuildsFrom(TestGame.ApiBase, "wrong-key", "vanilla").Error);
            // The weapons list answered where the builds were asked for: a body without "builds".
            Assert.Equal("Unexpected API response.",
                ApiClient.FetchBuildsFrom(TestGame.ApiBase + "/api/mod/craft/weapons?of=", TestGame.Key, "vanilla").Error);
        }

        [Fact]
        public void EntriesThatCannotBeUsedAreDroppedAndTheRestKept()
        {
            // Edits the test server's data; accounts[1] is the account behind "beta-key", used for
            // the fetches below.
            TestGame.EditSite(data =>
            {
                JsonNode beta = data["accounts"][1];
                // A build with an empty payload must be dropped.
                beta["builds"].AsArray().Add(JsonNode.Parse("{\"id\":1,\"name\":\"Empty\",\"profile\":\"vanilla\",\"payload\":{}}"));
                // No name, a fractional attribute, an object and a string skill, and an empty
                // perk: only the usable values should survive.
                beta["builds"].AsArray().Add(JsonNode.Parse("{\"id\":2,\"profile\":\"vanilla\",\"payload\":{\"attributes\":{\"vigor\":5,\"control\":2.5},"
                    + "\"skills\":{\"bow\":80,\"riding\":{\"focus\":2},\"trade\":\"x\"},\"perks\":[\"BowDeadAim\",\"\"]}}"));
                // A weapon without template_id is dropped; the next one keeps its blade, but its
                // guard has no piece_id and is dropped.
                beta["weapons"].AsArray().Add(JsonNode.Parse("{\"id\":3,\"name\":\"No class\",\"profile\":\"vanilla\",\"payload\":{\"pieces\":[]}}"));
                beta["weapons"].AsArray().Add(JsonNode.Parse("{\"id\":4,\"name\":\"Blade only\",\"profile\":\"vanilla\",\"payload\":{\"template_id\":\"OneHandedSword\","
                    + "\"pieces\":[{\"piece_type\":\"Blade\",\"piece_id\":\"sword_blade_1\"},{\"piece_type\":\"Guard\"}]}}"));
                // Policy ids are trimmed and empty ones removed.
                beta["sets"].AsArray().Add(JsonNode.Parse("{\"id\":5,\"name\":\"Spaced\",\"profile\":\"vanilla\",\"payload\":{\"policies\":[\" policy_senate \",\"\"]}}"));
            });

            BuildListResult builds = ApiClient.FetchBuildsFrom(TestGame.ApiBase, "beta-key", "vanilla");
            SavedWeaponListResult weapons = ApiClient.FetchCraftWeaponsFrom(TestGame.ApiBase, "beta-key", "vanilla");
            PolicySetListResult sets = ApiClient.FetchPolicySetsFrom(TestGame.ApiBase, "beta-key", "vanilla");

            // The nameless build is kept under "(unnamed)".
            Assert.Equal(new[] { "Sturgian Raider", "(unnamed)" }, builds.Builds.Select(b => b.Name));
            CharacterBuildDto plan = builds.Builds[1];
            Assert.Equal(new[] { "vigor" }, plan.Attributes.Keys);
            Assert.Equal(new[] { "bow", "riding" }, plan.Skills.Keys);
            // A plain number is read as the level (bow 80, focus 0); an object with focus alone
            // gives riding focus 2, level 0.
            Assert.Equal((0, 80, 2, 0), (plan.Skills["bow"].Focus, plan.Skills["bow"].Level, plan.Skills["riding"].Focus, plan.Skills["riding"].Level));
            Assert.Equal(new[] { "BowDeadAim" }, plan.Perks);
            SavedWeaponDto weapon = Assert.Single(weapons.Weapons);
            // A piece without a slider value gets 50, the middle of the slider.
            Assert.Equal(("Blade only", 1, 50), (weapon.Name, weapon.Pieces.Count, weapon.Pieces[0].Suwak));
            Assert.Equal(new[] { "policy_senate" }, Assert.Single(sets.Sets).Policies);
        }

        [Fact]
        public void TheKeyComesFromTheSettingsFileFirstThenTheTokenFileAndTheOverrideOnlyForLoopback()
        {
            string tokenFile = Path.Combine(GameHost.DocumentsFolder, "Configs", "galridor_token.txt");
            // Clears the test key, so the config has to find the key elsewhere.
            TestGame.UseKey(null);
            try
            {
                // The file MCM keeps was read for the listed settings only: the career setting is listed with TAOM alone.
                Assert.Equal(TestGame.ApiBase, ImportConfig.ApiBase);
                Assert.False(TestGame.Settings.AutoCareer);
                Assert.Equal("none", ImportConfig.KeySource);

                // The token file's "#" line is skipped, and the spaces around "=" are trimmed.
                File.WriteAllText(tokenFile, "# key\ntoken = beta-key\n");
                Assert.Equal(("beta-key", "file"), (ImportConfig.Token, ImportConfig.KeySource));
                // The MCM setting beats the token file and is trimmed.
                TestGame.Settings.ModKey = " mcm-key ";
                Assert.Equal(("mcm-key", "mcm"), (ImportConfig.Token, ImportConfig.KeySource));

                System.Environment.SetEnvironmentVariable("BLDB_TEST_API_BASE", "http://example.invalid");
                System.Environment.SetEnvironmentVariable("BLDB_TEST_MOD_KEY", "env-key");
                // A non-loopback base turns the whole override off, so the env key is ignored too
                // and a log line explains why.
                Assert.False(ImportConfig.TestOverrideActive);
                Assert.Equal("mcm-key", ImportConfig.Token);
                Assert.Contains("BLDB_TEST_API_BASE ignored: only loopback addresses", TestGame.LogText);
                // IPv6 loopback is accepted, the trailing slash is dropped, and the env key then
                // beats the MCM key.
                System.Environment.SetEnvironmentVariable("BLDB_TEST_API_BASE", "http://[::1]:5000/");
                Assert.Equal(("env-key", "http://[::1]:5000"), (ImportConfig.Token, ImportConfig.ApiBase));
            }
            finally
            {
                // Clears the MCM key and the token file, so later tests start without them.
                TestGame.Settings.ModKey = "";
                File.Delete(tokenFile);
                TestGame.UseKey(TestGame.Key);
            }
        }
    }
}
