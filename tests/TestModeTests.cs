/*
 * Runs the example with test flags in fresh installs and reads exit codes, printed lines and
 * written files. Other tests call the plugin's non-public watchdog and isolation methods through
 * reflection inside the shared game. Exit code 0 marks a passed test run and 2 a failure or
 * timeout. The gameplay run starts once through a Lazy, and two checks read its log.
 * Plugin.Testing is a static switch that in-process tests turn on and turn off again in finally.
 */
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using MW2Highrise;
using Newtonsoft.Json.Linq;
using RoR2;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>The automated test modes started by flags, and what test mode changes in the game (J11–J17).</summary>
    public class TestModeTests
    {
        // One gameplay test run, shared by the checks on its log.
        private static readonly Lazy<(int code, string output)> gameplay = new Lazy<(int, string)>(() =>
        {
            // The install is deleted as soon as the run returns, so only the exit code and output
            // are kept.
            using (var install = new Install()) return install.Run("", "-highrise-test", "-highrise-gameplay", "-nographics");
        });

        [Fact]
        public void GeometryTestPassesAndWritesValidation()
        {
            using (var install = new Install())
            {
                // -nographics runs headless, so the graphics capture must report it was skipped.
                var (code, output) = install.Run("", "-highrise-test", "-nographics");
                Assert.Equal(0, code);
                Assert.Contains("HIGHRISE TEST completed passed=True", output);
                Assert.Contains("HIGHRISE TEST graphics capture skipped=headless", output);
                // Without graphics the lighting line must not appear; the last test checks it with
                // graphics.
                Assert.DoesNotContain("HIGHRISE actor lighting", output);
                JObject validation = JObject.Parse(File.ReadAllText(install.PathOf("highrise-physical-validation.json")));
                Assert.True((bool)validation["passed"]);
                // Both the grounded and the air counts must be above zero.
                Assert.True((int)validation["grounded"] > 0 && (int)validation["air"] > 0);
                foreach (string csv in new[] { "Highrise-ground-nodes.csv", "Highrise-air-nodes.csv", "Highrise-ground-all-nodes.csv" })
                    Assert.True(File.Exists(install.PathOf(csv)), csv);
            }
        }

        [Fact]
        public void FailedConstructionInTestModeSavesRendersAndExits2()
        {
            using (var install = new Install())
            {
                // EditLayout first asserts that the original text is present; a worldScale of 9 in
                // place of 1 makes construction fail.
                install.EditLayout("\"worldScale\": 1,", "\"worldScale\": 9,");
                var (code, output) = install.Run("", "-highrise-test", "-nographics");
                Assert.Equal(2, code);
                Assert.Contains("HIGHRISE construction failed", output);
                // Even after failing, the run saves its progress renders before exiting with 2.
                Assert.Contains("HIGHRISE TEST delayed failure progress renders saved; validation remains failed.", output);
            }
        }

        [Fact]
        public void CachedNavigationTestReadsSavedGraphs()
        {
            using (var install = new Install())
            {
                // The first run writes the graphs into the install folder, where the second run
                // finds them.
                Assert.Equal(0, install.Run("", "-highrise-test", "-nographics").code);
                var (code, output) = install.Run("", "-highrise-test", "-highrise-cached-navigation", "-nographics");
                Assert.Equal(0, code);
                Assert.Contains("HIGHRISE navigation cache loaded graph=Highrise ground", output);
                Assert.Contains("HIGHRISE navigation cache loaded graph=Highrise air", output);
                // No visibility step in the log shows that the graphs were loaded, not rebuilt.
                Assert.DoesNotContain("navigation visibility begin", output);
                Assert.Contains("HIGHRISE TEST completed passed=True", output);
            }
        }

        [Fact]
        public void GameplayTestIsolatesHostAndFailsWithoutNativeServer()
        {
            var (code, output) = gameplay.Value;
            // The gameplay run ends with 2 after reporting that neither the native host nor the
            // native run started.
            Assert.Equal(2, code);
            Assert.Contains("HIGHRISE TEST isolation profileSaveGuard=True", output);
            Assert.Contains("HIGHRISE TEST isolated host configured port=17777", output);
            Assert.Contains("HIGHRISE TEST native host=False", output);
            Assert.Contains("HIGHRISE TEST native run=False", output);
        }

        [Fact]
        public void HeartbeatEvery15SecondsOfGameClock()
        {
            // InvariantCulture parses the captured time with '.' as its decimal point.
            float[] times = Regex.Matches(gameplay.Value.output, @"HIGHRISE TEST heartbeat scene=\w+ time=([\d.]+)")
                .Select(m => float.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture)).ToArray();
            // On failure, the full log is shown as the message.
            Assert.True(times.Length >= 2, gameplay.Value.output);
            // Worked example: heartbeats at 15.00 and 30.02 differ by 15.02, inside the allowed 15
            // to 15.05.
            for (int i = 1; i < times.Length; i++) Assert.InRange(times[i] - times[i - 1], 15f, 15.05f);
        }

        [Fact]
        public void WatchdogQuitsWith2After420Seconds()
        {
            Plugin plugin = Game.Plugin;
            if (Run.instance) UnityEngine.Object.Destroy(Run.instance.gameObject);
            // Invoke only creates the coroutine; it does not run until StartCoroutine.
            var watchdog = (IEnumerator)typeof(Plugin).GetMethod("TestWatchdog", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(plugin, null);
            float start = Time.realtimeSinceStartup;
            // The watchdog sets the shared game's exit code, so finally clears it through
            // reflection.
            try
            {
                string output = Game.Output(() =>
                {
                    // Frames run until an exit code is set or 500 seconds pass, so a missing
                    // timeout fails the test without hanging it.
                    plugin.StartCoroutine(watchdog);
                    while (Application.exitCode == null && Time.realtimeSinceStartup - start < 500f) EngineLoop.Frame();
                });
                Assert.Equal(2, Application.exitCode);
                // The quit must come at 420 seconds, within one tenth of a second.
                Assert.InRange(Time.realtimeSinceStartup - start, 420f, 420.1f);
                Assert.Contains("HIGHRISE TEST timeout=420s", output);
            }
            finally { typeof(Application).GetProperty("exitCode").SetValue(null, null); }
        }

        [Fact]
        public void ProfilesAreWrittenOnlyWithoutTestFlag()
        {
            using (var install = new Install())
            {
                string output = install.Run("", "-highrise-test", "-highrise-gameplay", "-nographics").output;
                Assert.Contains("HIGHRISE TEST profile save suppressed count=1 blocking=True diskWrite=False", output);
                // A gameplay test run leaves no profile file, and a plain run in the same folder
                // then writes one.
                Assert.False(File.Exists(install.PathOf("UserProfiles/Player.xml")));
                install.Run("");
                Assert.True(File.Exists(install.PathOf("UserProfiles/Player.xml")));
            }
        }

        [Fact]
        public void QueuedProfileWriteIsSuppressedOnlyInTestMode()
        {
            Plugin plugin = Game.Plugin;
            var save = (SaveSystemSteam)PlatformSystems.saveSystem;
            string file = Path.Combine(AppContext.BaseDirectory, "UserProfiles", "queued.xml");
            // A leftover file is removed so the existence checks reflect this test alone.
            if (File.Exists(file)) File.Delete(file);
            var write = new FileOutput { fileReference = file, contents = "<UserProfile />" };
            Plugin.Testing = true;
            try
            {
                // With Testing on, the isolation this installs must print and skip the queued disk
                // write.
                typeof(Plugin).GetMethod("InstallTestIsolation", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(plugin, null);
                Assert.Contains("HIGHRISE TEST queued profile disk write suppressed", Game.Output(() => save.WriteToDisk(write)));
                Assert.False(File.Exists(file));
            }
            finally { Plugin.Testing = false; }
            // With Testing off again, the same write must reach disk, so suppression depends on
            // the flag.
            save.WriteToDisk(write);
            Assert.True(File.Exists(file));
        }

        [Fact]
        public void ScriptedInputDrivesInputBankWithoutOtherActions()
        {
            Game.OnStage();
            CharacterBody body = Game.Player;
            InputBankTest bank = body.inputBank;
            bool edge = false;
            // The hook records whether jump was just pressed for this body in any input gather; |=
            // keeps it true once seen.
            On.EntityStates.GenericCharacterMain.hook_GatherInputs watch = (orig, self) =>
            {
                orig(self);
                edge |= self.outer.gameObject == body.gameObject && bank.jump.justPressed;
            };
            Plugin.Testing = true;
            HighriseTestInput input = body.gameObject.AddComponent<HighriseTestInput>();
            On.EntityStates.GenericCharacterMain.GatherInputs += watch;
            try
            {
                // Drive vector (3,5,4) loses its height and is normalized on the ground plane:
                // (3,0,4)/5 gives (.6,0,.8).
                input.driveVector = new Vector3(3f, 5f, 4f);
                input.wantsJump = true;
                // The other buttons are pushed down, and the scripted input must clear them.
                bank.skill1.PushState(true);
                bank.sprint.PushState(true);
                bank.interact.PushState(true);
                Game.Frames(.02f);
                Assert.Equal(new Vector3(.6f, 0f, .8f), bank.moveVector);
                Assert.True(edge);
                Assert.True(bank.jump.down);
                Assert.False(bank.skill1.down || bank.sprint.down || bank.interact.down);
                Game.Frames(.1f);
                // A held jump stays down, but justPressed is true only on its first frame.
                Assert.True(bank.jump.down && !bank.jump.justPressed);
                input.wantsJump = false;
                Game.Frames(.1f);
                Assert.False(bank.jump.down);
            }
            finally
            {
                // The hook is removed first, so it no longer watches after the input component
                // goes.
                On.EntityStates.GenericCharacterMain.GatherInputs -= watch;
                UnityEngine.Object.Destroy(input);
                Plugin.Testing = false;
            }
        }

        [Fact]
        public void WithGraphicsLightingIsSetAndViewsAreSavedAsBlankImages()
        {
            using (var install = new Install())
            {
                var (code, output) = install.Run("", "-highrise-test");
                Assert.Equal(0, code);
                Assert.Contains("HIGHRISE actor lighting sourceToLight=", output);
                byte[] png = File.ReadAllBytes(install.PathOf("highrise-view-0.png"));
                // The first four bytes must be the PNG signature.
                Assert.Equal(new byte[] { 137, 80, 78, 71 }, png.Take(4));
                // In a PNG, the width and height sit big-endian at bytes 16 and 20.
                Assert.Equal((1500, 950), (Big(png, 16), Big(png, 20)));
            }
        }

        /// <summary>
        /// Reads four bytes as a big-endian int: 0, 0, 5, 220 gives 5·256 + 220 = 1500.
        /// </summary>
        private static int Big(byte[] data, int at) => data[at] << 24 | data[at + 1] << 16 | data[at + 2] << 8 | data[at + 3];
    }
}
