/*
 * Spawns foggyswamp monster cards through the director on the stage and maps each landing point to
 * the section of its nearest ground node. Ground cards must land in the section of a living
 * player, or in the arrival section when no player is alive; the air card must not be counted by
 * the filter. After every spawn, the graph's node gate indexes and open flags must match a
 * snapshot taken before it. A graph without the reserved placement gates must refuse ground spawns
 * and warn only once.
 */
using System.Collections.Generic;
using System.Linq;
using MW2Highrise;
using RoR2;
using RoR2.Navigation;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Xunit;

namespace Tests
{
    /// <summary>Ground spawns through the game's director, kept to the sections of living players (J10).</summary>
    public class SectionSpawnTests
    {
        /// <summary>
        /// Both points share one height, and the test asserts that they fall in different sections
        /// before relying on it.
        /// </summary>
        private static readonly Vector3 EastRoof = new Vector3(35f, 67.2592f, 175f), LowerRoof = new Vector3(-50f, 67.2592f, 190f);

        /// <summary>
        /// The open-gate array is cloned because it is the graph's live state, and a plain
        /// reference would change along with it; the node gate indexes are copied by ToArray.
        /// </summary>
        private static (byte[] nodes, bool[] open) Gates(NodeGraph graph) =>
            (Game.Field<NodeGraph.Node[]>(graph, "nodes").Select(n => n.gateIndex).ToArray(), (bool[])Game.Field<bool[]>(graph, "openGates").Clone());

        private static void AssertGatesAsBefore((byte[] nodes, bool[] open) before, NodeGraph graph)
        {
            var now = Gates(graph);
            Assert.Equal(before.nodes, now.nodes);
            Assert.Equal(before.open, now.open);
        }

        private static CharacterSpawnCard Card(string name) => (CharacterSpawnCard)Addressables
            .LoadAssetAsync<DccsPool>("RoR2/Base/foggyswamp/dpFoggySwampMonsters.asset").WaitForCompletion()
            .poolCategories[0].alwaysIncluded[0].dccs.categories.SelectMany(c => c.cards).First(c => c.spawnCard.name == name).spawnCard;

        private static int Section(HighriseWorld world, Vector3 position)
        {
            List<Vector3> nodes = world.GroundResult.positions;
            // The nearest node by squared distance decides the section; sectionIds is indexed in
            // parallel with positions.
            int nearest = Enumerable.Range(0, nodes.Count).OrderBy(i => (nodes[i] - position).sqrMagnitude).First();
            return world.GroundResult.sectionIds[nearest];
        }

        // Spawns the card anywhere on its graph a few times; returns the sections it landed in,
        // and checks that every gate is back as it was after each call.
        private static HashSet<int> SpawnSections(HighriseWorld world, string card)
        {
            NodeGraph graph = SceneInfo.instance.groundNodes;
            var sections = new HashSet<int>();
            // Eight seeds give eight random placements, and a set with one member means every one
            // landed in the same section.
            for (ulong seed = 1; seed <= 8; seed++)
            {
                var before = Gates(graph);
                // Random placement allows any node of the card's graph, so any narrowing to one
                // section must come from the filter.
                var request = new DirectorSpawnRequest(Card(card),
                    new DirectorPlacementRule { placementMode = DirectorPlacementRule.PlacementMode.Random }, new Xoroshiro128Plus(seed));
                // Records where the director actually put the spawned body.
                request.onSpawnedServer = result => sections.Add(Section(world, result.position));
                GameObject spawned = DirectorCore.instance.TrySpawnObject(request);
                Assert.True(spawned);
                // Body and master are both destroyed, so no monsters from earlier seeds remain on
                // the stage.
                Object.Destroy(spawned.GetComponent<CharacterMaster>().GetBody().gameObject);
                Object.Destroy(spawned);
                // Compared right after the call returns, so any temporary gates must already be
                // released by then.
                AssertGatesAsBefore(before, graph);
            }
            return sections;
        }

        [Fact]
        public void GroundCardsLandInLivingPlayersSectionOrArrivalSection()
        {
            HighriseWorld world = Game.OnStage();
            CharacterBody player = Game.Player;
            int east = Section(world, EastRoof), main = Section(world, LowerRoof);
            Assert.NotEqual(east, main);
            // A third point, higher and further south, must fall in the lower roof's section.
            Assert.Equal(main, Section(world, new Vector3(-35f, 70.4604f, 120f)));
            try
            {
                TeleportHelper.TeleportBody(player, EastRoof);
                Assert.Equal(new[] { east }, SpawnSections(world, "cscBeetle").ToArray());
                TeleportHelper.TeleportBody(player, LowerRoof);
                Assert.Equal(new[] { main }, SpawnSections(world, "cscLemurian").ToArray());
                // With no living player the arrival's section is used, wherever the body lies.
                TeleportHelper.TeleportBody(player, EastRoof);
                // Zero health makes the player count as not living although the body stays on the
                // east roof, so the arrival section must be chosen.
                player.healthComponent.health = 0f;
                Assert.Equal(new[] { main }, SpawnSections(world, "cscBeetle").ToArray());
            }
            finally
            {
                // Restored in finally, so later tests find a living player back on the lower roof.
                player.healthComponent.health = 100f;
                TeleportHelper.TeleportBody(player, LowerRoof);
            }
        }

        [Fact]
        public void AirCardsAreNotFiltered()
        {
            Game.OnStage();
            // filteredAttempts counts filtered ground placements, so an unchanged count shows the
            // filter never ran for the flying card.
            int attempts = SectionSpawns.filteredAttempts;
            var request = new DirectorSpawnRequest(Card("cscVagrant"),
                new DirectorPlacementRule { placementMode = DirectorPlacementRule.PlacementMode.Random }, new Xoroshiro128Plus(3));
            Assert.True(DirectorCore.instance.TrySpawnObject(request));
            Assert.Equal(attempts, SectionSpawns.filteredAttempts);
        }

        [Fact]
        public void FailedPreparationRefusesSpawnWithOneWarningAndLeavesGatesAlone()
        {
            Game.OnStage();
            NodeGraph graph = SceneInfo.instance.groundNodes;
            var names = Game.Field<List<string>>(graph, "gateNames");
            // A single empty gate name leaves the graph without the two reserved gates the filter
            // needs.
            Native.Set(graph, "gateNames", new List<string> { "" });
            try
            {
                var before = Gates(graph);
                GameObject first = null, second = null;
                // Both spawns are refused, yet the output must carry the warning line exactly
                // once.
                string output = Game.Output(() =>
                {
                    first = DirectorCore.instance.TrySpawnObject(new DirectorSpawnRequest(Card("cscBeetle"), new DirectorPlacementRule(), new Xoroshiro128Plus(1)));
                    second = DirectorCore.instance.TrySpawnObject(new DirectorSpawnRequest(Card("cscBeetle"), new DirectorPlacementRule(), new Xoroshiro128Plus(2)));
                });
                Assert.Null(first);
                Assert.Null(second);
                Assert.Single(output.Split('\n'), line => line.Contains("HIGHRISE section spawn filter refused ground character placement: " +
                    "Ground graph lacks the two reserved temporary placement gates."));
                AssertGatesAsBefore(before, graph);
            }
            finally { Native.Set(graph, "gateNames", names); }
        }
    }
}
