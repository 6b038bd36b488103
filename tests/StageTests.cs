/*
 * Exercises the stage inside the shared test game: the ramp built over the stair, the camera's far
 * plane while the world exists, the highrise_go console command, the navigation cache round trip
 * and the boss-card filter. Tests that break or edit the stage return to the title scene, in
 * finally or before their last check. The next Game.OnStage then finds no HighriseWorld and
 * advances to the stage again, rebuilding it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MW2Highrise;
using RoR2;
using RoR2.Navigation;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.SceneManagement;
using Xunit;

namespace Tests
{
    /// <summary>The stage inside the test process: ramp, far plane, console travel, cache and boss filter (J6–J9).</summary>
    public class StageTests
    {
        [Fact]
        public void RampIsWorldMeshGroundGraphStandsOnAndMissingStairIsRejected()
        {
            HighriseWorld world = Game.OnStage();
            Transform ramp = world.transform.Find("Highrise | lower source stair walking envelope");
            Assert.Equal(LayerIndex.world.intVal, ramp.gameObject.layer);
            // A ray cast down from above the ramp at z=148 must hit world-layer geometry, and that
            // collider must be a mesh.
            Assert.True(Physics.Raycast(new Vector3(-34.7472f, 71f, 148f), Vector3.down, out RaycastHit hit, 5f,
                LayerIndex.world.mask, QueryTriggerInteraction.Ignore));
            Assert.IsType<MeshCollider>(hit.collider);
            // Worked example: the ramp surface is 67.2592 + (151.1808 − z)·0.5, so at z=148 it is
            // 67.2592 + 1.5904 = 68.8496, and a ground node must sit 0.13 above it, near 68.98,
            // within 0.02.
            Assert.Contains(world.Ground, node => Mathf.Abs(node.z - 148f) < 2.5f && Mathf.Abs(node.x + 34.7472f) < 3f &&
                Mathf.Abs(node.y - .13f - (67.2592f + (151.1808f - node.z) * .5f)) < .02f);

            Scene scene = SceneManager.GetActiveScene();
            Transform geometry = scene.GetRootGameObjects().First(root => root.name == "Highrise Geometry").transform;
            // With every stair step removed, rebuilding the world must reject the ramp and still
            // finish.
            foreach (Transform step in Enumerable.Range(0, geometry.childCount).Select(geometry.GetChild)
                         .Where(child => child.name.StartsWith("stair step")).ToList())
                UnityEngine.Object.Destroy(step.gameObject);
            // The old world is removed so that Create builds a new one from the same scene.
            UnityEngine.Object.Destroy(world.gameObject);
            try
            {
                // Create is called on the current scene directly, without stage travel.
                string output = Game.Output(() => HighriseWorld.Create(scene));
                Assert.Contains("HIGHRISE stair adaptation rejected; no ramp created: source tread outside envelope", output);
                Assert.Contains("HIGHRISE world ready", output);
            }
            finally { SceneManager.LoadScene("title"); }
        }

        [Fact]
        public void FarPlaneRaisedWhileWorldLivesAndRestoredAfter()
        {
            Assert.True(Game.Plugin);
            SceneManager.LoadScene("title");
            var go = new GameObject("test camera");
            // DontDestroyOnLoad keeps the camera alive through the scene changes below.
            UnityEngine.Object.DontDestroyOnLoad(go);
            Camera camera = go.AddComponent<Camera>();
            // 100 is below any value the world sets, so both the raise and the restore are
            // visible.
            camera.farClipPlane = 100f;
            try
            {
                HighriseWorld world = Game.OnStage();
                Game.Frames(.1f);
                // The far plane is the larger of 800 and three times the play bounds' diagonal: a
                // diagonal of 300 gives 900, one of 200 gives 800.
                Assert.Equal(Mathf.Max(800f, world.PlayBounds.size.magnitude * 3f), camera.farClipPlane);
                // Leaving the stage destroys the world, which must put back the camera's earlier
                // 100.
                SceneManager.LoadScene("title");
                Assert.Equal(100f, camera.farClipPlane);
            }
            finally { UnityEngine.Object.Destroy(go); }
        }

        [Fact]
        public void HighriseGoNeedsRunThenTravelsToStage()
        {
            Assert.True(Game.Plugin);
            if (Run.instance) UnityEngine.Object.Destroy(Run.instance.gameObject);
            // With no run the command only prints its refusal.
            Assert.Contains("Start a run first.", Game.Output(() => RoR2.Console.instance.SubmitCmd(null, "highrise_go", false)));

            Run.StartLocalRun();
            Game.Frames(.1f);
            // Travel starts from the title scene, so the command itself must load the stage.
            SceneManager.LoadScene("title");
            RoR2.Console.instance.SubmitCmd(null, "highrise_go", false);
            Assert.Equal("mw2highrise", SceneManager.GetActiveScene().name);
            Assert.Same(Plugin.Definition, Stage.instance.sceneDef);
            // No frames pass after SubmitCmd, so the scene switch and the world build must both
            // complete within the command.
            Assert.True(UnityEngine.Object.FindObjectOfType<HighriseWorld>().Ready);
        }

        [Fact]
        public void SavedGraphLoadsBackTheSame()
        {
            Navigation.Result saved = Game.OnStage().GroundResult;
            // Nothing is cached under this key yet, so the later load can only return what this
            // test saves.
            Assert.Null(NavigationCache.Load("round-trip"));
            NavigationCache.Save("round-trip", saved);
            try
            {
                Navigation.Result loaded = NavigationCache.Load("round-trip");
                Assert.Equal(saved.positions, loaded.positions);
                Assert.Equal(saved.flags, loaded.flags);
                Assert.Equal(saved.forbidden, loaded.forbidden);
                Assert.Equal(saved.sectionIds, loaded.sectionIds);
                // The tuples compare the four counts at once.
                Assert.Equal((saved.links, saved.jumpLinks, saved.excluded, saved.components),
                    (loaded.links, loaded.jumpLinks, loaded.excluded, loaded.components));
                Assert.Equal(Game.Field<NodeGraph.Link[]>(saved.graph, "links"), Game.Field<NodeGraph.Link[]>(loaded.graph, "links"));
                Assert.Equal(Game.Field<bool[]>(saved.graph, "openGates"), Game.Field<bool[]>(loaded.graph, "openGates"));
                Assert.Equal(Game.Field<List<string>>(saved.graph, "gateNames"),
                    Game.Field<List<string>>(loaded.graph, "gateNames"));
                var before = Game.Field<NodeGraph.Node[]>(saved.graph, "nodes");
                var after = Game.Field<NodeGraph.Node[]>(loaded.graph, "nodes");
                for (int i = 0; i < before.Length; i++)
                {
                    Assert.Equal((before[i].linkListIndex, before[i].gateIndex), (after[i].linkListIndex, after[i].gateIndex));
                    // Every node's line-of-sight mask is compared entry by entry against every
                    // node index, n×n checks in all.
                    for (int j = 0; j < before.Length; j++) Assert.Equal(before[i].lineOfSightMask[j], after[i].lineOfSightMask[j]);
                }
            }
            finally { File.Delete(Path.Combine(Plugin.Folder, "highrise-navigation-round-trip.bin")); }
        }

        [Fact]
        public void UnapprovedLargeHullCardLeavesStagePoolAndItsChampionCategoryGetsVagrant()
        {
            Assert.True(Game.Plugin);
            DccsPool source = Addressables.LoadAssetAsync<DccsPool>("RoR2/Base/foggyswamp/dpFoggySwampMonsters.asset").WaitForCompletion();
            DirectorCardCategorySelection selection = source.poolCategories[0].alwaysIncluded[0].dccs;
            SpawnCard titan = selection.categories.SelectMany(c => c.cards).First(c => c.spawnCard.name == "cscTitanBlackBeach").spawnCard;
            // The impostor reuses the titan's prefab but has a new name and the large BeetleQueen
            // hull, so the filter must treat it as unverified.
            var impostor = ScriptableObject.CreateInstance<CharacterSpawnCard>();
            impostor.name = "cscTitanImpostor";
            impostor.prefab = titan.prefab;
            impostor.hullSize = HullClassification.BeetleQueen;
            DirectorCardCategorySelection.Category[] original = selection.categories;
            // The category's only card is the impostor, so removing it empties the category and
            // calls for the Vagrant fallback.
            selection.categories = original.Append(new DirectorCardCategorySelection.Category
            {
                name = "Test Champions", selectionWeight = 1,
                cards = new[] { new DirectorCard { spawnCard = impostor, selectionWeight = 1 } }
            }).ToArray();
            try
            {
                // Leaving the stage first makes OnStage build it again, so the filter reads the
                // edited selection.
                SceneManager.LoadScene("title");
                HighriseWorld world = null;
                string output = Game.Output(() => world = Game.OnStage());
                Assert.Contains("excludedUnverifiedLargeHullCards=1 removed=[dccsFoggySwampMonsters/Test Champions/cscTitanImpostor] " +
                    "nativeVagrantChampionFallbacks=[dccsFoggySwampMonsters/Test Champions]", output);
                // Boss cards are listed in order, with Vagrant first.
                Assert.Equal(new[] { "cscVagrant", "cscTitanBlackBeach", "cscBeetleQueen" }, world.BossCards.Select(c => c.name));
            }
            finally
            {
                // The original array goes back, and the title load makes the next OnStage rebuild
                // the stage from it.
                selection.categories = original;
                SceneManager.LoadScene("title");
            }
        }
    }
}
