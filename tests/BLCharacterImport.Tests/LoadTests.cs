/*
 * Checks module startup. With every dependency present, the log reports the UIExtenderEx picker,
 * Harmony patches are registered under the mod's id, and a new campaign carries the mod's
 * behaviours. For the MCM case, a copy of the example host without MCMv5.dll is run as its own
 * process. Its output must show the missing-dependency notice once and no patching or build sync.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using HarmonyLib;
using TaleWorlds.CampaignSystem;
using TaleWorlds.ScreenSystem;
using Xunit;

namespace BLCharacterImport.Tests
{
    public class LoadTests
    {
        [Fact]
        public void TheGameLoadsTheModuleWhichPatchesTheGameAndAddsItsBehaviours()
        {
            Assert.Contains("BannerlordDB v1.3.0 loaded, Harmony patches applied, plan picker: UIExtenderEx", TestGame.LogText);
            Assert.Contains("galridor.charimport", Harmony.GetPatchInfo(AccessTools.Method(typeof(ScreenBase), "AddLayer")).Owners);

            Campaign campaign = TestGame.NewCampaign();

            Assert.NotNull(campaign.GetCampaignBehavior<PlanStore>());
            Assert.NotNull(campaign.GetCampaignBehavior<ArenaPlanResetBehavior>());
        }

        [Fact]
        public void WithoutMcmTheModStaysOffAndShowsItsNoticeOnce()
        {
            // The example's output without MCMv5.dll, run as the game is run.
            string output = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "..", "example", "bin",
                new DirectoryInfo(AppContext.BaseDirectory).Parent.Name, "net10.0"));
            // A fresh temp folder per run, named with a new GUID, so a copy left by an earlier run
            // is not reused.
            string copy = Path.Combine(Path.GetTempPath(), "bldb-no-mcm-" + Guid.NewGuid().ToString("N"));
            foreach (string file in Directory.GetFiles(output, "*", SearchOption.AllDirectories).Where(f => Path.GetFileName(f) != "MCMv5.dll"))
            {
                string target = Path.Combine(copy, Path.GetRelativePath(output, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
            var start = new ProcessStartInfo("dotnet", Path.Combine(copy, "Example.dll")) { RedirectStandardOutput = true, RedirectStandardError = true };
            // HOME points into the copy, so files the run keeps under the home folder land there
            // instead of the user's home.
            start.Environment["HOME"] = copy;
            using Process run = Process.Start(start);
            string printed = run.StandardOutput.ReadToEnd();
            run.WaitForExit();

            // The notice must appear exactly once and end by naming MCM as the missing dependency.
            string[] notices = printed.Split('\n').Where(l => l.StartsWith("[game] BannerlordDB needs Harmony and MCM:")).ToArray();
            Assert.Single(notices);
            Assert.EndsWith("(missing: MCM)", notices[0].Trim());
            Assert.Contains("BannerlordDB disabled, missing: MCM", printed);
            Assert.DoesNotContain("patches applied", printed);
            Assert.DoesNotContain("sync builds", printed);
        }
    }
}
