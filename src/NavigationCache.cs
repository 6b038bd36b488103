/*
 * Saves a built navigation graph, with its build figures, to a binary file beside the plugin, one
 * file per graph name. Load reads it back into a new NodeGraph only when the file's leading stamp
 * still matches the layout JSON text and the scene bundle's write time. Save reads the graph's
 * non-public arrays by reflection and writes them in a fixed order, and Load must read them in
 * that same order. Load then puts the arrays back with Native.Set, calls the graph's Awake, and
 * rebuilds the per-node lists and counts that a build's Result carries.
 */
using RoR2;
using RoR2.Navigation;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace MW2Highrise
{
    /// <summary>
    /// Keeps each built navigation graph beside the plugin, so later loads of the stage skip the
    /// physics sampling and the quadratic visibility pass. The graph is saved before any boss
    /// filtering, which runs again on every load.
    /// </summary>
    internal static class NavigationCache
    {
        /// <summary>
        /// The graph name becomes part of the file name, so each graph gets its own file; for
        /// example, name "ground" gives highrise-navigation-ground.bin.
        /// </summary>
        private static string PathOf(string name) =>
            Path.Combine(Plugin.Folder, "highrise-navigation-" + name + ".bin");

        // A graph holds for the layout and scene bundle it was built from; after either changes
        // it is built again.
        private static string Stamp() =>
            File.ReadAllText(Path.Combine(Plugin.Folder, "highrise-layout.json")) + "|" +
            File.GetLastWriteTimeUtc(Path.Combine(Plugin.Folder, "highrise.scene")).Ticks;

        /// <summary>
        /// Only reads private instance fields declared on NodeGraph itself. If no field has that
        /// name, GetField returns null and the GetValue call throws.
        /// </summary>
        private static object Read(NodeGraph graph, string field) => typeof(NodeGraph)
            .GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(graph);

        internal static void Save(string name, Navigation.Result result)
        {
            // These casts fix the field types the file format assumes. If one of those types
            // changes, the cast throws here, before any file is created.
            var nodes = (NodeGraph.Node[])Read(result.graph, "nodes");
            var links = (NodeGraph.Link[])Read(result.graph, "links");
            var names = (List<string>)Read(result.graph, "gateNames");
            var gates = (bool[])Read(result.graph, "openGates");
            // Written beside and then moved into place, so a save cut short leaves no part graph.
            string part = PathOf(name) + ".part";
            using (var writer = new BinaryWriter(File.Create(part)))
            {
                // The stamp comes first, so Load can reject a stale file after reading one string
                // and without parsing the rest.
                writer.Write(Stamp());
                writer.Write(result.graph.name);
                writer.Write(result.excluded);
                writer.Write(nodes.Length);
                // Every write below has a matching read in Load, in the same order and of the same
                // type; for example, gateIndex is read back as a single byte.
                foreach (NodeGraph.Node node in nodes)
                {
                    writer.Write(node.position.x); writer.Write(node.position.y); writer.Write(node.position.z);
                    writer.Write(node.linkListIndex.index); writer.Write(node.linkListIndex.size);
                    writer.Write((int)node.forbiddenHulls); writer.Write((int)node.flags); writer.Write(node.gateIndex);
                    // Each node stores one line-of-sight flag for every node, so the file grows
                    // with the square of the node count; 1000 nodes give a million flags, and
                    // BinaryWriter writes each as one byte.
                    for (int j = 0; j < nodes.Length; j++) writer.Write(node.lineOfSightMask[j]);
                }
                writer.Write(links.Length);
                foreach (NodeGraph.Link link in links)
                {
                    writer.Write(link.nodeIndexA.nodeIndex); writer.Write(link.nodeIndexB.nodeIndex);
                    writer.Write(link.distanceScore); writer.Write(link.hullMask); writer.Write(link.jumpHullMask);
                    writer.Write(link.minJumpHeight); writer.Write(link.gateIndex); writer.Write(link.maxSlope);
                }
                writer.Write(names.Count);
                foreach (string gate in names) writer.Write(gate);
                writer.Write(gates.Length);
                foreach (bool open in gates) writer.Write(open);
            }
            // File.Move fails when the target exists, so the old file is deleted first;
            // File.Delete does nothing when there is no file.
            File.Delete(PathOf(name));
            File.Move(part, PathOf(name));
            Plugin.Log.LogInfo("HIGHRISE navigation cache saved graph=" + result.graph.name + " nodes=" + nodes.Length +
                " links=" + links.Length + " path=" + PathOf(name));
        }

        /// <summary>Returns null when no graph of that name was saved for the current layout and bundle.</summary>
        internal static Navigation.Result Load(string name)
        {
            if (!File.Exists(PathOf(name))) return null;
            NodeGraph graph;
            int excluded;
            NodeGraph.Node[] nodes;
            NodeGraph.Link[] links;
            var names = new List<string>();
            bool[] gates;
            using (var reader = new BinaryReader(File.OpenRead(PathOf(name))))
            {
                // On a stamp mismatch this returns null before any graph is created, so the caller
                // builds again, and the using block still closes the file.
                if (reader.ReadString() != Stamp()) return null;
                graph = ScriptableObject.CreateInstance<NodeGraph>();
                graph.name = reader.ReadString();
                excluded = reader.ReadInt32();
                nodes = new NodeGraph.Node[reader.ReadInt32()];
                for (int i = 0; i < nodes.Length; i++)
                {
                    nodes[i].position = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                    nodes[i].linkListIndex = new NodeGraph.LinkListIndex { index = reader.ReadInt32(), size = reader.ReadUInt32() };
                    nodes[i].forbiddenHulls = (HullMask)reader.ReadInt32();
                    nodes[i].flags = (NodeFlags)reader.ReadInt32();
                    nodes[i].gateIndex = reader.ReadByte();
                    // The mask is sized from the node count just read, which matches the one flag
                    // per node that Save wrote.
                    nodes[i].lineOfSightMask = new SerializableBitArray(nodes.Length);
                    for (int j = 0; j < nodes.Length; j++) nodes[i].lineOfSightMask[j] = reader.ReadBoolean();
                }
                links = new NodeGraph.Link[reader.ReadInt32()];
                for (int i = 0; i < links.Length; i++)
                    links[i] = new NodeGraph.Link
                    {
                        nodeIndexA = new NodeGraph.NodeIndex(reader.ReadInt32()),
                        nodeIndexB = new NodeGraph.NodeIndex(reader.ReadInt32()),
                        distanceScore = reader.ReadSingle(), hullMask = reader.ReadInt32(), jumpHullMask = reader.ReadInt32(),
                        minJumpHeight = reader.ReadSingle(), gateIndex = reader.ReadByte(), maxSlope = reader.ReadSingle()
                    };
                for (int count = reader.ReadInt32(); count > 0; count--) names.Add(reader.ReadString());
                gates = new bool[reader.ReadInt32()];
                for (int i = 0; i < gates.Length; i++) gates[i] = reader.ReadBoolean();
            }
            // The fields are set only after the whole file has been read, so a read that throws
            // (for example, on a truncated file) leaves the new graph unfilled and never returned.
            Native.Set(graph, "gateNames", names);
            Native.Set(graph, "openGates", gates);
            Native.Set(graph, "nodes", nodes);
            Native.Set(graph, "links", links);
            // As after a build, the graph initializes from the finished data.
            Native.Call(graph, "Awake");

            // Rebuilds the per-node lists of a build result, kept index for index with the nodes.
            var positions = new List<Vector3>();
            var flags = new NodeFlags[nodes.Length];
            var forbidden = new HullMask[nodes.Length];
            for (int i = 0; i < nodes.Length; i++)
            {
                positions.Add(nodes[i].position);
                flags[i] = nodes[i].flags;
                forbidden[i] = nodes[i].forbiddenHulls;
            }
            int jumps = 0;
            // Counts the links whose jump hull mask includes the Human hull, which is the
            // jumpLinks figure of the result.
            foreach (NodeGraph.Link link in links) if ((link.jumpHullMask & (int)HullMask.Human) != 0) jumps++;
            // Sections are not stored in the file; they are worked out again from the nodes and
            // links, and this also gives the component count that is logged and returned.
            int[] sections = Navigation.ReconstructSections(nodes, links, out int components);
            Plugin.Log.LogInfo("HIGHRISE navigation cache loaded graph=" + graph.name + " nodes=" + nodes.Length +
                " links=" + links.Length + " humanStrongComponents=" + components + " path=" + PathOf(name));
            return new Navigation.Result
            {
                graph = graph, positions = positions, flags = flags, forbidden = forbidden, sectionIds = sections,
                links = links.Length, jumpLinks = jumps, excluded = excluded, components = components
            };
        }
    }
}
