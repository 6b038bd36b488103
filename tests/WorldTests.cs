/*
 * xUnit checks that start the game through a disposable Install, type the highrise_go command and
 * match log lines in the captured output. The first two facts share one lazy run. The theory and
 * the cache fact each use their own Install, edit the layout text with EditLayout before Run and
 * find saved files with PathOf.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Tests
{
    /// <summary>The world build as the example's players see it: travel, layout checks and the cache (J5–J7, J10).</summary>
    public class WorldTests
    {
        // One start that travels to the stage, shared by the checks on what it shows.
        private static readonly Lazy<string> travel = new Lazy<string>(() =>
        {
            // Lazy runs this once, on the first Value read, and both facts then read the same
            // output string. The install is disposed right away; only the output is kept.
            using (var install = new Install()) return install.Run("highrise_go\n").output;
        });

        /// <summary>
        /// Last throws if no line holds the marker, so a run that never reports ready fails at this
        /// call. When several lines match, the later one is used.
        /// </summary>
        private static string LastReadyLine(string output) =>
            output.Split('\n').Last(line => line.Contains("HIGHRISE world ready"));

        [Fact]
        public void TravelBuildsWorldWithGraphsAndBossRoster()
        {
            // Group 1 is the ground count and group 2 the air count; the .* skips whatever fields
            // lie between colliders and ground. Passing the whole output as the message prints it
            // when the match fails.
            Match ready = Regex.Match(travel.Value, @"HIGHRISE world ready colliders=\d+ .* ground=(\d+) links=\d+ air=(\d+)");
            Assert.True(ready.Success, travel.Value);
            Assert.True(int.Parse(ready.Groups[1].Value) > 0);
            Assert.True(int.Parse(ready.Groups[2].Value) > 0);
            Assert.Contains("HIGHRISE boss roster=[cscVagrant,cscTitanBlackBeach,cscBeetleQueen]", travel.Value);
            Assert.Contains("HIGHRISE stair adaptation created", travel.Value);
            Assert.DoesNotContain("construction failed", travel.Value);
        }

        [Fact]
        public void ExampleRunSpawnsGroundMonstersOnlyOnPlayersRoofs()
        {
            Assert.Contains("HIGHRISE ground director section filter livingNetworkPlayers=1", travel.Value);
            // Captures the spawned name and its x coordinate from each spawn line. Every spawn
            // except cscVagrant counts as a ground monster here.
            var ground = Regex.Matches(travel.Value, @"\[Game\] spawned (\w+) at \(([-\d.]+),")
                .Where(m => m.Groups[1].Value != "cscVagrant").ToList();
            Assert.NotEmpty(ground);
            // The player arrives on the lower roof; the separate roof lies east of x = 20.
            Assert.All(ground, m => Assert.True(float.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture) <= 10f, m.Value));
        }

        /// <summary>
        /// Each row swaps the text from for to in the layout and names the exception message the
        /// failed start must log. In the last row both bounds are set, so only the spawn check can
        /// fail: spawn x = -60 lies outside -80..-70.
        /// </summary>
        [Theory]
        [InlineData("\"worldScale\": 1,", "\"worldScale\": 9,", "Highrise authoring scale must be within 1..5.")]
        [InlineData("\"worldScale\": 1,", "\"worldScale\": 2,", "Highrise scene geometry scale does not match its authored layout metadata")]
        [InlineData("\"teleporters\": [[-35, 70.4604, 120]],", "\"teleporters\": [],", "highrise-layout.json needs spawn and at least one teleporter candidate.")]
        [InlineData("\"spawn\": [-60, 67.2592, 175],", "\"spawn\": [-60, 67.2592],", "Highrise layout point needs x, y and z.")]
        [InlineData("\"spawn\": [-60, 67.2592, 175],", "\"spawn\": [-60, NaN, 175],", "Highrise layout point must be finite.")]
        [InlineData("\"groundLinkRange\": 5,", "\"groundLinkRange\": 3,", "Invalid navigation spacing/link range.")]
        [InlineData("\"playableMin\": null,", "\"playableMin\": [-80, 60, 100],", "Specify both playableMin and playableMax, or neither.")]
        [InlineData("\"playableMin\": null,\n  \"playableMax\": null,", "\"playableMin\": [-80, 60, 100],\n  \"playableMax\": [-70, 71, 110],",
            "Spawn is outside configured playable bounds.")]
        public void BadLayoutLogsConstructionFailure(string from, string to, string message)
        {
            using (var install = new Install())
            {
                install.EditLayout(from, to);
                string output = install.Run("highrise_go\n").output;
                // The "System.Exception: " prefix means the logged text is the exception's string
                // form, type name first.
                Assert.Contains("HIGHRISE construction failed: System.Exception: " + message, output);
                Assert.DoesNotContain("HIGHRISE world ready", output);
            }
        }

        [Fact]
        public void SecondStartReadsSavedGraphs()
        {
            using (var install = new Install())
            {
                string first = install.Run("highrise_go\n").output;
                Assert.True(File.Exists(install.PathOf("highrise-navigation-ground.bin")));
                Assert.True(File.Exists(install.PathOf("highrise-navigation-air.bin")));
                // The first run must have written both graph files, so this second run should load
                // them and skip the visibility pass. Its ready line must match the first run's
                // exactly.
                string second = install.Run("highrise_go\n").output;
                Assert.DoesNotContain("navigation visibility begin", second);
                Assert.Contains("HIGHRISE navigation cache loaded graph=Highrise ground", second);
                Assert.Equal(LastReadyLine(first), LastReadyLine(second));
                string built = Regex.Match(first, @"navigation graph=Highrise ground humanStrongComponents=(\d+)").Groups[1].Value;
                Assert.Contains("cache loaded graph=Highrise ground nodes=", second);
                // The strong-component count read from the cache must equal the count computed
                // when the graph was built.
                Assert.Equal(built, Regex.Match(second, @"cache loaded graph=Highrise ground .* humanStrongComponents=(\d+)").Groups[1].Value);
                // Graphs saved for another layout are built again.
                install.EditLayout("\"groundSpacing\": 3.5,", "\"groundSpacing\": 3,");
                // After groundSpacing changes from 3.5 to 3, the ground graph is built again. The
                // new ready line must differ from the first run's.
                string third = install.Run("highrise_go\n").output;
                Assert.Contains("navigation visibility begin graph=Highrise ground", third);
                Assert.NotEqual(LastReadyLine(first), LastReadyLine(third));
            }
        }
    }
}
