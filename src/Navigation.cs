/*
 * Builds the Highrise ground and air navigation graphs from world colliders and packs each into a
 * RoR2 NodeGraph. BuildGround casts rays down grid columns to collect floor points, adds fine 0.5
 * m columns around required anchors, then links nodes with Connect and groups them with
 * HumanComponents. Where needed it probes around component boundaries over several passes until
 * the spawn, the landmarks and a teleporter site share one Human strong component. BuildAir fills
 * an expanded box with points where a Golem capsule fits. Both builders end in Finish, which
 * forbids hulls that have no outgoing link, computes line of sight and hands nodes and links to
 * the graph; in testing mode the Diagnose and Dump methods write CSV files and explain rejections
 * in the log.
 */
using BepInEx.Logging;
using RoR2;
using RoR2.Navigation;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace MW2Highrise
{
    /// <summary>
    /// All working state is local to each call except the one-slot overlap buffer, which every
    /// clearance test shares.
    /// </summary>
    internal static class Navigation
    {
        /// <summary>
        /// Output of BuildGround or BuildAir: the finished graph plus the per-node arrays used to
        /// build it, all indexed the same way as the graph's nodes.
        /// </summary>
        internal sealed class Result
        {
            internal NodeGraph graph;
            /// <summary>
            /// Final node positions after any filtering, in the same order as the graph's nodes and
            /// the other per-node arrays.
            /// </summary>
            internal List<Vector3> positions;
            /// <summary>
            /// Per-node spawn flags; BuildAir passes an all-default array, so air nodes carry no
            /// flags.
            /// </summary>
            internal NodeFlags[] flags;
            /// <summary>
            /// Forbidden hull bits per node, already widened by ForbidUnlinkedHulls so a hull with
            /// no outgoing link is forbidden.
            /// </summary>
            internal HullMask[] forbidden;
            /// <summary>
            /// Human strong component id per node as returned by HumanComponents, numbered from 0
            /// to components-1.
            /// </summary>
            internal int[] sectionIds;
            /// <summary>
            /// links is the total directed link count, jumpLinks those carrying the Human jump bit,
            /// excluded the ground nodes dropped as unreachable (0 for air), components the number
            /// of Human strong components.
            /// </summary>
            internal int links, jumpLinks, excluded, components;
        }

        /// <summary>
        /// Layer mask of world geometry; every physics query in this class uses it and ignores
        /// trigger colliders.
        /// </summary>
        private static int World => LayerIndex.world.mask;
        /// <summary>
        /// These two names are installed at gate indices 1 and 2 when Finish builds a gated ground
        /// graph; nodes and links themselves are all left on gate 0.
        /// </summary>
        internal const string SelectedSectionGate = "highrise-spawn-selected-sections";
        internal const string OtherSectionGate = "highrise-spawn-other-sections";
        /// <summary>
        /// One-slot result buffer for OverlapCapsuleNonAlloc; CapsuleClear only needs to know
        /// whether the count is zero, so one slot is enough. It is static and reused by every call.
        /// </summary>
        private static readonly Collider[] stanceOverlaps = new Collider[1];

        /// <summary>
        /// Nodes are placed 0.13 above the floor they were sampled from, so the nominal feet sit
        /// 0.02 above that floor; e.g. a node at y=10.13 gives feet at 10.02.
        /// </summary>
        private static Vector3 NominalFeet(Vector3 node)
        {
            return node - Vector3.up * 0.11f;
        }

        /// <summary>
        /// The capsule's sphere centres sit at feet+radius and feet+height-radius, so its outer
        /// skin spans exactly from the feet up to feet+height. Any overlapping world collider makes
        /// the result false.
        /// </summary>
        private static bool CapsuleClear(Vector3 feet, HullClassification classification)
        {
            HullDef h = HullDef.Find(classification);
            return Physics.OverlapCapsuleNonAlloc(
                feet + Vector3.up * h.radius,
                feet + Vector3.up * (h.height - h.radius),
                h.radius,
                stanceOverlaps,
                World,
                QueryTriggerInteraction.Ignore) == 0;
        }

        /// <summary>
        /// The ray starts 0.8 above the node and travels 1.6, so it can find floor down to 0.8
        /// below the node. A hit counts only if its normal y exceeds 0.65 and it lies within 0.65
        /// of the expected floor node.y-0.13; e.g. a node at 10.13 accepts floor between 9.35 and
        /// 10.65.
        /// </summary>
        private static bool NearbyFloor(Vector3 node, out RaycastHit hit)
        {
            return Physics.Raycast(
                node + Vector3.up * 0.8f,
                Vector3.down,
                out hit,
                1.6f,
                World,
                QueryTriggerInteraction.Ignore)
                && hit.normal.y > 0.65f
                && Mathf.Abs(hit.point.y - (node.y - 0.13f)) < 0.65f;
        }

        /// <summary>
        /// With no nearby floor the feet fall back to the nominal position and the result is false;
        /// otherwise the floor hit is handed to the overload below.
        /// </summary>
        private static bool GroundStance(Vector3 node, HullClassification classification, out Vector3 feet)
        {
            if (!NearbyFloor(node, out RaycastHit floor)) { feet = NominalFeet(node); return false; }
            return GroundStance(node, floor, classification, out feet);
        }

        /// <summary>
        /// Searches for a supported standing position above the given floor hit. feet always
        /// receives a value, the nominal feet when the search fails, so callers such as
        /// DumpJumpLinks and DiagnoseGround can read it either way.
        /// </summary>
        private static bool GroundStance(Vector3 node, RaycastHit floor, HullClassification classification, out Vector3 feet)
        {
            HullDef h = HullDef.Find(classification);
            feet = NominalFeet(node);
            float expectedFloorY = node.y - 0.13f;
            // NearbyFloor tolerates 0.65 of height difference, but a stance requires the hit floor
            // within 0.04 of where the node says its floor is.
            if (Mathf.Abs(floor.point.y - expectedFloorY) > 0.04f) return false;

            // Twelve lift heights, 0.02, 0.04 and so on up to 0.24 above the hit point; the first
            // height that passes every test below decides the feet.
            for (int step = 1; step <= 12; step++)
            {
                float offset = step * 0.02f;
                Vector3 probe = new Vector3(node.x, floor.point.y + offset, node.z);
                if (!CapsuleClear(probe, classification)) continue;
                // The downward sweep reaches offset+0.025, slightly past the hit floor. It must
                // touch support whose normal y is at least 0.34202015 (the cos70 named in
                // ClearanceFailure's message), and its distance must be finite.
                if (!Physics.CapsuleCast(
                        probe + Vector3.up * h.radius,
                        probe + Vector3.up * (h.height - h.radius),
                        h.radius,
                        Vector3.down,
                        out RaycastHit support,
                        offset + 0.025f,
                        World,
                        QueryTriggerInteraction.Ignore)
                    || support.normal.y < 0.34202015f
                    || float.IsNaN(support.distance)
                    || float.IsInfinity(support.distance))
                    continue;

                // Settles the capsule onto the support and lifts it back by a 0.02 skin; e.g. a
                // probe 0.06 above the floor with support at distance 0.05 gives feet 0.03 above
                // the floor.
                Vector3 supported = probe - Vector3.up * support.distance + Vector3.up * 0.02f;
                // The settled feet may sit at most 0.24 (plus 0.0001 tolerance) above both the
                // floor actually hit and the floor height the node implies.
                if (supported.y - floor.point.y > 0.24f + 0.0001f) continue;
                if (supported.y - expectedFloorY > 0.24f + 0.0001f) continue;
                // The settled position differs from the probe that was tested clear, so overlap is
                // checked again there.
                if (!CapsuleClear(supported, classification)) continue;
                feet = supported;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Unlike Clear, this has no fallback: a node with no nearby floor fails.
        /// </summary>
        private static bool GroundClear(Vector3 node, HullClassification classification)
        {
            return GroundStance(node, classification, out _);
        }

        /// <summary>
        /// Overlap test at nominal feet with no floor requirement; used for every air node and as
        /// Clear's fallback when no floor is found.
        /// </summary>
        private static bool NominalClear(Vector3 node, HullClassification classification)
        {
            return CapsuleClear(NominalFeet(node), classification);
        }

        /// <summary>
        /// Where a nearby floor exists the full stance search decides; otherwise only the nominal
        /// overlap test runs, so a point with no floor below it can still pass.
        /// </summary>
        internal static bool Clear(Vector3 p, HullClassification classification)
        {
            return NearbyFloor(p, out RaycastHit floor)
                ? GroundStance(p, floor, classification, out _)
                : NominalClear(p, classification);
        }

        private static bool Floor(Vector3 p)
        {
            return NearbyFloor(p, out _);
        }

        /// <summary>
        /// Casts 17 floor rays: the centre, then eight directions at 45 degree steps on rings of
        /// radius*0.5 and radius. E.g. Wide(p, 2.5) samples at 1.25 m and 2.5 m from p; the first
        /// miss returns false.
        /// </summary>
        private static bool Wide(Vector3 p, float radius)
        {
            if (!Floor(p)) return false;
            for (int ring = 1; ring <= 2; ring++)
                for (int i = 0; i < 8; i++)
                {
                    float a = i * Mathf.PI * 0.25f;
                    var d = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                    if (!Floor(p + d * (radius * ring * 0.5f))) return false;
                }
            return true;
        }

        /// <summary>
        /// Order matters: all sampling happens before the first Forbidden and Connect call, the
        /// refinement loop rebuilds the graph whenever it adds nodes, and filtering re-indexes
        /// positions so links must be rebuilt afterwards. Any unmet requirement throws an Exception
        /// rather than returning a partial graph.
        /// </summary>
        internal static Result BuildGround(HighriseLayout layout, Bounds bounds)
        {
            var positions = new List<Vector3>();
            var unique = new HashSet<string>();
            float spacing = layout.groundSpacing;
            // A positive groundMaxHeight caps accepted floor height below the top of the bounds;
            // zero or negative leaves bounds.max.y as the cap.
            float maxGround = layout.groundMaxHeight > 0f
                ? Mathf.Min(bounds.max.y, layout.groundMaxHeight)
                : bounds.max.y;
            // add is the only way points enter positions. It rejects points outside the bounds
            // horizontally, floors outside [bounds.min.y-0.02, maxGround+0.02], and points with no
            // full Human stance, then drops duplicates on a quarter-metre lattice.
            Action<Vector3> add = p =>
            {
                float floorY = p.y - 0.13f;
                if (p.x < bounds.min.x || p.x > bounds.max.x ||
                    p.z < bounds.min.z || p.z > bounds.max.z ||
                    floorY < bounds.min.y - 0.02f || floorY > maxGround + 0.02f ||
                    !GroundClear(p, HullClassification.Human)) return;
                // Quantizes each coordinate to quarter metres; e.g. x=10.05 and x=10.1 both map to
                // 40, so only the first of the two is kept.
                string key = Mathf.RoundToInt(p.x * 4f) + "," + Mathf.RoundToInt(p.y * 4f) + "," + Mathf.RoundToInt(p.z * 4f);
                if (!unique.Add(key)) return;
                // The cap is checked only for new unique points, so positions never exceeds 12000
                // entries.
                if (positions.Count >= 12000) throw new Exception("Raw Human-clear ground sampling exceeds 12000 nodes before connectivity filtering.");
                positions.Add(p);
            };
            // Columns start half a spacing in from the bounds' minimum corner and step by
            // groundSpacing in x and z.
            for (float x = bounds.min.x + spacing * 0.5f; x <= bounds.max.x; x += spacing)
                for (float z = bounds.min.z + spacing * 0.5f; z <= bounds.max.z; z += spacing)
                {
                    // Starting two above the height cap puts the topmost allowed floor inside the
                    // first cast.
                    float y = maxGround + 2f;
                    // Scan intersected floor surfaces from the top level down, never
                    // teleporting the probe into empty space between ledges.
                    for (int guard = 0; y > bounds.min.y - 0.2f && guard++ < 256; )
                    {
                        // The ray reaches 1 below bounds.min.y; every hit whose normal y is at
                        // least floorSlopeLimit becomes a candidate 0.13 above its point.
                        RaycastHit[] hits = Physics.RaycastAll(new Vector3(x, y, z), Vector3.down, y - bounds.min.y + 1f, World, QueryTriggerInteraction.Ignore);
                        if (hits.Length == 0) break;
                        float lowestHit = float.NegativeInfinity;
                        foreach (RaycastHit h in hits)
                        {
                            // lowestHit ends up holding the greatest hit height of this cast; the
                            // next cast then starts 0.2 below it, or 0.25 below the current start
                            // if that hit is within 0.01 of it. E.g. from y=20 with hits at 15 and
                            // 8, the next cast starts at 14.8.
                            lowestHit = Mathf.Max(lowestHit, h.point.y);
                            if (h.normal.y >= layout.floorSlopeLimit) add(h.point + Vector3.up * 0.13f);
                        }

                        // If no walkable floor intersects y, skip only the
                        // remaining non-intersected part of this empty gap.
                        y = lowestHit >= y - 0.01f ? y - 0.25f : lowestHit - 0.2f;
                    }
                }
            // Spawn, every teleporter, and any landmarks and groundAnchors are treated as floor
            // points that must get nodes of their own.
            var requiredAnchors = new List<Vector3> { HighriseLayout.V(layout.spawn) };
            foreach (float[] t in layout.teleporters) requiredAnchors.Add(HighriseLayout.V(t));
            if (layout.landmarks != null)
                foreach (HighriseLandmark l in layout.landmarks) requiredAnchors.Add(HighriseLayout.V(l.p));
            if (layout.groundAnchors != null) foreach (float[] anchor in layout.groundAnchors) requiredAnchors.Add(HighriseLayout.V(anchor));
            // Grid coordinates have a half-meter phase and every grid column can
            // miss/skin a surface. Project required anchors onto the actual floor.
            foreach (Vector3 anchor in requiredAnchors)
                if (Physics.Raycast(anchor + Vector3.up, Vector3.down, out RaycastHit floor, 2.5f, World, QueryTriggerInteraction.Ignore)
                    && floor.normal.y >= layout.floorSlopeLimit)
                    add(floor.point + Vector3.up * 0.13f);

            // Node count from the coarse grid plus anchor projection, kept only for the summary
            // log.
            int coarseNodeCount = positions.Count;

            // The half-meter grid is a coarse candidate generator. Add exact
            // 0.5m columns around every required anchor, then refine only the
            // boundaries of the spawn's strongly connected Human component below.
            var sampledFineColumns = new HashSet<string>();
            // Counts fine columns actually cast, across the anchor micro-grids and every
            // refinement pass.
            int probes = 0;
            // The support CSV builder exists only in testing mode; ProbeFineColumn skips writing
            // rows when it is null.
            var fineSupport = Plugin.Testing
                ? new System.Text.StringBuilder("probeX,probeZ,hitX,hitY,hitZ,normalX,normalY,normalZ,slopeEligible,collider\n")
                : null;
            // A 5 by 5 set of 0.5 m columns centred on each anchor covers a 2 m square, searched
            // from 1.5 below to 1.5 above the anchor's height.
            foreach (Vector3 anchor in requiredAnchors)
                for (int ix = -2; ix <= 2; ix++)
                    for (int iz = -2; iz <= 2; iz++) ProbeFineColumn(
                        anchor.x + ix * 0.5f, anchor.z + iz * 0.5f,
                        anchor.y - 1.5f, anchor.y + 1.5f,
                        bounds, maxGround, layout, add, sampledFineColumns,
                        ref probes, fineSupport);
            if (positions.Count == 0) throw new Exception("No walkable Highrise navigation surfaces.");

            // First full graph; forbidden masks, links and Human strong components are recomputed
            // whenever a refinement pass adds nodes.
            var forbidden = Forbidden(positions, false);
            var adjacent = Connect(positions, forbidden, layout.groundLinkRange, false);
            int[] comp = HumanComponents(adjacent, out int[] sizesBeforeRefine);
            // Records the count after the anchor micro-grids, before any refinement pass adds
            // nodes.
            int anchorNodeCount = positions.Count;
            var refineDiagnostic = new System.Text.StringBuilder("pass,componentA,componentB,nodeA,nodeB,ax,ay,az,bx,by,bz,distance\n");
            int bridgeSeedCount = 0;
            // Kept across passes so a boundary midpoint accepted once is never used as a seed
            // again.
            var attemptedBridges = new HashSet<string>();

            // At most 8 passes, and none when disconnected sections are allowed. A pass ends the
            // loop early when the goals are met, or after its rebuild when it accepted no new
            // boundary seed.
            for (int pass = 0; !layout.allowDisconnectedGroundSections && pass < 8; pass++)
            {
                // Component ids change whenever the graph is rebuilt, so the spawn's component is
                // looked up again each pass.
                int spawnComponent = comp[Nearest(positions, HighriseLayout.V(layout.spawn))];
                if (GroundGoalsReached(layout, positions, comp, spawnComponent))
                {
                    Plugin.Log.LogInfo("HIGHRISE ground refinement goals physically connected pass=" + pass +
                        " spawnComponentNodes=" + sizesBeforeRefine[spawnComponent]);
                    break;
                }
                int before = positions.Count;
                // Returns the number of accepted boundary seeds; new floor points reach positions
                // through add while it probes.
                int boundaries = RefineBoundaries(positions, comp, spawnComponent, layout, bounds, maxGround, add, sampledFineColumns, attemptedBridges, ref probes, pass, refineDiagnostic, fineSupport);
                bridgeSeedCount += boundaries;
                Plugin.Log.LogInfo("HIGHRISE ground refinement pass=" + pass +
                    " before=" + before + " added=" + (positions.Count - before) +
                    " fineColumns=" + probes + " cumulativeBridgeSeeds=" + bridgeSeedCount);
                // Rebuild only when nodes were added; otherwise adjacent and comp remain valid for
                // the next pass and for filtering below.
                if (positions.Count > before)
                {
                    forbidden = Forbidden(positions, false);
                    adjacent = Connect(positions, forbidden, layout.groundLinkRange, false);
                    comp = HumanComponents(adjacent, out sizesBeforeRefine);
                }
                if (boundaries == 0) break;
            }
            Plugin.Log.LogInfo("HIGHRISE ground sampling allowDisconnectedGroundSections=" + layout.allowDisconnectedGroundSections +
                " coarseNodes=" + coarseNodeCount + " anchorNodes=" + anchorNodeCount +
                " finalNodes=" + positions.Count +
                " fineColumns=" + probes + " bridgeSeeds=" + bridgeSeedCount +
                " humanStrongComponents=" + sizesBeforeRefine.Length +
                " sourceGroundMaxHeight=" + Number(maxGround));
            // fineSupport is non-null here because it is created under the same Plugin.Testing
            // test; a failed write is logged as a warning and building continues.
            if (Plugin.Testing)
            {
                try
                {
                    File.WriteAllText(Path.Combine(Plugin.Folder, "Highrise-ground-refinement.csv"), refineDiagnostic.ToString());
                    File.WriteAllText(Path.Combine(Plugin.Folder, "Highrise-ground-fine-support.csv"), fineSupport.ToString());
                }
                catch (Exception ex) { Plugin.Log.LogWarning("HIGHRISE refinement diagnostic write failed: " + ex.Message); }
            }

            // Index into the unfiltered positions; every list read from here to the filter uses
            // that same indexing.
            int start = Nearest(positions, HighriseLayout.V(layout.spawn));

            // Breadth-first search from the spawn node along outgoing Human links marks every node
            // reachable from spawn. This is one-way reachability, so it can keep nodes outside the
            // spawn's strong component.
            var retained = new bool[positions.Count];
            var retQueue = new Queue<int>();
            retQueue.Enqueue(start); retained[start] = true;
            while (retQueue.Count > 0)
            {
                int cur = retQueue.Dequeue();
                foreach (NodeGraph.Link l in adjacent[cur])
                {
                    int other = l.nodeIndexB.nodeIndex;
                    if (!retained[other] && (l.hullMask & (int)HullMask.Human) != 0)
                    {
                        retained[other] = true; retQueue.Enqueue(other);
                    }
                }
            }
            // With disconnected sections allowed, every node is kept regardless of reachability
            // from spawn.
            if (layout.allowDisconnectedGroundSections)
            {
                for (int r = 0; r < retained.Length; r++) retained[r] = true;
                Plugin.Log.LogInfo("HIGHRISE section policy retains physically supported ground sections; no claim of ground-AI routes between sections.");
            }

            // Applied before diagnostics so the logged forbidden masks agree with the current
            // links.
            ForbidUnlinkedHulls(forbidden, adjacent);

            List<Vector3> topologySource = positions;
            // topologySource keeps the unfiltered list because positions is replaced below, and
            // the teleporter diagnostics need the same indexing as retained and topologyComp.
            int[] topologyComp = HumanComponents(adjacent, out int[] sizes);
            DiagnoseGround(layout, topologySource, adjacent, forbidden, retained, topologyComp, sizes, start);

            int excluded = 0;
            var connected = new List<Vector3>();
            for (int i = 0; i < positions.Count; i++) if (retained[i]) connected.Add(positions[i]); else excluded++;
            // The cap is applied before Finish, whose visibility pass does one linecast per node
            // pair.
            if (connected.Count > 5000) throw new Exception("Retained ground graph exceeds 5000 nodes before visibility generation. Raw=" + positions.Count + " retained=" + connected.Count);
            // Filtering changes node indices, so forbidden masks and links are rebuilt from
            // scratch for the kept list; with nothing excluded the existing graph is reused.
            if (excluded > 0)
            {
                Plugin.Log.LogWarning("HIGHRISE excluding disconnected surfaces from directors count=" + excluded + "; required landmarks are validated separately.");
                positions = connected;
                forbidden = Forbidden(positions, false);
                adjacent = Connect(positions, forbidden, layout.groundLinkRange, false);
            }
            ForbidUnlinkedHulls(forbidden, adjacent);

            // NoCeiling is set when an upward ray from 0.5 above the node meets nothing within 60;
            // NoChestSpawn and NoShrineSpawn are set when the 2.5 radius floor rings fail.
            var flags = new NodeFlags[positions.Count];
            int safe = 0;
            for (int i = 0; i < positions.Count; i++)
            {
                Vector3 p = positions[i];
                if (!Physics.Raycast(p + Vector3.up * 0.5f, Vector3.up, 60f, World, QueryTriggerInteraction.Ignore)) flags[i] |= NodeFlags.NoCeiling;
                if (!Wide(p, 2.5f)) flags[i] |= NodeFlags.NoChestSpawn | NodeFlags.NoShrineSpawn;
                // TeleporterOK needs Human allowed, a teleporter within 5 m (25 is 5 squared),
                // floor under the 3.5 radius rings and a supported Golem stance. The break stops
                // at the first qualifying teleporter, so safe counts each node once.
                foreach (float[] t in layout.teleporters)
                    if ((forbidden[i] & HullMask.Human) == 0 &&
                        (p - HighriseLayout.V(t)).sqrMagnitude < 25f &&
                        Wide(p, 3.5f) && GroundClear(p, HullClassification.Golem))
                    { flags[i] |= NodeFlags.TeleporterOK; safe++; break; }
            }
            if (safe == 0)
            {
                // Uses the unfiltered list and component ids so the rejection report matches the
                // pre-filter diagnostics.
                DiagnoseTeleporters(layout, topologySource, retained, topologyComp);
                throw new Exception("No retained Human-allowed teleporter-safe nodes. " +
                    "Provide a supported 7m-wide court with native Golem clearance (radius 1.8m, height 8m).");
            }

            // With sections allowed, spawn and each landmark need a Human stance of their own and
            // a Human-allowed node within 3 m; otherwise the nearest node must lie within 4 m of
            // spawn and within 6 m of each landmark.
            if (layout.allowDisconnectedGroundSections)
            {
                RequireSectionAnchor("arrival", HighriseLayout.V(layout.spawn), positions, forbidden);
                if (layout.landmarks != null) foreach (HighriseLandmark l in layout.landmarks)
                        RequireSectionAnchor("landmark " + l.name, HighriseLayout.V(l.p), positions, forbidden);
            }
            else
            {
                // 16 and 36 below are squared distances, 4 m and 6 m.
                if ((positions[Nearest(positions, HighriseLayout.V(layout.spawn))] - HighriseLayout.V(layout.spawn)).sqrMagnitude > 16f)
                    throw new Exception("Spawn is not supported by the connected ground graph.");
                if (layout.landmarks != null) foreach (HighriseLandmark l in layout.landmarks)
                        if ((positions[Nearest(positions, HighriseLayout.V(l.p))] - HighriseLayout.V(l.p)).sqrMagnitude > 36f)
                            throw new Exception("Required landmark is not connected: " + l.name);
            }

            // The ground graph gets the two section gates only when disconnected sections are
            // allowed.
            return Finish(positions, adjacent, flags, forbidden, "Highrise ground", excluded, layout.allowDisconnectedGroundSections);
        }

        /// <summary>
        /// Air nodes need no floor; linking uses the same Connect code in air mode, so every hull
        /// is tested and there are no jump links.
        /// </summary>
        internal static Result BuildAir(HighriseLayout layout, Bounds bounds)
        {
            var ps = new List<Vector3>();
            float s = layout.airSpacing;
            Bounds b = bounds;
            // Expand grows the box's size by 2s horizontally and 4s vertically, so the lattice
            // extends past the stage on every side.
            b.Expand(new Vector3(s * 2f, s * 4f, s * 2f));
            // The lowest layer is 3 above the bounds' floor or 12 below the spawn, whichever is
            // higher.
            float low = Mathf.Max(bounds.min.y + 3f, HighriseLayout.V(layout.spawn).y - 12f);
            for (float x = b.min.x; x <= b.max.x; x += s)
                for (float z = b.min.z; z <= b.max.z; z += s)
                    for (float y = low; y <= b.max.y; y += s)
                    {
                        var p = new Vector3(x, y, z);
                        // A point is kept only if the largest of the three hulls tested here,
                        // Golem, fits at its nominal feet.
                        if (NominalClear(p, HullClassification.Golem)) ps.Add(p);
                    }
            // Too many nodes would make Finish's pairwise line-of-sight pass large; the message
            // points at airSpacing as the control.
            if (ps.Count == 0 || ps.Count > 4000) throw new Exception("Air graph node count outside 1..4000; adjust airSpacing. Count=" + ps.Count);
            var forbidden = Forbidden(ps, true);
            // A range of 1.85 spacings reaches all 26 lattice neighbours: with s=10 the cube
            // diagonal is 17.32 and the range 18.5, while the next lattice distance, 20, is out of
            // range.
            return Finish(ps, Connect(ps, forbidden, s * 1.85f, true), new NodeFlags[ps.Count], forbidden, "Highrise air", 0);
        }

        /// <summary>
        /// Sets hull bit 1&lt;&lt;h when node i fails hull index h. Air tests indices 0 to 2 with
        /// the nominal overlap only. Ground starts at index 1, so bit 0 is never set here, and each
        /// larger hull also needs floor under rings of its radius plus 0.2.
        /// </summary>
        private static HullMask[] Forbidden(List<Vector3> ps, bool air)
        {
            var f = new HullMask[ps.Count];
            for (int i = 0; i < ps.Count; i++)
                for (int h = air ? 0 : 1; h < 3; h++)
                    if ((air ? !NominalClear(ps[i], (HullClassification)h)
                              : !Clear(ps[i], (HullClassification)h)) ||
                        (!air && !Wide(ps[i], HullDef.Find((HullClassification)h).radius + 0.2f)))
                        f[i] |= (HullMask)(1 << h);
            return f;
        }

        /// <summary>
        /// Floors each coordinate divided by size into a string key; e.g. size 5 and p=(12,-1,4)
        /// give "2,-1,0".
        /// </summary>
        private static string Cell(Vector3 p, float size)
        {
            return Mathf.FloorToInt(p.x / size) + "," +
                   Mathf.FloorToInt(p.y / size) + "," +
                   Mathf.FloorToInt(p.z / size);
        }

        /// <summary>
        /// Nodes are bucketed by cell and each node scans the 27 surrounding cells. The j&gt;i test
        /// visits every unordered pair once, and both directed links are added from that visit: a
        /// walk mask is shared by both directions, while Human jumps are tested per direction.
        /// </summary>
        private static List<NodeGraph.Link>[] Connect(List<Vector3> ps, HullMask[] forbidden, float range, bool air)
        {
            var adjacent = new List<NodeGraph.Link>[ps.Count];
            var byCell = new Dictionary<string, List<int>>();
            // Ground cells are at least sqrt(22.5), about 4.74, the distance of a pair at the jump
            // limits (4.5 horizontal, 1.5 vertical), so the 27-cell search finds every jump
            // partner even when groundLinkRange is shorter.
            float cell = air ? range : Mathf.Max(range, Mathf.Sqrt(22.5f));
            var jumpEnd = new bool[ps.Count];
            // Feet and stance results are cached per node and hull index 0 to 2 so the pair loop
            // never repeats a stance search.
            var feet = new Vector3[ps.Count, 3];
            var walkPossible = new bool[ps.Count, 3];
            for (int i = 0; i < ps.Count; i++)
            {
                adjacent[i] = new List<NodeGraph.Link>();
                string key = Cell(ps[i], cell);
                if (!byCell.TryGetValue(key, out List<int> bucket)) byCell.Add(key, bucket = new List<int>());
                bucket.Add(i);
                for (int hh = 0; hh < 3; hh++)
                {
                    Vector3 nodeFeet;
                    if (air)
                    {
                        nodeFeet = NominalFeet(ps[i]);
                        walkPossible[i, hh] = NominalClear(ps[i], (HullClassification)hh);
                    }
                    else walkPossible[i, hh] = GroundStance(ps[i], (HullClassification)hh, out nodeFeet);
                    feet[i, hh] = nodeFeet;
                }
                // jumpEnd marks nodes where Human has a supported stance and the floor ray also
                // hits. Only such nodes may start or end a jump.
                if (!air) jumpEnd[i] = walkPossible[i, 0] && Floor(ps[i]);
            }

            // Links can only be added after the first loop has filled every bucket, feet and
            // jumpEnd entry.
            for (int i = 0; i < ps.Count; i++)
            {
                Vector3 p = ps[i];
                int cx = Mathf.FloorToInt(p.x / cell), cy = Mathf.FloorToInt(p.y / cell), cz = Mathf.FloorToInt(p.z / cell);
                for (int dx = -1; dx <= 1; dx++)
                    for (int dy = -1; dy <= 1; dy++)
                        for (int dz = -1; dz <= 1; dz++)
                        {
                            if (!byCell.TryGetValue((cx + dx) + "," + (cy + dy) + "," + (cz + dz), out List<int> nearby)) continue;
                            foreach (int j in nearby)
                            {
                                // Each unordered pair is handled once, from its lower index.
                                if (j <= i) continue;
                                Vector3 delta = ps[j] - p;
                                float distance = delta.magnitude;
                                // Pairs nearer than 0.1 are treated as coincident and skipped, and
                                // pairs beyond one cell size are skipped because the 27 cells also
                                // contain farther nodes.
                                if (distance < 0.1f || distance > cell) continue;
                                float horizontal = new Vector2(delta.x, delta.z).magnitude;
                                // A walk segment must be within range and, on ground, rise at most
                                // 0.7 of its horizontal run, roughly 35 degrees.
                                bool geometry = distance <= range &&
                                    (air || Mathf.Abs(delta.y) <= horizontal * 0.7f);
                                if (geometry && !air)
                                {
                                    // Floor rays are spaced at most 0.65 along the segment; e.g. a
                                    // 2 m segment gives 4 steps and checks at one quarter, one
                                    // half and three quarters.
                                    int steps = Mathf.CeilToInt(distance / 0.65f);
                                    for (int step = 1; step < steps; step++)
                                        if (!Floor(Vector3.Lerp(p, ps[j], step / (float)steps))) { geometry = false; break; }
                                }
                                int mask = 0;
                                if (geometry)
                                {
                                    for (int hh = 0; hh < 3; hh++)
                                    {
                                        // A hull is skipped when either end forbids it or either
                                        // end has no stance for it.
                                        if ((((int)forbidden[i] | (int)forbidden[j]) & (1 << hh)) != 0) continue;
                                        if (!walkPossible[i, hh] || !walkPossible[j, hh]) continue;
                                        var hull = HullDef.Find((HullClassification)hh);
                                        // Both capsule ends are placed at node i's feet, and the
                                        // cast sweeps that capsule along the motion to node j's
                                        // feet.
                                        Vector3 from = feet[i, hh] + Vector3.up * hull.radius;
                                        Vector3 to = feet[i, hh] + Vector3.up * (hull.height - hull.radius);
                                        Vector3 motion = feet[j, hh] - feet[i, hh];
                                        float motionDistance = motion.magnitude;
                                        // Air sweeps use 92 percent of the hull radius; ground
                                        // sweeps use the full radius.
                                        float clearanceRadius = hull.radius * (air ? 0.92f : 1f);
                                        // A zero-length motion never sets a hull bit.
                                        if (motionDistance > 0.0001f &&
                                            !Physics.CapsuleCast(from, to, clearanceRadius, motion / motionDistance, motionDistance, World, QueryTriggerInteraction.Ignore))
                                            mask |= 1 << hh;
                                    }
                                }
                                int forwardMask = mask;
                                int backwardMask = mask;
                                int forwardJump = 0, backwardJump = 0;
                                // A jump is tried only when Human has no walk link, the pair is
                                // within jump limits, both ends are jumpEnd nodes and neither end
                                // forbids Human.
                                if (!air && (mask & (int)HullMask.Human) == 0 &&
                                    horizontal >= 0.1f && horizontal <= 4.5f && Mathf.Abs(delta.y) <= 1.5f &&
                                    jumpEnd[i] && jumpEnd[j] &&
                                    ((forbidden[i] | forbidden[j]) & HullMask.Human) == 0)
                                {
                                    // Human jumps are directed; each direction is checked on its own arc.
                                    if (JumpClear(feet[i, 0], feet[j, 0])) { forwardMask |= (int)HullMask.Human; forwardJump = (int)HullMask.Human; }
                                    if (JumpClear(feet[j, 0], feet[i, 0])) { backwardMask |= (int)HullMask.Human; backwardJump = (int)HullMask.Human; }
                                }
                                // Slope of the straight segment in degrees, stored as maxSlope on
                                // both directions.
                                float angle = Mathf.Abs(Mathf.Atan2(delta.y, horizontal) * Mathf.Rad2Deg);
                                // A link is stored only if some hull may use it, in the list of
                                // its source node, which lets Finish lay each node's links out
                                // contiguously.
                                if (forwardMask != 0)
                                    adjacent[i].Add(new NodeGraph.Link
                                    {
                                        nodeIndexA = new NodeGraph.NodeIndex(i),
                                        nodeIndexB = new NodeGraph.NodeIndex(j),
                                        distanceScore = distance,
                                        hullMask = forwardMask,
                                        jumpHullMask = forwardJump,
                                        minJumpHeight = forwardJump != 0 ? 3.75f : 0f,
                                        gateIndex = 0,
                                        maxSlope = angle
                                    });
                                // Mirror link from j back to i with the backward mask, stored in
                                // j's list.
                                if (backwardMask != 0)
                                    adjacent[j].Add(new NodeGraph.Link
                                    {
                                        nodeIndexA = new NodeGraph.NodeIndex(j),
                                        nodeIndexB = new NodeGraph.NodeIndex(i),
                                        distanceScore = distance,
                                        hullMask = backwardMask,
                                        jumpHullMask = backwardJump,
                                        minJumpHeight = backwardJump != 0 ? 3.75f : 0f,
                                        gateIndex = 0,
                                        maxSlope = angle
                                    });
                            }
                        }
            }
            return adjacent;
        }

        /// <summary>
        /// Later root of delta.y = vy*t - 15*t*t, a gravity of 30: t = (vy + sqrt(vy*vy -
        /// 60*delta.y)) / 30. E.g. vy 15 and delta.y 1 give sqrt(165) about 12.85 and t about 0.928
        /// s; NaN results when vy*vy &lt; 60*delta.y.
        /// </summary>
        private static float JumpTime(Vector3 delta, float launchSpeed)
        {
            return (launchSpeed + Mathf.Sqrt(launchSpeed * launchSpeed - 2f * 30f * delta.y)) / 30f;
        }

        /// <summary>
        /// Limits match the ones Connect checks before calling: 0.1 to 4.5 horizontal and at most
        /// 1.5 vertical.
        /// </summary>
        private static bool JumpClear(Vector3 from, Vector3 to)
        {
            Vector3 delta = to - from;
            float horizontal = new Vector2(delta.x, delta.z).magnitude;
            if (horizontal < 0.1f || horizontal > 4.5f || Mathf.Abs(delta.y) > 1.5f) return false;
            // Both launch speeds must be clear; e.g. for a rise of 1, speed 15 lands after about
            // 0.93 s and speed 22 after about 1.42 s, so a lower and a higher arc are both tested.
            return JumpArcClear(from, to, 15f) && JumpArcClear(from, to, 22f);
        }

        /// <summary>
        /// Horizontal position moves linearly at vx while height follows the parabola. Invalid
        /// times and horizontal speeds above 6 reject the arc; e.g. 4.5 m across with a rise of 1
        /// at vy 15 gives vx about 4.85, which passes.
        /// </summary>
        private static bool JumpArcClear(Vector3 from, Vector3 to, float vy)
        {
            Vector3 delta = to - from;
            float horizontal = new Vector2(delta.x, delta.z).magnitude;
            float time = JumpTime(delta, vy);
            float vx = horizontal / time;
            if (float.IsNaN(time) || float.IsInfinity(time) || time <= 0f || float.IsNaN(vx) || float.IsInfinity(vx) || vx > 6f) return false;

            HullDef human = HullDef.Find(HullClassification.Human);
            Vector3 offBottom = Vector3.up * human.radius, offTop = Vector3.up * (human.height - human.radius);
            // The larger of launch and landing vertical speed bounds the arc's speed, and that
            // bound sets the sample count.
            float verticalSpeed = Mathf.Max(Mathf.Abs(vy), Mathf.Abs(vy - 30f * time));
            float speed = Mathf.Sqrt(vx * vx + verticalSpeed * verticalSpeed);
            // The exact arc has no frame-rate dependence. The minimum is an
            // adaptive step over that exact path, not an off-axis envelope.
            int subsamples = Mathf.Max(2, Mathf.CeilToInt(time * speed / 0.15f));
            // Samples are spaced about 0.15 along the arc; e.g. vy 15 over 0.928 s gives vertical
            // bound 15, speed about 15.76 and 98 samples.
            Vector3 previous = from;
            for (int i = 1; i <= subsamples; i++)
            {
                float fraction = i / (float)subsamples;
                float t = fraction * time;
                Vector3 current = from + new Vector3(delta.x * fraction, vy * t - 0.5f * 30f * t * t, delta.z * fraction);
                // The last sample is snapped to the target so rounding leaves no gap at landing.
                if (i == subsamples) current = to;
                Vector3 step = current - previous;
                float stepDistance = step.magnitude;

                // Any overlap at a sample position rejects the arc.
                if (Physics.CheckCapsule(
                    current + offBottom,
                    current + offTop,
                    human.radius,
                    World,
                    QueryTriggerInteraction.Ignore))
                    return false;
                // The sweep from the previous sample catches thin geometry lying between samples.
                if (stepDistance > 0f && !float.IsNaN(stepDistance) &&
                    Physics.CapsuleCast(
                    previous + offBottom,
                    previous + offTop,
                    human.radius,
                    step / stepDistance,
                    stepDistance, World,
                    QueryTriggerInteraction.Ignore))
                    return false;
                previous = current;
            }
            return true;
        }

        /// <summary>
        /// Linear search by squared distance; ties keep the lower index and an empty list returns
        /// 0.
        /// </summary>
        private static int Nearest(List<Vector3> ps, Vector3 p)
        {
            int best = 0; float d = float.PositiveInfinity;
            for (int i = 0; i < ps.Count; i++)
            {
                float n = (ps[i] - p).sqrMagnitude;
                if (n < d) { d = n; best = i; }
            }
            return best;
        }

        /// <summary>
        /// Only adds bits, never clears them. Links whose target index is out of range are ignored
        /// when collecting the hulls a node may use.
        /// </summary>
        private static void ForbidUnlinkedHulls(HullMask[] forbidden, List<NodeGraph.Link>[] adjacent)
        {
            for (int i = 0; i < adjacent.Length; i++)
            {
                HullMask allowed = 0;
                foreach (NodeGraph.Link l in adjacent[i])
                    if (l.nodeIndexB.nodeIndex >= 0 && l.nodeIndexB.nodeIndex < adjacent.Length)
                        allowed |= (HullMask)l.hullMask;
                // A node with no outgoing links for a hull must forbid that hull.
                forbidden[i] |= (HullMask.Human | HullMask.Golem | HullMask.BeetleQueen) & ~allowed;
            }
        }

        /// <summary>
        /// A candidate bridge between nodes a&lt;b in different Human components; ca and cb are the
        /// smaller and larger component ids, so both orders of a pair share one key.
        /// </summary>
        private sealed class Boundary
        {
            internal int a, b, ca, cb;
            internal float distance;
        }

        /// <summary>
        /// Throws unless the floor point has a Human stance and a Human-allowed node within 3 m; on
        /// success it only logs.
        /// </summary>
        private static void RequireSectionAnchor(
            string name,
            Vector3 floorPoint,
            List<Vector3> ps,
            HullMask[] forbidden)
        {
            if (!GroundStance(
                    floorPoint + Vector3.up * 0.13f,
                    HullClassification.Human,
                    out Vector3 physicalFeet))
                throw new Exception("Required " + name +
                    " lacks exact supported full-Human stance/head clearance: " +
                    Position(floorPoint));

            // bestIndex stays -1 when every node forbids Human, which the check below turns into
            // an exception.
            int bestIndex = -1;
            float best = float.PositiveInfinity;
            for (int i = 0; i < ps.Count; i++)
            {
                if ((forbidden[i] & HullMask.Human) != 0) continue;
                float d = (ps[i] - floorPoint).sqrMagnitude;
                if (d < best)
                {
                    best = d;
                    bestIndex = i;
                }
            }
            // 9 is the squared 3 m limit.
            if (bestIndex < 0 || best > 9f)
                throw new Exception("Required " + name +
                    " has no Human-allowed navigation node within 3m: " + Position(floorPoint));

            Plugin.Log.LogInfo("HIGHRISE supported section anchor=" + name +
                " requestedFloor=" + Position(floorPoint) +
                " physicalFeet=" + Position(physicalFeet) +
                " HumanAllowedNode=" + bestIndex +
                " distance=" + Number(Mathf.Sqrt(best)));
        }

        /// Shared 0.5m column probe for the initial semantic micro-grids and
        /// the later component-boundary loop. Support points use the exact
        /// floor-contact formula. Deduplication occurs before any raycast, and
        /// returned columns are limited to walkable slope surfaces.
        private static void ProbeFineColumn(
            float x, float z, float low, float high,
            Bounds bounds, float maxGround, HighriseLayout layout,
            Action<Vector3> add, HashSet<string> sampled, ref int probes,
            System.Text.StringBuilder support)
        {
            // Normalize to the exact 0.5m lattice.
            x = Mathf.Round(x * 2f) * 0.5f;
            // Both coordinates snap to half metres; e.g. x=3.3 gives round(6.6)=7 and 3.5, while
            // 3.2 gives 3.0.
            z = Mathf.Round(z * 2f) * 0.5f;
            // The requested vertical range is clamped to 0.2 below the bounds and 1 above the
            // height cap.
            low = Mathf.Max(low, bounds.min.y - 0.2f);
            high = Mathf.Min(high, maxGround + 1f);
            if (x < bounds.min.x || x > bounds.max.x ||
                z < bounds.min.z || z > bounds.max.z || high <= low) return;

            // The key includes the vertical range in half-metre units, so a column already cast
            // with the same range returns before any raycast, while a different range casts it
            // again.
            string column = Mathf.RoundToInt(x * 2f) + "," +
                            Mathf.RoundToInt(z * 2f) + "," +
                            Mathf.FloorToInt(low * 2f) + "," +
                            Mathf.CeilToInt(high * 2f);
            if (!sampled.Add(column)) return;
            probes++;

            // Repeatedly ray through all intersected walkable floors: never
            // teleport the probe through an empty gap between ledges.
            float y = high;
            // At most 32 casts per column, each starting 0.2 below the highest hit of the previous
            // one.
            for (int guard = 0; y > low && guard++ < 32;)
            {
                RaycastHit[] hits = Physics.RaycastAll(new Vector3(x, y, z), Vector3.down, y - low, World, QueryTriggerInteraction.Ignore);
                if (hits.Length == 0) break;
                float lowestHit = float.NegativeInfinity;
                foreach (RaycastHit h in hits)
                {
                    // Holds the greatest hit height of this cast, as in the coarse scan.
                    lowestHit = Mathf.Max(lowestHit, h.point.y);
                    if (support != null)
                        support.Append(Number(x)).Append(',').Append(Number(z)).Append(',')
                            .Append(Number(h.point.x)).Append(',').Append(Number(h.point.y)).Append(',').Append(Number(h.point.z)).Append(',')
                            .Append(Number(h.normal.x)).Append(',').Append(Number(h.normal.y)).Append(',').Append(Number(h.normal.z)).Append(',')
                            .Append(h.normal.y >= layout.floorSlopeLimit ? 1 : 0).Append(',')
                            .Append(Csv(h.collider.name)).Append('\n');
                    // Same walkable test and 0.13 lift as the coarse grid; add still applies
                    // bounds, stance and deduplication.
                    if (h.normal.y >= layout.floorSlopeLimit) add(h.point + Vector3.up * 0.13f);
                }

                // If no walkable floor intersects y, skip only the remaining non-intersected part of this empty gap.
                y = lowestHit >= y - 0.01f ? y - 0.25f : lowestHit - 0.2f;
            }
        }

        /// All required landmarks, and at least one teleporter radius, must be
        /// inside the spawn's strongly connected Human graph component.
        private static bool GroundGoalsReached(HighriseLayout layout, List<Vector3> ps, int[] components, int spawnComponent)
        {
            // Each landmark needs a spawn-component node within 6 m (36 squared); one failure
            // returns false.
            if (layout.landmarks != null) foreach (HighriseLandmark l in layout.landmarks)
                {
                    float best = float.PositiveInfinity; Vector3 anchor = HighriseLayout.V(l.p);
                    for (int i = 0; i < ps.Count; i++) if (components[i] == spawnComponent) best = Mathf.Min(best, (ps[i] - anchor).sqrMagnitude);
                    if (best > 36f) return false;
                }
            // Any single teleporter with a qualifying spawn-component node is enough; with no
            // teleporters the result is false.
            foreach (float[] t in layout.teleporters)
            {
                Vector3 anchor = HighriseLayout.V(t);
                for (int i = 0; i < ps.Count; i++)
                    if (components[i] == spawnComponent &&
                        (ps[i] - anchor).sqrMagnitude < 25f && Wide(ps[i], 3.5f) && Clear(ps[i], HullClassification.Golem))
                        return true;
            }
            return false;
        }

        /// Probe 0.5m columns along and beside node pairs that cross the
        /// boundary of the spawn's Human strong component, deduplicated by
        /// pair midpoint. Valid contacts from all RaycastAll hits in every
        /// column are added.
        private static int RefineBoundaries(
            List<Vector3> ps,
            int[] components,
            int spawnComponent,
            HighriseLayout layout,
            Bounds bounds,
            float maxGround,
            Action<Vector3> add,
            HashSet<string> sampled,
            HashSet<string> attempted,
            ref int probes,
            int pass,
            System.Text.StringBuilder diagnostic,
            System.Text.StringBuilder support)
        {
            // Fixed here so nodes appended by add during this pass are not scanned for boundaries
            // until the next pass.
            int sourceCount = ps.Count;
            // Cell size is the link range plus the grid spacing, and pairs up to that distance
            // count as candidate bridges.
            float cell = layout.groundLinkRange + layout.groundSpacing;
            var byCell = new Dictionary<string, List<int>>();
            for (int i = 0; i < sourceCount; i++)
            {
                string key = Cell(ps[i], cell);
                if (!byCell.TryGetValue(key, out List<int> bucket)) byCell.Add(key, bucket = new List<int>());
                bucket.Add(i);
            }

            var boundaries = new List<Boundary>();
            for (int i = 0; i < sourceCount; i++)
            {
                Vector3 p = ps[i];
                int cx = Mathf.FloorToInt(p.x / cell), cy = Mathf.FloorToInt(p.y / cell), cz = Mathf.FloorToInt(p.z / cell);
                for (int dx = -1; dx <= 1; dx++)
                    for (int dy = -1; dy <= 1; dy++)
                        for (int dz = -1; dz <= 1; dz++)
                        {
                            if (!byCell.TryGetValue((cx + dx) + "," + (cy + dy) + "," + (cz + dz), out List<int> nearby)) continue;
                            foreach (int j in nearby)
                            {
                                // Keeps only pairs in different components where at least one node
                                // lies in the spawn's component.
                                if (j <= i || components[i] == components[j] ||
                                    (components[i] != spawnComponent && components[j] != spawnComponent)) continue;
                                Vector3 delta = ps[j] - p;
                                float horizontal = new Vector2(delta.x, delta.z).magnitude;
                                // Same 0.7 rise-over-run limit as a Connect walk link.
                                if (Mathf.Abs(delta.y) > horizontal * 0.7f) continue;
                                float d = delta.magnitude;
                                if (d > cell) continue;
                                boundaries.Add(new Boundary
                                {
                                    a = i,
                                    b = j,
                                    ca = Mathf.Min(components[i], components[j]),
                                    cb = Mathf.Max(components[i], components[j]),
                                    distance = d
                                });
                            }
                        }
            }

            // Sorted by distance, then by indices, so seed choice is the same on every run.
            boundaries.Sort((a, b) =>
            {
                int result = a.distance.CompareTo(b.distance);
                if (result != 0) return result;
                result = a.a.CompareTo(b.a);
                return result != 0 ? result : a.b.CompareTo(b.b);
            });

            /* Endpoint midpoints are stably deduplicated; at most two distinct
               accepted seeds are kept for each component pair. 0.5m spacing
               comes from ProbeFineColumn. */
            var seedsByPair = new Dictionary<string, List<Vector3>>();
            // Counts accepted seeds; the loop stops adding seeds for a pair once it has two.
            int appended = 0;
            foreach (Boundary boundary in boundaries)
            {
                Vector3 first = ps[boundary.a], second = ps[boundary.b];
                Vector3 midpoint = (first + second) * 0.5f;
                string pointKey = Mathf.RoundToInt(midpoint.x * 2f) + "," +
                    Mathf.RoundToInt(midpoint.y * 2f) + "," +
                    Mathf.RoundToInt(midpoint.z * 2f);
                // The midpoint key quantizes to half metres and is checked against seeds accepted
                // in earlier passes.
                if (attempted.Contains(pointKey)) continue;
                string pairKey = boundary.ca + "," + boundary.cb;
                if (!seedsByPair.TryGetValue(pairKey, out List<Vector3> pairSeeds))
                    seedsByPair.Add(pairKey, pairSeeds = new List<Vector3>());
                // seedsByPair is rebuilt each call, so the two-seed limit applies per component
                // pair per pass.
                if (pairSeeds.Count >= 2) continue;
                bool duplicateVicinity = false;
                foreach (Vector3 previous in pairSeeds)
                    if ((midpoint - previous).sqrMagnitude < 6.25f) { duplicateVicinity = true; break; }
                // Seeds of the same pair must be at least 2.5 m apart (6.25 is 2.5 squared).
                if (duplicateVicinity) continue;
                pairSeeds.Add(midpoint);
                // The key is recorded only for accepted seeds, so rejected midpoints may be tried
                // in a later pass.
                attempted.Add(pointKey);
                appended++;
                diagnostic.Append(pass).Append(',').Append(boundary.ca).Append(',').Append(boundary.cb).Append(',')
                    .Append(boundary.a).Append(',').Append(boundary.b).Append(',')
                    .Append(Number(first.x)).Append(',').Append(Number(first.y)).Append(',').Append(Number(first.z)).Append(',')
                    .Append(Number(second.x)).Append(',').Append(Number(second.y)).Append(',').Append(Number(second.z)).Append(',')
                    .Append(Number(boundary.distance)).Append('\n');

                Vector3 delta = second - first;
                float horizontal = new Vector2(delta.x, delta.z).magnitude;
                // Horizontal unit vector perpendicular to the pair; a purely vertical pair uses
                // the x axis.
                Vector3 side = horizontal > 0.01f
                    ? new Vector3(-delta.z / horizontal, 0f, delta.x / horizontal)
                    : Vector3.right;
                // One step per 0.5 m of horizontal run, at least one; e.g. 2 m gives 4 steps.
                int steps = Mathf.Max(1, Mathf.CeilToInt(horizontal / 0.5f));
                // Runs from one step before the first node to one step past the second; with 4
                // steps that is 7 positions times 5 lateral offsets, 35 columns.
                for (int step = -1; step <= steps + 1; step++)
                {
                    Vector3 line = Vector3.LerpUnclamped(first, second, step / (float)steps);
                    for (int lateral = -2; lateral <= 2; lateral++)
                    {
                        // Lateral offsets -1, -0.5, 0, 0.5 and 1 m from the line; each column
                        // spans 1 below the lower node to 1 above the higher.
                        Vector3 probe = line + side * (lateral * 0.5f);
                        ProbeFineColumn(
                            probe.x, probe.z,
                            Mathf.Min(first.y, second.y) - 1f,
                            Mathf.Max(first.y, second.y) + 1f,
                            bounds, maxGround, layout, add,
                            sampled, ref probes, support);
                    }
                }
            }
            // Count accepted boundary seeds, not nearby support columns.
            return appended;
        }

        /// <summary>
        /// Round-trip format with invariant culture, so logs and CSV files use a dot decimal
        /// separator.
        /// </summary>
        private static string Number(float value)
        {
            return value.ToString("R", CultureInfo.InvariantCulture);
        }

        private static string Position(Vector3 p)
        {
            return "(" + Number(p.x) + "," + Number(p.y) + "," + Number(p.z) + ")";
        }

        /// <summary>
        /// Recomputes Human strong component ids from a graph's flat node and link arrays, by
        /// regrouping links per source node and running HumanComponents.
        /// </summary>
        internal static int[] ReconstructSections(
            NodeGraph.Node[] nodes,
            NodeGraph.Link[] links,
            out int components)
        {
            if (nodes == null || links == null)
                throw new ArgumentException("Native graph nodes and links are required to reconstruct physical Human sections.");

            // Despite its name, this groups each link under its source index nodeIndexA, the
            // layout HumanComponents expects.
            var reverse = new List<NodeGraph.Link>[nodes.Length];
            for (int i = 0; i < reverse.Length; i++) reverse[i] = new List<NodeGraph.Link>();
            foreach (NodeGraph.Link l in links)
            {
                int a = l.nodeIndexA.nodeIndex, b = l.nodeIndexB.nodeIndex;
                // Any endpoint outside the node array throws rather than being skipped.
                if (a < 0 || a >= nodes.Length || b < 0 || b >= nodes.Length)
                    throw new ArgumentException("Native section link endpoint is outside the graph.");
                reverse[a].Add(l);
            }
            int[] sections = HumanComponents(reverse, out int[] sizes);
            components = sizes.Length;
            return sections;
        }

        /// <summary>
        /// Wraps the value in quotes, doubles embedded quotes and turns CR and LF into spaces so
        /// each value stays on one CSV row.
        /// </summary>
        private static string Csv(string value)
        {
            return "\"" + value.Replace("\"", "\"\"").Replace("\r", " ").Replace("\n", " ") + "\"";
        }

        /// Exact integer section IDs reconstructed from physical Human moves.
        private static int[] HumanComponents(List<NodeGraph.Link>[] adjacent, out int[] sizes)
        {
            // Two-pass strongly connected component search (Kosaraju's method) over links carrying
            // the Human bit: an iterative depth-first pass records finish order, then a pass on
            // the reversed links in reverse finish order labels each component.
            int n = adjacent.Length;
            var reverse = new List<int>[n];
            for (int i = 0; i < n; i++) reverse[i] = new List<int>();
            // reverse[b] lists every i with a Human link from i to b.
            for (int i = 0; i < n; i++)
                foreach (NodeGraph.Link l in adjacent[i])
                    if ((l.hullMask & (int)HullMask.Human) != 0) reverse[l.nodeIndexB.nodeIndex].Add(i);

            var visited = new bool[n];
            // next[v] is v's cursor into its link list, so the depth-first search resumes where it
            // left off without recursion.
            var next = new int[n];
            var finished = new List<int>();
            var stack = new Stack<int>();
            for (int start = 0; start < n; start++)
            {
                if (visited[start]) continue;
                visited[start] = true;
                stack.Push(start);
                while (stack.Count > 0)
                {
                    int current = stack.Peek();
                    bool descended = false;
                    while (next[current] < adjacent[current].Count)
                    {
                        NodeGraph.Link l = adjacent[current][next[current]++];
                        int other = l.nodeIndexB.nodeIndex;
                        if ((l.hullMask & (int)HullMask.Human) != 0 && !visited[other])
                        {
                            visited[other] = true;
                            stack.Push(other);
                            descended = true;
                            break;
                        }
                    }
                    // A node is finished once no unvisited Human neighbour remains, and finish
                    // order drives the second pass.
                    if (!descended)
                    {
                        stack.Pop();
                        finished.Add(current);
                    }
                }
            }

            var ids = new int[n];
            for (int i = 0; i < n; i++) ids[i] = -1;
            var componentSizes = new List<int>();
            // Taking nodes from latest to earliest finish means each new search on the reversed
            // links reaches exactly one component.
            for (int f = finished.Count - 1; f >= 0; f--)
            {
                int start = finished[f];
                if (ids[start] >= 0) continue;
                int id = componentSizes.Count, size = 0;
                stack.Push(start);
                ids[start] = id;
                while (stack.Count > 0)
                {
                    int current = stack.Pop();
                    size++;
                    foreach (int other in reverse[current])
                        if (ids[other] < 0)
                        {
                            ids[other] = id;
                            stack.Push(other);
                        }
                }
                // Ids are assigned from 0 in discovery order, and sizes[id] counts that
                // component's nodes.
                componentSizes.Add(size);
            }
            sizes = componentSizes.ToArray();
            return ids;
        }

        /// <summary>
        /// Logs node, link and component statistics plus nearest-node details for spawn,
        /// teleporters and landmarks; the per-node CSV and jump link dump are written only in
        /// testing mode.
        /// </summary>
        private static void DiagnoseGround(HighriseLayout layout, List<Vector3> ps, List<NodeGraph.Link>[] adjacent,
            HullMask[] forbidden, bool[] retained, int[] components, int[] sizes, int start)
        {
            int retainedCount = 0;
            foreach (bool r in retained) if (r) retainedCount++;
            var ordered = new List<int>();
            for (int i = 0; i < sizes.Length; i++) ordered.Add(i);
            // Component ids sorted by descending size; the log lists at most the 12 largest.
            ordered.Sort((a, b) => sizes[b].CompareTo(sizes[a]));
            var largest = new System.Text.StringBuilder();
            for (int i = 0; i < Mathf.Min(ordered.Count, 12); i++)
            {
                if (i > 0) largest.Append(";");
                largest.Append(ordered[i]).Append(":").Append(sizes[ordered[i]]);
            }
            int walkLinks = 0, directedJumpLinks = 0;
            // Human links with the jump bit count as directed jumps, every other Human link as a
            // walk link.
            foreach (List<NodeGraph.Link> links in adjacent) foreach (NodeGraph.Link l in links) if ((l.hullMask & (int)HullMask.Human) != 0)
                {
                    if ((l.jumpHullMask & (int)HullMask.Human) != 0) directedJumpLinks++; else walkLinks++;
                }
            Plugin.Log.LogInfo("HIGHRISE ground before connected filter nodes=" + ps.Count + " humanStrongComponents=" + sizes.Length +
                " humanWalkLinks=" + walkLinks + " directedHumanJumpLinks=" + directedJumpLinks +
                " spawnNode=" + start + " spawnComponent=" + components[start] +
                " retained=" + retainedCount + " excluded=" + (ps.Count - retainedCount) + " largestComponents(id:count)=" + largest);
            DiagnoseAnchor("spawn", HighriseLayout.V(layout.spawn), ps, retained, components, sizes);
            for (int i = 0; i < layout.teleporters.Length; i++) DiagnoseAnchor("teleporter " + i, HighriseLayout.V(layout.teleporters[i]), ps, retained, components, sizes);
            if (layout.landmarks != null) foreach (HighriseLandmark l in layout.landmarks) DiagnoseAnchor("landmark " + l.name, HighriseLayout.V(l.p), ps, retained, components, sizes);
            if (!Plugin.Testing) return;
            try
            {
                var builder = new System.Text.StringBuilder("index,x,y,z,humanComponent,componentNodes,retained,forbiddenHulls,humanLinks,allLinks,humanWalkLinks,humanJumpLinks,humanGrounded,humanPhysicalFeetY,humanFeetAboveNodeFloor\n");
                for (int i = 0; i < ps.Count; i++)
                {
                    int humanLinks = 0, jumpLinks = 0;
                    foreach (NodeGraph.Link l in adjacent[i])
                        if ((l.hullMask & (int)HullMask.Human) != 0)
                        {
                            humanLinks++;
                            if ((l.jumpHullMask & (int)HullMask.Human) != 0) jumpLinks++;
                        }
                    // Repeats the stance search to report where Human feet actually settle at each
                    // node.
                    bool humanGrounded = GroundStance(ps[i], HullClassification.Human, out Vector3 humanFeet);
                    builder.Append(i).Append(',').Append(Number(ps[i].x)).Append(',').Append(Number(ps[i].y)).Append(',').Append(Number(ps[i].z)).Append(',')
                        .Append(components[i]).Append(',').Append(sizes[components[i]]).Append(',').Append(retained[i] ? 1 : 0).Append(',').Append((int)forbidden[i]).Append(',')
                        .Append(humanLinks).Append(',').Append(adjacent[i].Count).Append(',').Append(humanLinks - jumpLinks).Append(',')
                        .Append(jumpLinks).Append(',').Append(humanGrounded ? 1 : 0).Append(',').Append(Number(humanFeet.y)).Append(',')
                        .Append(Number(humanFeet.y - (ps[i].y - 0.13f))).Append('\n');
                }
                // Runs inside the try, so a failed write here also skips the node CSV and is
                // logged as a warning.
                DumpJumpLinks(ps, adjacent, "Highrise-ground-all-jump-links.csv");
                string path = Path.Combine(Plugin.Folder, "Highrise-ground-all-nodes.csv");
                File.WriteAllText(path, builder.ToString());
                Plugin.Log.LogInfo("HIGHRISE ground prefilter diagnostic=" + path);
            }
            catch (Exception ex) { Plugin.Log.LogWarning("HIGHRISE ground diagnostic write failed: " + ex.Message); }
        }

        /// <summary>
        /// Reports the nearest node overall and the nearest retained node; with none retained the
        /// index is -1 and the distance prints as infinity.
        /// </summary>
        private static void DiagnoseAnchor(string name, Vector3 p, List<Vector3> ps, bool[] retained, int[] components, int[] sizes)
        {
            int nearest = Nearest(ps, p);
            int retainedNearest = -1;
            float retainedBest = float.PositiveInfinity;
            for (int i = 0; i < ps.Count; i++) if (retained[i])
                {
                    float d = (ps[i] - p).sqrMagnitude;
                    if (d < retainedBest) { retainedBest = d; retainedNearest = i; }
                }
            Plugin.Log.LogInfo("HIGHRISE ground anchor=" + name + " requested=" + Position(p) +
                " nearestNode=" + nearest + " position=" + Position(ps[nearest]) +
                " distance=" + Number(Vector3.Distance(p, ps[nearest])) +
                " humanComponent=" + components[nearest] + " componentNodes=" + sizes[components[nearest]] +
                " retained=" + retained[nearest] + " nearestRetainedNode=" + retainedNearest +
                " nearestRetainedPosition=" + (retainedNearest >= 0 ? Position(ps[retainedNearest]) : "none") +
                " nearestRetainedDistance=" + Number(Mathf.Sqrt(retainedBest)));
        }

        /// <summary>
        /// Mirrors NearbyFloor's three tests and returns a reason for the first one that fails, or
        /// null when the floor passes.
        /// </summary>
        private static string FloorFailure(Vector3 p)
        {
            if (!Physics.Raycast(p + Vector3.up * 0.8f, Vector3.down, out RaycastHit h, 1.6f,
                World, QueryTriggerInteraction.Ignore)) return "no floor at " + Position(p);
            if (h.normal.y <= 0.65f) return "floor slope normalY=" + Number(h.normal.y) + " at " + Position(p) + " collider=" + h.collider.name;
            float offset = Mathf.Abs(h.point.y - (p.y - 0.13f));
            if (offset >= 0.65f) return "floor height offset=" + Number(offset) + " hit=" + Position(h.point) + " expected=" + Position(p) + " collider=" + h.collider.name;
            return null;
        }

        /// <summary>
        /// Mirrors Wide's ring order and returns the first failing sample with its ring, direction
        /// and radius, or null.
        /// </summary>
        private static string WideFailure(Vector3 p, float radius)
        {
            string center = FloorFailure(p);
            if (center != null) return "center: " + center;
            for (int ring = 1; ring <= 2; ring++)
                for (int i = 0; i < 8; i++)
                {
                    float a = i * Mathf.PI * 0.25f;
                    var d = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                    string failure = FloorFailure(p + d * (radius * ring * 0.5f));
                    if (failure != null) return "ring=" + ring + " direction=" + i + " radius=" + Number(radius * ring * 0.5f) + ": " + failure;
                }
            return null;
        }

        /// <summary>
        /// Mirrors Clear: with a nearby floor the stance search decides; otherwise the nominal
        /// overlap is rerun with an allocating query so the overlapping colliders can be named.
        /// </summary>
        private static string ClearanceFailure(Vector3 p, HullClassification classification)
        {
            if (NearbyFloor(p, out RaycastHit floor))
            {
                return GroundStance(p, floor, classification, out _)
                    ? null
                    : "no supported full " + classification + " stance at floor=" + Position(floor.point) +
                        " floorNormal=" + Position(floor.normal) + " floorCollider=" + floor.collider.name +
                        " testedOffsets=.02.. .24 step=.02; required clear overlap, downward capsule support within offset+.025 and normalY>=cos70, then supported skin=.02 recheck";
            }
            HullDef h = HullDef.Find(classification);
            // Capsule ends 0.11 lower match NominalFeet.
            Vector3 bottom = p + Vector3.up * (h.radius - 0.11f);
            Vector3 top = p + Vector3.up * (h.height - h.radius - 0.11f);
            Collider[] overlaps = Physics.OverlapCapsule(bottom, top, h.radius, World, QueryTriggerInteraction.Ignore);
            if (overlaps.Length == 0) return null;
            var result = new System.Text.StringBuilder("hull=").Append(classification)
                .Append(" radius=").Append(Number(h.radius)).Append(" height=").Append(Number(h.height))
                .Append(" overlaps=").Append(overlaps.Length);
            // At most four overlapping colliders are described, with their bounds' centre and
            // size.
            for (int i = 0; i < Mathf.Min(overlaps.Length, 4); i++)
                result.Append("; ").Append(overlaps[i].name).Append(" center=").Append(Position(overlaps[i].bounds.center))
                    .Append(" size=").Append(Position(overlaps[i].bounds.size));
            return result.ToString();
        }

        /// <summary>
        /// For each teleporter, counts nodes within 5 m by retained, wide and Golem-clear, and
        /// writes one CSV row per such node plus its nearest node.
        /// </summary>
        private static void DiagnoseTeleporters(HighriseLayout layout, List<Vector3> ps,
            bool[] retained, int[] components)
        {
            var csv = new System.Text.StringBuilder("candidate,node,x,y,z,distance,humanComponent,retained,wide3_5,golemClear,wideRejection,clearanceRejection\n");
            for (int c = 0; c < layout.teleporters.Length; c++)
            {
                Vector3 anchor = HighriseLayout.V(layout.teleporters[c]);
                int near5 = 0, near5Retained = 0, near5Wide = 0, near5Clear = 0, near5Both = 0;
                int nearestNode = Nearest(ps, anchor);
                for (int i = 0; i < ps.Count; i++)
                {
                    float distance = Vector3.Distance(ps[i], anchor);
                    bool near = distance < 5f;
                    // The nearest node is reported even when it lies farther than 5 m.
                    if (!near && i != nearestNode) continue;
                    string wideFailure = WideFailure(ps[i], 3.5f);
                    string clearanceFailure = ClearanceFailure(ps[i], HullClassification.Golem);
                    if (near)
                    {
                        near5++;
                        if (retained[i])
                        {
                            near5Retained++;
                            if (wideFailure == null) near5Wide++;
                            if (clearanceFailure == null) near5Clear++;
                            if (wideFailure == null && clearanceFailure == null) near5Both++;
                        }
                    }
                    csv.Append(c).Append(',').Append(i).Append(',')
                        .Append(Number(ps[i].x)).Append(',').Append(Number(ps[i].y)).Append(',').Append(Number(ps[i].z)).Append(',')
                        .Append(Number(distance)).Append(',').Append(components[i]).Append(',').Append(retained[i] ? 1 : 0).Append(',')
                        .Append(wideFailure == null ? 1 : 0).Append(',').Append(clearanceFailure == null ? 1 : 0).Append(',')
                        .Append(Csv(wideFailure ?? "")).Append(',').Append(Csv(clearanceFailure ?? "")).Append('\n');
                }
                Plugin.Log.LogWarning("HIGHRISE teleporter rejected candidate=" + c + " anchor=" + Position(anchor) +
                    " nodesWithin5m=" + near5 + " connectedWithin5m=" + near5Retained +
                    " connectedWide3_5=" + near5Wide + " connectedGolemClear=" + near5Clear +
                    " connectedBoth=" + near5Both +
                    " nearestNode=" + nearestNode + " nearestDistance=" + Number(Vector3.Distance(ps[nearestNode], anchor)) +
                    " anchorWideRejection=" + (WideFailure(anchor, 3.5f) ?? "none") +
                    " anchorClearanceRejection=" + (ClearanceFailure(anchor, HullClassification.Golem) ?? "none"));
            }
            try
            {
                string path = Path.Combine(Plugin.Folder, "Highrise-teleporter-rejections.csv");
                File.WriteAllText(path, csv.ToString());
                Plugin.Log.LogWarning("HIGHRISE teleporter rejection diagnostic=" + path);
            }
            catch (Exception ex) { Plugin.Log.LogWarning("HIGHRISE teleporter diagnostic write failed: " + ex.Message); }
        }

        /// <summary>
        /// Finish: forbids hulls that have no outgoing link, computes sections and line of sight,
        /// lays out nodes and links in graph order, then hands the arrays to the graph and calls
        /// its Awake.
        /// </summary>
        private static Result Finish(List<Vector3> ps, List<NodeGraph.Link>[] adjacent, NodeFlags[] flags, HullMask[] forbidden, string name, int excluded, bool gateSections = false)
        {
            ForbidUnlinkedHulls(forbidden, adjacent);
            int[] sections = HumanComponents(adjacent, out int[] sectionSizes);
            int components = sectionSizes.Length;
            // Pair count includes self pairs, n(n+1)/2, computed in long; e.g. 5000 nodes give
            // 12,502,500 pairs.
            Plugin.Log.LogInfo("HIGHRISE navigation visibility begin graph=" + name + " nodes=" + ps.Count + " pairs=" + ((long)ps.Count * (ps.Count + 1) / 2L));
            NodeGraph g = ScriptableObject.CreateInstance<NodeGraph>();
            g.name = name;
            var nodes = new NodeGraph.Node[ps.Count];
            var links = new List<NodeGraph.Link>();
            var visibility = new SerializableBitArray[ps.Count];
            // One bit array per node with a bit per node.
            for (int i = 0; i < ps.Count; i++) visibility[i] = new SerializableBitArray(ps.Count);
            // Symmetric line of sight from one meter above each node; every
            // node sees itself.
            for (int i = 0; i < ps.Count; i++)
                for (int j = i; j < ps.Count; j++)
                {
                    // Linecasts between points 1 above each node fill both bits of a pair at once.
                    bool sees = i == j || !Physics.Linecast(ps[i] + Vector3.up, ps[j] + Vector3.up, World, QueryTriggerInteraction.Ignore);
                    visibility[i][j] = sees;
                    visibility[j][i] = sees;
                }
            for (int i = 0; i < ps.Count; i++)
            {
                // Links are appended in node order, so each node's range starts at the running
                // count and spans its own list.
                nodes[i] = new NodeGraph.Node
                {
                    position = ps[i], linkListIndex = new NodeGraph.LinkListIndex { index = links.Count, size = (uint)adjacent[i].Count },
                    forbiddenHulls = forbidden[i], lineOfSightMask = visibility[i], flags = flags[i], gateIndex = 0
                };
                links.AddRange(adjacent[i]);
            }
            if (gateSections)
            {
                // Three gate names with the two section constants at indices 1 and 2; all 256 gate
                // flags start open.
                var names = new List<string> { "", SelectedSectionGate, OtherSectionGate };
                var open = new bool[256];
                for (int gate = 0; gate < open.Length; gate++) open[gate] = true;
                // Gate data is set before nodes and links, and Awake is called only after all
                // fields are in place.
                Native.Set(g, "gateNames", names);
                Native.Set(g, "openGates", open);
            }
            Native.Set(g, "nodes", nodes);
            Native.Set(g, "links", links.ToArray());
            Native.Call(g, "Awake");

            int jumps = 0;
            foreach (NodeGraph.Link l in links) if ((l.jumpHullMask & (int)HullMask.Human) != 0) jumps++;
            Plugin.Log.LogInfo("HIGHRISE navigation graph=" + name + " humanStrongComponents=" + components + " directedHumanJumpLinks=" + jumps + " exactIntegerSectionIds=True" + " temporarySectionPlacementGates=" + (gateSections ? 2 : 0) + " normalNodeGatesOpen=True");
            // The filtered ground graph's jump links go to a separate file from the pre-filter
            // dump.
            if (Plugin.Testing && name == "Highrise ground") DumpJumpLinks(ps, adjacent, "Highrise-ground-jump-links.csv");
            if (Plugin.Testing)
            {
                var b = new System.Text.StringBuilder("index,x,y,z,flags,forbiddenHulls,humanSection,nodeGateIndex\n");
                // Per-node CSV with invariant-culture coordinates, flags, forbidden bits, section
                // id and node gate index.
                for (int i = 0; i < ps.Count; i++) b.AppendLine(i + "," + ps[i].x.ToString(CultureInfo.InvariantCulture) + "," + ps[i].y.ToString(CultureInfo.InvariantCulture) + "," + ps[i].z.ToString(CultureInfo.InvariantCulture) + "," + ((int)flags[i]) + "," + ((int)forbidden[i]) + "," + sections[i] + "," + nodes[i].gateIndex);
                File.WriteAllText(Path.Combine(Plugin.Folder, name.Replace(' ', '-') + "-nodes.csv"), b.ToString());
            }
            return new Result { graph = g, positions = ps, flags = flags, forbidden = forbidden, sectionIds = sections, links = links.Count, jumpLinks = jumps, excluded = excluded, components = components };
        }

        /// <summary>
        /// Writes one row per Human jump link with both physical feet heights and the flight time
        /// and horizontal speed for launch speeds 15 and 22.
        /// </summary>
        private static void DumpJumpLinks(List<Vector3> ps, List<NodeGraph.Link>[] adjacent, string filename)
        {
            var b = new System.Text.StringBuilder("from,to,fromX,fromY,fromZ,toX,toY,toZ,hullMask,jumpHullMask,minJumpHeightEnableOnly,full15Seconds,full15HorizontalSpeed,full15Apex,full22Seconds,full22HorizontalSpeed,full22Apex,fromPhysicalFeetY,toPhysicalFeetY\n");
            var feet = new Vector3[ps.Count];
            // Nodes with no Human stance fall back to nominal feet, so every row has a height.
            for (int i = 0; i < ps.Count; i++) if (!GroundStance(ps[i], HullClassification.Human, out feet[i])) feet[i] = NominalFeet(ps[i]);
            for (int i = 0; i < ps.Count; i++) foreach (NodeGraph.Link l in adjacent[i])
                    if ((l.jumpHullMask & (int)HullMask.Human) != 0)
                    {
                        int target = l.nodeIndexB.nodeIndex;
                        Vector3 delta = feet[target] - feet[i];
                        float horizontal = new Vector2(delta.x, delta.z).magnitude;
                        // Times use the same formula as JumpArcClear; the 22 apex column is
                        // 22*22/60, about 8.07, and 3.75 is written as the 15 apex column.
                        float t15 = JumpTime(delta, 15f), t22 = JumpTime(delta, 22f);
                        b.Append(i).Append(',').Append(target).Append(',')
                            .Append(Number(ps[i].x)).Append(',').Append(Number(ps[i].y)).Append(',').Append(Number(ps[i].z)).Append(',')
                            .Append(Number(ps[target].x)).Append(',').Append(Number(ps[target].y)).Append(',').Append(Number(ps[target].z)).Append(',')
                            .Append(l.hullMask).Append(',').Append(l.jumpHullMask).Append(',').Append(Number(l.minJumpHeight)).Append(',')
                            .Append(Number(t15)).Append(',').Append(Number(horizontal / t15)).Append(",3.75,")
                            .Append(Number(t22)).Append(',').Append(Number(horizontal / t22)).Append(',')
                            .Append(Number(22f * 22f / 60f)).Append(',')
                            .Append(Number(feet[i].y)).Append(',').Append(Number(feet[target].y)).Append('\n');
                    }
            File.WriteAllText(Path.Combine(Plugin.Folder, filename), b.ToString());
        }
    }
}
