/*
 * Checks what happens when the game starts: loading writes out every setting and replaces only
 * values that match earlier defaults, and a dedicated server run starts nothing. Each Game test
 * builds its config from a string of semicolon-separated lines, then reads back the config file it
 * wrote. The server test runs the example program as a separate process and drives it through
 * standard input.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace BloodMoon.Tests
{
    public class StartTests
    {
        /// <summary>
        /// NewList is OldList with BlackForest:Bjorn, BlackForest:Unbjorn and DeepNorth:TrollFrost
        /// added, so a file still holding OldList should come back holding NewList.
        /// </summary>
        const string OldList = "BlackForest:Troll, Swamp:Abomination, Mountain:StoneGolem, Plains:GoblinBrute, Plains:Lox, Mistlands:SeekerBrute, Mistlands:Gjall, AshLands:FallenValkyrie, AshLands:Morgen";
        const string NewList = "BlackForest:Troll, BlackForest:Bjorn, BlackForest:Unbjorn, Swamp:Abomination, Mountain:StoneGolem, Plains:GoblinBrute, Plains:Lox, Mistlands:SeekerBrute, Mistlands:Gjall, AshLands:FallenValkyrie, AshLands:Morgen, DeepNorth:TrollFrost";

        [Fact]
        public void LoadingWritesEverySettingAndUpgradesOldDefaults()
        {
            // NewestBiomeShare 0.5, BigMonsterChance 0.1 and OldList are the values expected to be
            // upgraded, while IntervalDays and RedSkyStrength must come back unchanged.
            using (var game = new Game("[Progression]; NewestBiomeShare = 0.5; BigMonsterChance = 0.1; BigMonsters = " + OldList + "; [Schedule]; IntervalDays = 5; [Look]; RedSkyStrength = 0.3"))
            {
                Assert.Contains("[Info   :Blood Moon] Blood Moon 0.8.3 loaded.", game.Output);
                Assert.Contains("[Info   :Blood Moon] Day 6 (30% of the day): no blood moon", game.Output);
                string[] cfg = File.ReadAllLines(game.ConfigPath);
                foreach (string section in new[] { "[Schedule]", "[Danger]", "[Progression]", "[Players]", "[Look]", "[Music]" })
                    Assert.Contains(section, cfg);
                // Counts assignment lines that are not comments, so this fails if a setting is
                // added or dropped.
                Assert.Equal(38, cfg.Count(l => l.Contains(" = ") && !l.StartsWith("#")));
                Assert.Contains("NewestBiomeShare = 0.1", cfg);
                Assert.Contains("BigMonsterChance = 0.5", cfg);
                Assert.Contains("BigMonsters = " + NewList, cfg);
                Assert.Contains("IntervalDays = 5", cfg);
                Assert.Contains("RedSkyStrength = 0.3", cfg);
                Assert.Contains("# Default value: 7", cfg);
            }
        }

        /// <summary>
        /// Only an exact earlier default is replaced: 0.25 becomes 0.1, while 0.3, a chance of 0.2
        /// and a shortened list with its double space are kept as written.
        /// </summary>
        [Theory]
        [InlineData("NewestBiomeShare = 0.25", "NewestBiomeShare = 0.1")]
        [InlineData("NewestBiomeShare = 0.3", "NewestBiomeShare = 0.3")]
        [InlineData("BigMonsterChance = 0.2", "BigMonsterChance = 0.2")]
        [InlineData("BigMonsters = BlackForest:Troll,  Swamp:Abomination", "BigMonsters = BlackForest:Troll,  Swamp:Abomination")]
        public void OnlyTheOldDefaultsAreUpgraded(string written, string expected)
        {
            using (var game = new Game("[Progression]; " + written))
                Assert.Contains(expected, File.ReadAllLines(game.ConfigPath));
        }

        [Fact]
        public void ADedicatedServerRunsNothing()
        {
            string dir = Path.GetDirectoryName(typeof(World).Assembly.Location);
            // The program is started from the test assembly's folder in a fresh temporary working
            // directory, so no config from an earlier run is present.
            var start = new ProcessStartInfo("dotnet", "\"" + Path.Combine(dir, "Example.dll") + "\" -nographics")
            { RedirectStandardInput = true, RedirectStandardOutput = true, WorkingDirectory = Directory.CreateTempSubdirectory().FullName };
            using (Process p = Process.Start(start))
            {
                p.StandardInput.WriteLine("wait 5");
                p.StandardInput.WriteLine("bloodmoon status");
                // Closing standard input ends the command stream, which lets ReadToEnd return once
                // the process has finished.
                p.StandardInput.Close();
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                Assert.Contains("Headless server detected; Blood Moon runs on the players' games, nothing to do here.", output);
                // No load message, no day status and an unknown bloodmoon command show that
                // nothing was registered.
                Assert.DoesNotContain("loaded.", output);
                Assert.DoesNotContain("Day 6", output);
                Assert.Contains("Unknown: bloodmoon", output);
            }
        }
    }
}
