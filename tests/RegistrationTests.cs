/*
 * Checks plugin loading in two ways, each against stage output, config files or content. Config
 * and scene-bundle cases run the example as its own process in a fresh install and read its exit
 * code, printed lines and config file. Definition and content cases read Plugin.Definition and the
 * loaded content packs inside the shared in-process game.
 */
using System.IO;
using MW2Highrise;
using RoR2;
using RoR2.ContentManagement;
using UnityEngine.AddressableAssets;
using Xunit;

namespace Tests
{
    /// <summary>Plugin load, the first-stage setting and check, and the content provider (J1–J4).</summary>
    public class RegistrationTests
    {
        [Fact]
        public void StartRegistersStageAndPassesFirstStageCheck()
        {
            using (var install = new Install())
            {
                // Empty standard input and no flags is a plain start, so exit code 0 and these
                // lines come from an ordinary plugin load.
                var (code, output) = install.Run("");
                Assert.Equal(0, code);
                Assert.Contains("HIGHRISE registered version=0.4.1 scene=mw2highrise stageOrder=1", output);
                // With the setting on, the expected line counts one entry in each first-stage
                // pool, pre-loop and loop, and none in either second-stage pool.
                Assert.Contains("HIGHRISE first-stage selection passed=True enabled=True stageOrder=1 firstPoolEntries=1 " +
                    "loopFirstPoolEntries=1 secondPoolEntries=0 loopSecondPoolEntries=0 classicStartingPool=sgStage1 " +
                    "classicStartingPoolEntries=1", output);
                // The fresh copy has no config, so the file the plugin writes must hold the
                // setting at its default of true.
                Assert.Contains("NaturalStageSelection = true", File.ReadAllText(install.PathOf("BepInEx/config/local.mw2highrise.cfg")));
            }
        }

        [Fact]
        public void SettingOffKeepsStageOutOfEveryFirstPool()
        {
            using (var install = new Install())
            {
                Directory.CreateDirectory(install.PathOf("BepInEx/config"));
                // The file exists before the run, so the plugin reads false from it instead of
                // writing the default.
                File.WriteAllText(install.PathOf("BepInEx/config/local.mw2highrise.cfg"), "[Stage]\nNaturalStageSelection = false\n");
                var (_, output) = install.Run("");
                // The selection check still passes; only the pool entry counts drop to zero.
                Assert.Contains("HIGHRISE first-stage selection passed=True enabled=False stageOrder=1 firstPoolEntries=0 " +
                    "loopFirstPoolEntries=0 secondPoolEntries=0 loopSecondPoolEntries=0 classicStartingPool=sgStage1 " +
                    "classicStartingPoolEntries=0", output);
            }
        }

        [Fact]
        public void SettingIsAddedOnItsOwnLineAndUnreadableValueKeepsDefault()
        {
            using (var install = new Install())
            {
                string config = install.PathOf("BepInEx/config/local.mw2highrise.cfg");
                Directory.CreateDirectory(Path.GetDirectoryName(config));
                // The last line has no trailing newline, so the new section must start on a line
                // of its own and not run on from "foo = 1".
                File.WriteAllText(config, "[Other]\nfoo = 1");
                install.Run("");
                Assert.StartsWith("[Other]\nfoo = 1\n[Stage]\n", File.ReadAllText(config));
                // "1" is not read as a boolean here, so the run keeps the default and reports
                // enabled=True.
                File.WriteAllText(config, "[Stage]\nNaturalStageSelection = 1\n");
                Assert.Contains("HIGHRISE first-stage selection passed=True enabled=True", install.Run("").output);
            }
        }

        [Fact]
        public void MissingSceneBundleStopsPlugin()
        {
            using (var install = new Install())
            {
                // Without the scene bundle the plugin prints its error and stops before
                // registration.
                File.Delete(install.PathOf("highrise.scene"));
                var (_, output) = install.Run("");
                Assert.Contains("Highrise scene bundle could not be loaded.", output);
                Assert.DoesNotContain("HIGHRISE registered", output);
            }
        }

        [Fact]
        public void DefinitionIsFoggyswampCopyWithStageFieldsAndTokens()
        {
            // Reading Game.Plugin runs Game's static constructor first, which starts the shared
            // game once for the whole test process.
            Assert.True(Game.Plugin);
            SceneDef source = Addressables.LoadAssetAsync<SceneDef>("RoR2/Base/foggyswamp/foggyswamp.asset").WaitForCompletion();
            SceneDef definition = Plugin.Definition;
            // The definition is a separate copy, so the game's own foggyswamp asset keeps its name
            // while the copy is renamed.
            Assert.NotSame(source, definition);
            Assert.Equal("foggyswamp", source.cachedName);
            Assert.Equal("mw2highrise", definition.cachedName);
            Assert.Equal("mw2highrise", definition.baseSceneNameOverride);
            Assert.Equal(1, definition.stageOrder);
            // The next-stage group is the game's own stage-2 asset, the same instance Addressables
            // returns.
            Assert.Same(Addressables.LoadAssetAsync<SceneCollection>("RoR2/Base/SceneGroups/sgStage2.asset").WaitForCompletion(),
                definition.destinationsGroup);
            // Without a preview image there is no Seer portal, so the stage stays out of the Bazaar.
            Assert.True(definition.filterOutOfBazaar);
            Assert.Equal("MW2 Highrise", Language.GetString(definition.nameToken));
            Assert.Equal("Above the City", Language.GetString(definition.subtitleToken));
            Assert.Equal("", Language.GetString(definition.loreToken));
            // Each token must resolve through Language, so the strings were added under these keys
            // at load.
            Assert.Equal("You dream of rooftops above a distant city.", Language.GetString(definition.portalSelectionMessageString));
        }

        [Fact]
        public void LoadedContentHoldsStageSceneDef()
        {
            Assert.True(Game.Plugin);
            // Passes if any loaded content pack lists the definition among its scene defs.
            Assert.Contains(ContentManager.allLoadedContentPacks, pack => pack.sceneDefs.Contains(Plugin.Definition));
        }
    }
}
