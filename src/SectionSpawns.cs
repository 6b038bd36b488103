/*
 * Hooks DirectorCore.TrySpawnObject so that ground character spawns in the Highrise scene can only
 * be placed in chosen sections of the ground node graph. Prepare reads NodeGraph's private arrays
 * by reflection and checks them. It selects the section nearest each living player, or the section
 * nearest the arrival point if no player is alive. It then reassigns every node's gate index so
 * that only selected nodes sit behind an open gate. The original spawn runs under that mask, and a
 * finally block puts every gate value back. Enable and Disable add and remove the hook, and
 * Disable also resets the once-only warning and the log deduplication key.
 */
using RoR2;
using RoR2.Navigation;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace MW2Highrise
{
    /// <summary>Placement-only ground spawn filter. It temporarily exposes the Human-connected sections
    /// containing living network players and then restores every node and open-state value. It never
    /// supplies a seed, increments director attempts, applies credits, or changes explicit affixes.</summary>
    internal static class SectionSpawns
    {
        /// <summary>
        /// These reflected fields are null if the installed NodeGraph lacks them; Prepare checks
        /// for that instead of failing during static initialization.
        /// </summary>
        static readonly FieldInfo NodesField = typeof(NodeGraph)
            .GetField("nodes", BindingFlags.Instance | BindingFlags.NonPublic);
        static readonly FieldInfo GatesField = typeof(NodeGraph)
            .GetField("openGates", BindingFlags.Instance | BindingFlags.NonPublic);
        static readonly FieldInfo NamesField = typeof(NodeGraph)
            .GetField("gateNames", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// Holds references to the graph's live node and gate arrays, together with copies of them
        /// taken before masking.
        /// </summary>
        sealed class PlacementMask
        {
            internal NodeGraph.Node[] nodes;
            internal bool[] gates;
            internal bool[] savedGates;
            internal byte[] savedNodeGates;

            internal void Restore()
            {
                // Writing through the array index updates the graph's own node entries in place.
                for (int i = 0; i < nodes.Length; i++)
                    nodes[i].gateIndex = savedNodeGates[i];
                Array.Copy(savedGates, gates, savedGates.Length);
            }
        }

        static bool enabled, warned;
        static string lastSelection;
        /// <summary>
        /// Counts spawn calls made under a mask; nothing here resets it.
        /// </summary>
        internal static int filteredAttempts;

        internal static void Enable()
        {
            if (enabled) return;
            On.RoR2.DirectorCore.TrySpawnObject += TrySpawnObject;
            enabled = true;
        }

        internal static void Disable()
        {
            if (!enabled) return;
            On.RoR2.DirectorCore.TrySpawnObject -= TrySpawnObject;
            enabled = false;
            lastSelection = null;
            warned = false;
        }

        static GameObject TrySpawnObject(On.RoR2.DirectorCore.orig_TrySpawnObject orig,
            DirectorCore self, DirectorSpawnRequest request)
        {
            var card = request?.spawnCard as CharacterSpawnCard;
            // Non-character cards, non-ground graphs and other scenes go straight to the original
            // spawn.
            if (!card || card.nodeGraphType != MapNodeGroup.GraphType.Ground || !SceneInfo.instance ||
                SceneInfo.instance.gameObject.scene.name != Plugin.SceneName)
                return orig(self, request);

            var world = UnityEngine.Object.FindObjectOfType<HighriseWorld>();
            // Without a ready world in the same scene whose layout allows disconnected ground
            // sections, spawning is left unfiltered.
            if (!world || !world.Ready || world.gameObject.scene != SceneInfo.instance.gameObject.scene ||
                world.Layout == null || !world.Layout.allowDisconnectedGroundSections)
                return orig(self, request);

            // A failed Prepare makes the attempt spawn nothing rather than fall back to
            // unrestricted placement.
            if (!Prepare(world, card, out var mask)) return null;
            // The finally block restores the graph even if the original spawn throws, so the mask
            // lasts only for this one call.
            try { filteredAttempts++; return orig(self, request); }
            finally { mask.Restore(); }
        }

        static bool Prepare(HighriseWorld world, CharacterSpawnCard card, out PlacementMask mask)
        {
            mask = null;
            try
            {
                if (NodesField == null || NodesField.FieldType != typeof(NodeGraph.Node[]) ||
                    GatesField == null || GatesField.FieldType != typeof(bool[]) ||
                    NamesField == null || NamesField.FieldType != typeof(List<string>))
                    throw new MissingFieldException(
                        "Installed NodeGraph nodes/openGates/gateNames shape differs from expected native API.");

                // Masking only affects placement if this graph is the one the scene hands out for
                // ground queries.
                if (world.GroundResult == null || !world.GroundResult.graph ||
                    SceneInfo.instance.GetNodeGraph(MapNodeGroup.GraphType.Ground) != world.GroundResult.graph)
                    throw new InvalidOperationException("Highrise ground graph is not the active native graph.");

                NodeGraph graph = world.GroundResult.graph;
                var nodes = NodesField.GetValue(graph) as NodeGraph.Node[];
                var gates = GatesField.GetValue(graph) as bool[];
                var names = NamesField.GetValue(graph) as List<string>;
                // gateIndex is a byte, so the graph must carry exactly 256 open-state slots.
                if (nodes == null || nodes.Length == 0 || gates == null || gates.Length != 256)
                    throw new InvalidOperationException("Missing native ground nodes or 256 gate states.");
                // Slot 0 is the unnamed default gate, and slots 1 and 2 are the reserved selected
                // and other gates the mask uses.
                if (names == null || names.Count != 3 || names[0] != "" ||
                    names[1] != Navigation.SelectedSectionGate ||
                    names[2] != Navigation.OtherSectionGate)
                    throw new InvalidOperationException("Ground graph lacks the two reserved temporary placement gates.");

                var sections = world.GroundResult.sectionIds;
                int components = world.GroundResult.components;
                // sectionIds is indexed in parallel with nodes, and each id must lie in [0,
                // components).
                if (sections == null || sections.Length != nodes.Length || components < 1 || components > nodes.Length)
                    throw new InvalidOperationException("Exact physical Human section identities are missing or invalid.");
                for (int i = 0; i < sections.Length; i++)
                    if (sections[i] < 0 || sections[i] >= components)
                        throw new InvalidOperationException("Node has an out-of-range physical Human section identity.");

                var selected = new bool[components];
                int living = 0, selectedCount = 0;
                // Each living player maps to one section: for example, two players near section 3
                // and one near section 0 give selected={0,3} and selectedCount=2.
                foreach (var user in NetworkUser.readOnlyInstancesList)
                {
                    if (!user || !user.master) continue;
                    var body = user.master.GetBody();
                    if (!body || !body.healthComponent || !body.healthComponent.alive) continue;
                    living++;
                    int section = NearestHumanSection(nodes, sections, body.footPosition);
                    if (section < 0) throw new InvalidOperationException(
                        "Living network player has no nearest Human-allowed section.");
                    if (!selected[section]) { selected[section] = true; selectedCount++; }
                }
                // With no living player, the section nearest the layout's arrival spawn point is
                // the only one selected.
                bool fallback = living == 0;
                if (fallback)
                {
                    int section = NearestHumanSection(nodes, sections, HighriseLayout.V(world.Layout.spawn));
                    if (section < 0) throw new InvalidOperationException(
                        "Arrival has no Human-allowed fallback section.");
                    selected[section] = true;
                    selectedCount = 1;
                }
                if (selectedCount == 0) throw new InvalidOperationException("No occupied ground section selected.");

                // Every node's gate is backed up before anything is written, so Restore can return
                // each node to its prior gate.
                var savedNodeGates = new byte[nodes.Length];
                for (int i = 0; i < nodes.Length; i++) savedNodeGates[i] = nodes[i].gateIndex;
                mask = new PlacementMask
                {
                    nodes = nodes,
                    gates = gates,
                    savedGates = (bool[])gates.Clone(),
                    savedNodeGates = savedNodeGates
                };
                // Apply masking only after every validation and backup. No exception path can remain masked.
                gates[0] = true; gates[1] = true; gates[2] = false;
                // Gates 0 and 1 are opened and gate 2 is closed. A node stays on an open gate only
                // if its section is selected and BossNodeAllowed accepts it for this card. Every
                // other node, including nodes that were on the default gate, goes behind the
                // closed gate.
                for (int i = 0; i < nodes.Length; i++)
                    nodes[i].gateIndex = selected[sections[i]] && world.BossNodeAllowed(card, i)
                        ? (byte)1 : (byte)2;

                // The key, such as "0,3/False", changes only when the selected sections or the
                // fallback flag change, so the info line is logged once per distinct selection.
                var selectedList = new List<string>();
                for (int i = 0; i < selected.Length; i++) if (selected[i]) selectedList.Add(i.ToString());
                string selection = string.Join(",", selectedList) + "/" + fallback;
                if (selection != lastSelection)
                {
                    lastSelection = selection;
                    Plugin.Log.LogInfo("HIGHRISE ground director section filter livingNetworkPlayers=" + living +
                        " totalSections=" + components + " allowedExactHumanSections=[" + string.Join(",", selectedList) +
                        "] temporaryNativeGates=2 arrivalFallback=" + fallback +
                        " allNodesAssignedToMask=True placementOnly=True restoreNodeGatesAndOpenStatesAfterSpawn=True nativeLinksUnchanged=True");
                }
                return true;
            }
            catch (Exception e)
            {
                // If anything throws after the mask is built, the graph is restored here before
                // reporting failure.
                if (mask != null) { mask.Restore(); mask = null; }
                // The warning is logged once per enable; later refusals are silent until Disable
                // resets the flag.
                if (!warned)
                {
                    warned = true;
                    Plugin.Log.LogWarning("HIGHRISE section spawn filter refused ground character placement: " +
                                          e.Message + "; no unrestricted fallback used.");
                }
                return false;
            }
        }

        static int NearestHumanSection(NodeGraph.Node[] nodes, int[] sectionIds, Vector3 position)
        {
            // A NaN or infinite position yields -1, which callers treat as having no section.
            if (!Finite(position.x) || !Finite(position.y) || !Finite(position.z)) return -1;
            int best = -1; float bestDistance = float.PositiveInfinity;
            for (int i = 0; i < nodes.Length; i++)
            {
                // Nodes that forbid the Human hull are ignored, so the chosen section always
                // contains a node a Human-sized body may use.
                if ((nodes[i].forbiddenHulls & HullMask.Human) != 0) continue;
                float d = (nodes[i].position - position).sqrMagnitude;
                // Strict less-than keeps the first node found when distances tie.
                if (d < bestDistance) { bestDistance = d; best = sectionIds[i]; }
            }
            return best;
        }

        static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
    }
}
