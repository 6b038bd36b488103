/*
 * Builds the stage systems for an imported Highrise scene. Create adds this component to the
 * scene. Build then checks the JSON layout, moves the geometry's solid colliders to the world
 * layer and measures bounds. It loads or builds the ground and air node graphs, adds fall zones
 * and, unless a test leaves them out, the scene info, spawn points and directors. While the
 * monster pool is cloned, the Vagrant is fitted to the air graph and the Titan and Beetle Queen to
 * the ground graph: the BeetleQueen hull bit is stripped from nodes and links their real capsules
 * cannot use, and TeleporterOK is cleared where no boss could fight. Graph arrays are read by
 * reflection, edited in place and written back, while the mirrored forbidden and flag arrays in
 * GroundResult and AirResult are kept in step.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Logging;
using Newtonsoft.Json;
using R2API;
using RoR2;
using RoR2.Navigation;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace MW2Highrise {
    public sealed class HighriseWorld : MonoBehaviour {
        /// <summary>
        /// Set only as the last step of Build, after graphs, zones and any gameplay systems exist.
        /// LateUpdate does nothing before then, and a Build that throws leaves it false.
        /// </summary>
        internal bool Ready;
        internal HighriseLayout Layout;
        /// <summary>
        /// Area used for navigation building, zones, spawns and captures. It is the whole
        /// WorldBounds unless the layout gives both playableMin and playableMax, in which case it
        /// is exactly that box.
        /// </summary>
        internal Bounds PlayBounds;
        /// <summary>
        /// Union of the bounds of every enabled, non-trigger collider under the Highrise Geometry
        /// root, taken after they are moved to the world layer.
        /// </summary>
        internal Bounds WorldBounds;
        /// <summary>
        /// Same list as GroundResult.positions; survivor spawn points, StandingPoint and
        /// WriteValidation all search it.
        /// </summary>
        internal List<Vector3> Ground;
        /// <summary>
        /// Holds the ground graph plus per-node forbidden and flag arrays that the boss filters
        /// keep equal to the graph's own node data. Systems swaps its graph for the SceneInfo
        /// runtime clone.
        /// </summary>
        internal Navigation.Result GroundResult;
        /// <summary>
        /// Air counterpart of GroundResult. ValidateVagrantAirNodes edits its nodes, links and
        /// forbidden array before Systems replaces its graph with the runtime clone.
        /// </summary>
        internal Navigation.Result AirResult;
        /// <summary>
        /// Result of the last CaptureViews run with a player; it stays false otherwise.
        /// </summary>
        internal bool NativePlayerRenderReady;
        /// <summary>
        /// Geometry root cached on the first SourceFloor call; while it is unset, no hit can count
        /// as a source floor.
        /// </summary>
        Transform validationGeometry;
        /// <summary>
        /// Assets this component created or adopted; OnDestroy destroys each one that still exists.
        /// </summary>
        readonly List<UnityEngine.Object> owned = new List<UnityEngine.Object>();
        /// <summary>
        /// Far clip plane each camera had before LateUpdate first widened it. The key also marks a
        /// camera as handled, so it is changed only once.
        /// </summary>
        readonly Dictionary<Camera, float> farPlanes = new Dictionary<Camera, float>();
        /// <summary>
        /// Filled by ValidateGroundBosses with the Vagrant card first, then the Titan and Beetle
        /// Queen cards. ApprovedChampion uses it to decide which BeetleQueen-hull cards survive
        /// pool cloning.
        /// </summary>
        internal readonly List<CharacterSpawnCard> BossCards = new List<CharacterSpawnCard>();
        /// <summary>
        /// Maps each ground boss card to the per-node eligibility array from ValidateGroundBosses;
        /// both cards point at the same array.
        /// </summary>
        readonly Dictionary<CharacterSpawnCard, bool[]> bossNodes = new Dictionary<CharacterSpawnCard, bool[]>();
        /// <summary>
        /// Reflection handles for NodeGraph's non-public node and link arrays, which
        /// ValidateGroundBosses edits in place and writes back.
        /// </summary>
        static readonly FieldInfo BossNodesField = typeof(NodeGraph).GetField(
            "nodes", BindingFlags.Instance | BindingFlags.NonPublic);
        static readonly FieldInfo BossLinksField = typeof(NodeGraph).GetField(
            "links", BindingFlags.Instance | BindingFlags.NonPublic);
        /// <summary>
        /// A card with no entry, such as the Vagrant or any non-boss card, may use every node. A
        /// registered card may use a node only when the index is inside the array and marked true,
        /// so node -1 or an index past the end is refused.
        /// </summary>
        internal bool BossNodeAllowed(CharacterSpawnCard card, int node) {
            bool[] allowed;
            return !bossNodes.TryGetValue(card, out allowed) || (node >= 0 && node < allowed.Length && allowed[node]);
        }
        /// <summary>
        /// One measured boss body: capsule radius and half segment in world units, the scaled
        /// capsule centre, and the aim origin offset from the body root. roots holds the body
        /// position BodyPlacementHelper gives for each node index, filled only for nodes that pass
        /// the card tests.
        /// </summary>
        class BossShape {
            internal CharacterSpawnCard card; internal CharacterBody body;
            internal float radius, halfSegment; internal Vector3 center, aimOffset;
            internal Vector3[] roots;
        }
        /// <summary>
        /// Turns the body toward the target on the horizontal plane only and rotates the aim offset
        /// by that yaw. It then reports whether nothing on the world mask lies between that aim
        /// origin and a point 1.5 m above the target.
        /// </summary>
        static bool BossCombatLine(BossShape shape, int node, Vector3 target) {
            Vector3 aim = target - shape.roots[node]; aim.y = 0;
            Quaternion rotation = Util.QuaternionSafeLookRotation(aim);
            Vector3 origin = shape.roots[node] + rotation * shape.aimOffset;
            return !Physics.Linecast(origin, target + Vector3.up * 1.5f, LayerIndex.world.mask);
        }
        /// <summary>
        /// True only for character cards already placed in BossCards, so before
        /// ValidateGroundBosses runs, no card is approved.
        /// </summary>
        bool ApprovedChampion(SpawnCard spawn) {
            return spawn is CharacterSpawnCard card && BossCards.Contains(card);
        }
        /// <summary>
        /// Walks each category's always-included, no-condition and conditional entries in that
        /// order. It returns a copy of the first card whose spawn card has the given name and whose
        /// body is a champion, or null when none matches.
        /// </summary>
        static DirectorCard FindNativeBoss(DccsPool source, string spawnName) {
            foreach (DccsPool.Category category in source.poolCategories) {
                if (category == null) continue;
                // Null dccs references are collected too; the loop below skips them through its
                // truth test.
                var selections = new List<DirectorCardCategorySelection>();
                if (category.alwaysIncluded != null) foreach (DccsPool.PoolEntry entry in category.alwaysIncluded) if (entry != null) selections.Add(entry.dccs);
                if (category.includedIfNoConditionsMet != null) foreach (DccsPool.PoolEntry entry in category.includedIfNoConditionsMet) if (entry != null) selections.Add(entry.dccs);
                if (category.includedIfConditionsMet != null) foreach (DccsPool.ConditionalPoolEntry entry in category.includedIfConditionsMet) if (entry != null) selections.Add(entry.dccs);
                foreach (DirectorCardCategorySelection selection in selections) if (selection && selection.categories != null)
                    foreach (DirectorCardCategorySelection.Category cards in selection.categories) if (cards.cards != null)
                        foreach (DirectorCard card in cards.cards) {
                            if (card == null) continue;
                            DirectorCard copy = CopyDirectorCard(card);
                            SpawnCard spawn = copy.GetSpawnCard(); CharacterBody body = NativeMonsterBody(spawn);
                            if (spawn && spawn.name == spawnName && body && body.isChampion) return copy;
                        }
            }
            return null;
        }
        /// <summary>
        /// Fits the Titan and Beetle Queen bodies to the ground graph and keeps the BeetleQueen
        /// hull bit only on nodes and links both bodies can use. The steps run in order: measure
        /// each capsule, test every node, sweep every link, fit the body's own movement hull, drop
        /// nodes with no outgoing boss link, prune to a fixed point, write the arrays back,
        /// register the cards, then filter teleporter nodes. It throws when a body no longer has
        /// the expected shape or when no shared node survives.
        /// </summary>
        void ValidateGroundBosses(DccsPool source, CharacterSpawnCard vagrant) {
            // Reused across all placement calls; each GetSpawnTransformation call overwrites it
            // before it is read.
            BodyPlacementHelper.Result spawnTransform = default(BodyPlacementHelper.Result);
            // The Vagrant is added first, so it is approved even though it is fitted to the air
            // graph elsewhere.
            BossCards.Add(vagrant);
            var shapes = new List<BossShape>();
            foreach (string spawnName in new[] { "cscTitanBlackBeach", "cscBeetleQueen" }) {
                DirectorCard card = FindNativeBoss(source, spawnName);
                CharacterSpawnCard spawn = card == null ? null : card.GetSpawnCard() as CharacterSpawnCard;
                CharacterBody body = NativeMonsterBody(spawn);
                CapsuleCollider capsule = body ? body.GetComponent<CapsuleCollider>() : null;
                // Each boss must use the ground graph and the BeetleQueen hull, and must have an
                // enabled, solid capsule along the Y axis (direction 1). The fit tests below
                // assume that upright capsule.
                if (spawn == null || spawn.nodeGraphType != MapNodeGroup.GraphType.Ground ||
                    spawn.hullSize != HullClassification.BeetleQueen || body == null || capsule == null ||
                    !capsule.enabled || capsule.isTrigger || capsule.direction != 1)
                    throw new Exception("Native Highrise boss requires an upright ground capsule: " + spawnName);
                Vector3 scale = body.transform.lossyScale;
                // The radius uses the larger of the X and Z scales, and the length is never less
                // than the diameter, so halfSegment never drops below zero. Example at scale 1:
                // radius 2 and height 3 give length 4 and halfSegment 0, a sphere; height 10 gives
                // halfSegment 3.
                float radius = capsule.radius * Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.z));
                float diameter = Mathf.Max(capsule.height * Mathf.Abs(scale.y), radius * 2);
                if (radius <= 0 || diameter <= 0 || float.IsNaN(radius) || float.IsNaN(diameter) ||
                    float.IsInfinity(radius) || float.IsInfinity(diameter)) throw new Exception("Invalid native boss dimensions: " + spawnName);
                // aimOffset is measured on the prefab in its own pose, so BossCombatLine rotates
                // it by the facing at each node.
                shapes.Add(new BossShape {
                    card = spawn, body = body, radius = radius, halfSegment = diameter * 0.5f - radius,
                    center = Vector3.Scale(capsule.center, scale),
                    aimOffset = body.aimOriginTransform ? body.aimOriginTransform.position - body.transform.position : Vector3.zero
                });
            }

            NodeGraph ground = GroundResult.graph;
            // These are the graph's live arrays, so edits below change its data directly; the
            // Native.Set calls near the end store them back.
            var nodes = (NodeGraph.Node[])BossNodesField.GetValue(ground);
            var links = (NodeGraph.Link[])BossLinksField.GetValue(ground);
            const HullMask BossHull = HullMask.BeetleQueen;
            var eligible = new bool[nodes.Length];
            // Starts from the boss hull test alone. Each shape's pass below can only clear
            // entries, so a node stays eligible only if it suits both bosses.
            for (int i = 0; i < nodes.Length; i++) eligible[i] = (nodes[i].forbiddenHulls & BossHull) == 0;
            foreach (BossShape shape in shapes) {
                shape.roots = new Vector3[nodes.Length]; int eligibleNodes = 0, exactClear = 0;
                for (int i = 0; i < nodes.Length; i++) {
                    // A node that forbids the boss hull, has a flag the card forbids, or lacks a
                    // flag it requires is dropped for every boss. Its roots entry stays zero.
                    if ((nodes[i].forbiddenHulls & BossHull) != 0 ||
                        (nodes[i].flags & shape.card.forbiddenFlags) != 0 ||
                        (nodes[i].flags & shape.card.requiredFlags) != shape.card.requiredFlags) { eligible[i] = false; continue; }
                    eligibleNodes++;
                    Vector3 position = nodes[i].position;
                    var placement = new BodyPlacementHelper {
                        body = shape.body, spawnPointPosition = position, spawnPointRotation = Quaternion.identity
                    }; placement.GetSpawnTransformation(ref spawnTransform);
                    shape.roots[i] = spawnTransform.bodyPosition;
                    // The capsule centre is lifted 2 cm so a body resting on its floor does not
                    // count that floor as an overlap.
                    Vector3 c = spawnTransform.bodyPosition + spawnTransform.bodyRotation * shape.center + Vector3.up * .02f;
                    Vector3 axis = spawnTransform.bodyRotation * Vector3.up;
                    // The placement sphere uses 70% of the hull radius and is raised so its bottom
                    // sits .25 m above the node. With a hull radius of 5 it would have radius 3.5,
                    // centred 3.75 m up. Unlike the capsule test, it also counts character bodies
                    // and fake actors.
                    float sphereRadius = HullDef.Find(shape.card.hullSize).radius * .7f;
                    bool clear = Util.IsPositionWithinMapBounds(position) &&
                        !Physics.CheckCapsule(c - axis * shape.halfSegment, c + axis * shape.halfSegment,
                            shape.radius, LayerIndex.world.mask, QueryTriggerInteraction.Ignore) &&
                        !HGPhysics.DoesOverlapSphere(position + Vector3.up * (sphereRadius + .25f), sphereRadius,
                            LayerIndex.world.mask | LayerIndex.CommonMasks.characterBodiesOrDefault | LayerIndex.CommonMasks.fakeActorLayers,
                            QueryTriggerInteraction.UseGlobal);
                    // A failed node is cleared in the shared array at once, so the second boss
                    // never re-admits a node the first one rejected.
                    if (clear) exactClear++; else eligible[i] = false;
                }
                Plugin.Log.LogInfo("HIGHRISE native ground boss fit card=" + shape.card.name + " body=" + shape.body.name +
                    " radius=" + shape.radius + " halfSegment=" + shape.halfSegment + " eligibleNodes=" + eligibleNodes +
                    " fullNativeBodyClearNodes=" + exactClear + " nativeCardAndBodyUnchanged=True");
            }
            // Only links carrying the boss hull bit are examined. A link survives when both ends
            // are still eligible and neither capsule, swept upright from one root to the other,
            // hits the world.
            int failedLinks = 0;
            for (int l = 0; l < links.Length; l++) {
                if ((links[l].hullMask & (int)BossHull) == 0) continue;
                // Link ends are indexes into the same nodes array, and so into roots and eligible.
                int fromIndex = links[l].nodeIndexA.nodeIndex, toIndex = links[l].nodeIndexB.nodeIndex;
                bool candidate = eligible[fromIndex] && eligible[toIndex];
                if (candidate) foreach (BossShape shape in shapes) {
                    Vector3 movement = shape.roots[toIndex] - shape.roots[fromIndex];
                    float distance = movement.magnitude;
                    // Coincident roots give no direction to sweep along, so that shape skips the
                    // test and cannot fail the link.
                    if (distance < .0001f) continue;
                    Vector3 foot = shape.roots[fromIndex] + shape.center + Vector3.up * .02f;
                    if (Physics.CapsuleCast(foot - Vector3.up * shape.halfSegment,
                            foot + Vector3.up * shape.halfSegment, shape.radius, movement / distance,
                            distance, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) { candidate = false; break; }
                }
                if (candidate) continue;
                // Both the walk mask and the jump mask lose the bit, so this hull can no longer
                // use the link in either way.
                links[l].hullMask &= ~(int)BossHull; links[l].jumpHullMask &= ~(int)BossHull;
                failedLinks++;
            }
            // The body's own hull classification can differ from the card's hull size, so the
            // first boss's movement hull is fitted separately on the same arrays.
            ValidateNativeMovementHull(nodes, links, shapes[0]);
            var hullLinked = new bool[nodes.Length];
            // Only the A end of a link is marked, so a node stays only when it starts at least one
            // link that still carries the boss bit.
            foreach (NodeGraph.Link link in links) if ((link.hullMask & (int)BossHull) != 0) hullLinked[link.nodeIndexA.nodeIndex] = true;
            var movementHull = (HullMask)(1 << (int)shapes[0].body.hullClassification);
            // Nodes now forbidden for the first boss's movement hull are also dropped as boss
            // nodes.
            for (int i = 0; i < nodes.Length; i++) if ((nodes[i].forbiddenHulls & movementHull) != 0) eligible[i] = false;
            for (int i = 0; i < nodes.Length; i++) {
                eligible[i] &= hullLinked[i];
                // The bit is set both on the node and in GroundResult.forbidden, so the two stay
                // identical.
                if (!eligible[i]) { nodes[i].forbiddenHulls |= BossHull; GroundResult.forbidden[i] |= BossHull; }
            }
            // Links touching any node that just became ineligible lose the boss bit. Only links
            // between surviving nodes remain before the fixed-point prune.
            for (int l = 0; l < links.Length; l++)
                if ((links[l].hullMask & (int)BossHull) != 0 && (!eligible[links[l].nodeIndexA.nodeIndex] ||
                    !eligible[links[l].nodeIndexB.nodeIndex])) { links[l].hullMask &= ~(int)BossHull; links[l].jumpHullMask &= ~(int)BossHull; }
            PruneUnlinkedBossHull(nodes, links, (int)BossHull);
            int connected = 0;
            // Recounted after pruning, because PruneUnlinkedBossHull can forbid further nodes;
            // connected counts the nodes both bosses share.
            for (int i = 0; i < nodes.Length; i++) { eligible[i] &= (nodes[i].forbiddenHulls & BossHull) == 0; if (eligible[i]) connected++; }
            if (connected == 0) throw new Exception("No connected native Titan/Beetle Queen ground nodes remain after physical fit validation.");
            Native.Set(ground, "nodes", nodes); Native.Set(ground, "links", links);
            // Both cards get the same array reference, so BossNodeAllowed answers the same for
            // either.
            foreach (BossShape shape in shapes) { BossCards.Add(shape.card); bossNodes.Add(shape.card, eligible); }
            // Teleporter filtering needs the final eligibility and each shape's roots, so it runs
            // only after the graph is written back.
            FilterTeleportersForGroundBosses(nodes, eligible, shapes);
            Plugin.Log.LogInfo("HIGHRISE boss roster=[" + string.Join(",", BossCards.ConvertAll(c => c.name)) +
                "] sharedGroundBossNodes=" + connected + " nativeCapsuleFilteredLargeHullLinks=" + failedLinks +
                " nativeBodiesAndAIUnchanged=True sharedGamePoolsUnchanged=True");
        }
        /// <summary>
        /// Fits the body's own movement hull bit. Nodes are tested with an upright capsule at the
        /// placed root, and links with a capsule sweep between roots. Nodes without an outgoing
        /// surviving link and links touching forbidden nodes are then removed, and the result is
        /// pruned to a fixed point. Unlike the card pass, it applies no card flags, map bounds or
        /// placement sphere, and it leaves writing the arrays back to the caller.
        /// </summary>
        void ValidateNativeMovementHull(NodeGraph.Node[] nodes,
            NodeGraph.Link[] links, BossShape shape) {
            int bit = 1 << (int)shape.body.hullClassification;
            var candidate = new bool[nodes.Length];
            var roots = new Vector3[nodes.Length];
            int eligible = 0, retained = 0, filtered = 0;
            BodyPlacementHelper.Result spawnTransform = default(BodyPlacementHelper.Result);
            for (int i = 0; i < nodes.Length; i++) {
                // Nodes that already forbid this hull are skipped and keep candidate false, so any
                // link to them is stripped below.
                if (((int)nodes[i].forbiddenHulls & bit) != 0) continue;
                eligible++;
                var placement = new BodyPlacementHelper {
                    body = shape.body, spawnPointPosition = nodes[i].position, spawnPointRotation = Quaternion.identity
                }; placement.GetSpawnTransformation(ref spawnTransform);
                roots[i] = spawnTransform.bodyPosition;
                Vector3 c = spawnTransform.bodyPosition + spawnTransform.bodyRotation * shape.center + Vector3.up * .02f;
                candidate[i] = !Physics.CheckCapsule(c - Vector3.up * shape.halfSegment,
                    c + Vector3.up * shape.halfSegment, shape.radius, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
            }
            for (int l = 0; l < links.Length; l++) {
                if ((links[l].hullMask & bit) == 0) continue;
                int a = links[l].nodeIndexA.nodeIndex, b = links[l].nodeIndexB.nodeIndex;
                // Both ends must pass the overlap test before the sweep is tried; a zero-length
                // link passes when both ends are clear.
                bool clear = candidate[a] && candidate[b];
                if (clear) {
                    Vector3 movement = roots[b] - roots[a]; float distance = movement.magnitude;
                    Vector3 foot = roots[a] + shape.center + Vector3.up * .02f;
                    if (distance > .0001f && Physics.CapsuleCast(foot - Vector3.up * shape.halfSegment,
                            foot + Vector3.up * shape.halfSegment, shape.radius, movement / distance,
                            distance, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) clear = false;
                }
                if (!clear) { links[l].hullMask &= ~bit; links[l].jumpHullMask &= ~bit; filtered++; }
            }
            var linked = new bool[nodes.Length];
            foreach (NodeGraph.Link link in links) if ((link.hullMask & bit) != 0) linked[link.nodeIndexA.nodeIndex] = true;
            for (int i = 0; i < nodes.Length; i++) {
                // A candidate survives only as the A end of some link that still carries the bit.
                // Every other node is forbidden both on the node and in GroundResult.forbidden.
                candidate[i] &= linked[i];
                if (candidate[i]) retained++; else { nodes[i].forbiddenHulls |= (HullMask)bit; GroundResult.forbidden[i] |= (HullMask)bit; }
            }
            for (int l = 0; l < links.Length; l++) if ((links[l].hullMask & bit) != 0 &&
                (!candidate[links[l].nodeIndexA.nodeIndex] || !candidate[links[l].nodeIndexB.nodeIndex])) {
                links[l].hullMask &= ~bit; links[l].jumpHullMask &= ~bit;
            }
            PruneUnlinkedBossHull(nodes, links, bit);
            // Pruning may forbid more nodes, so retained is recounted from the node data for the
            // log.
            retained = 0;
            for (int i = 0; i < nodes.Length; i++) if (((int)nodes[i].forbiddenHulls & bit) == 0) retained++;
            Plugin.Log.LogInfo("HIGHRISE native boss movement fit body=" + shape.body.name + " nativeBodyHull=" +
                shape.body.hullClassification + " nativeSpawnHull=" + shape.card.hullSize + " eligible=" + eligible +
                " retained=" + retained + " filteredLinks=" + filtered + " nativeBodyHullUnchanged=True");
        }
        /// <summary>
        /// Repeats two steps until a pass changes nothing. First it forbids the mask on every
        /// allowed node that is not the A end of a link with both ends allowed; then it strips the
        /// mask from every link touching a forbidden node. Example: with only the link A→B, the
        /// first pass forbids B and strips the link, the second forbids A, and the third stops.
        /// Bits are only ever set here, never cleared, so the loop ends.
        /// </summary>
        void PruneUnlinkedBossHull(NodeGraph.Node[] nodes,
            NodeGraph.Link[] links, int mask) {
            bool changed;
            do {
                changed = false;
                var linked = new bool[nodes.Length];
                foreach (NodeGraph.Link link in links) if ((link.hullMask & mask) != 0 &&
                    (((int)nodes[link.nodeIndexA.nodeIndex].forbiddenHulls | (int)nodes[link.nodeIndexB.nodeIndex].forbiddenHulls) & mask) == 0)
                    linked[link.nodeIndexA.nodeIndex] = true;
                for (int i = 0; i < nodes.Length; i++) if (((int)nodes[i].forbiddenHulls & mask) == 0 && !linked[i]) {
                    nodes[i].forbiddenHulls |= (HullMask)mask; GroundResult.forbidden[i] |= (HullMask)mask; changed = true;
                }
                for (int l = 0; l < links.Length; l++) if ((links[l].hullMask & mask) != 0 &&
                    ((((int)nodes[links[l].nodeIndexA.nodeIndex].forbiddenHulls | (int)nodes[links[l].nodeIndexB.nodeIndex].forbiddenHulls) & mask) != 0)) {
                    links[l].hullMask &= ~mask; links[l].jumpHullMask &= ~mask; changed = true;
                }
            } while (changed);
        }
        /// <summary>
        /// Keeps TeleporterOK only on teleporter nodes that some shared boss node can fight from. A
        /// supporting node must be allowed, lie in the same ground section, be 25 to 40 m away and
        /// no more than 45° above the teleporter, and give every ground boss a clear combat line.
        /// Per-node counts go to a CSV in testing, and the method throws when no teleporter node
        /// keeps its flag.
        /// </summary>
        void FilterTeleportersForGroundBosses(NodeGraph.Node[] nodes,
            bool[] allowed, List<BossShape> shapes) {
            // One CSV row per teleporter node: its index, its round-trip position, its support
            // count and whether it was kept.
            int original = 0, retained = 0; var rows = new StringBuilder("teleporterNode,x,y,z,sameSectionBossNodes25to40m,retained\n");
            for (int t = 0; t < nodes.Length; t++) {
                if ((nodes[t].flags & NodeFlags.TeleporterOK) == 0) continue; original++;
                int support = 0;
                for (int n = 0; n < nodes.Length; n++) {
                    // allowed being true implies roots were filled for that node, so
                    // BossCombatLine reads real placed positions.
                    if (!allowed[n] || GroundResult.sectionIds[n] != GroundResult.sectionIds[t]) continue;
                    Vector3 delta = nodes[n].position - nodes[t].position;
                    float sqr = delta.sqrMagnitude;
                    // 625 and 1600 are 25² and 40². delta.y above |delta|·cos 45° means the node
                    // rises more than 45° above the teleporter. Example: delta (30, 0, 0) has sqr
                    // 900 and passes; delta (10, 30, 10) has sqr 1100 and length 33.2, and 30
                    // exceeds 23.5, so it is skipped.
                    if (sqr < 625 || sqr > 1600 || delta.y > Mathf.Sqrt(sqr) * .70710677f) continue;
                    bool linesClear = true;
                    foreach (BossShape shape in shapes) if (!BossCombatLine(shape, n, nodes[t].position)) { linesClear = false; break; }
                    if (linesClear) support++;
                }
                if (support > 0) retained++;
                else { nodes[t].flags &= ~NodeFlags.TeleporterOK; GroundResult.flags[t] &= ~NodeFlags.TeleporterOK; }
                rows.Append(t).Append(',').Append(nodes[t].position.x.ToString("R", CultureInfo.InvariantCulture)).Append(',')
                    .Append(nodes[t].position.y.ToString("R", CultureInfo.InvariantCulture)).Append(',')
                    .Append(nodes[t].position.z.ToString("R", CultureInfo.InvariantCulture)).Append(',')
                    .Append(support).Append(',').Append(support > 0 ? 1 : 0).Append('\n');
            }
            // Stores the flag changes; nodes is the same array ValidateGroundBosses already wrote
            // back.
            Native.Set(GroundResult.graph, "nodes", nodes);
            Plugin.Log.LogInfo("HIGHRISE Titan/Queen teleporter coverage original=" + original + " retained=" +
                retained + " sameHumanSection=True clearCombatLineToTeleporter=True minRange=25 maxRange=40 nativeHullUnchanged=True");
            if (Plugin.Testing) File.WriteAllText(Path.Combine(Plugin.Folder, "highrise-ground-boss-coverage.csv"), rows.ToString());
            if (retained == 0) throw new Exception("No Highrise teleporter court supports Vagrant, Titan and Beetle Queen within the normal native spawn range.");
        }

        /// <summary>
        /// The object is moved into the target scene before Build, so the component and every Child
        /// it creates belong to that scene. ConfigureLighting relies on this when it picks a light.
        /// </summary>
        public static void Create(Scene scene) {
            var go = new GameObject("MW2 Highrise | native stage systems");
            SceneManager.MoveGameObjectToScene(go, scene);
            go.AddComponent<HighriseWorld>().Build(scene);
        }
        /// <summary>
        /// Creates an object parented to this component without keeping a world position. These
        /// children are not tracked in owned; they are destroyed with this object.
        /// </summary>
        GameObject Child(string name) { var o = new GameObject(name); o.transform.SetParent(transform, false); return o; }

        /// <summary>
        /// Scales a point about the layout pivot by worldScale. With scale 2, pivot (0,0,0) and
        /// point (1,2,3) the result is (2,4,6); scale 1 returns the point unchanged.
        /// </summary>
        internal Vector3 SourcePoint(Vector3 original) {
            if (Layout == null) throw new InvalidOperationException("Highrise layout is not loaded.");
            if (Layout.worldScale == 1f) return original;
            Vector3 pivot = HighriseLayout.V(Layout.sourcePivot);
            return pivot + (original - pivot) * Layout.worldScale;
        }

        /// <summary>
        /// Runs once from Create, in this order: layout checks, geometry bounds, physics sync,
        /// stairs, lighting, graphs (loaded from cache or built and saved), zones, then gameplay
        /// systems. Any failed check throws and leaves Ready false.
        /// </summary>
        void Build(Scene scene) {
            // The layout file is read from the plugin folder; a null result or a missing spawn or
            // teleporter list stops the build.
            Layout = JsonConvert.DeserializeObject<HighriseLayout>(File.ReadAllText(Path.Combine(Plugin.Folder, "highrise-layout.json")));
            if (Layout == null || Layout.spawn == null || Layout.teleporters == null || Layout.teleporters.Length == 0)
                throw new Exception("highrise-layout.json needs spawn and at least one teleporter candidate.");
            // worldScale must be finite and from 1 to 5, and the scene geometry is checked below
            // against the same scale.
            if (float.IsNaN(Layout.worldScale) || float.IsInfinity(Layout.worldScale) ||
                Layout.worldScale < 1 || Layout.worldScale > 5)
                throw new Exception("Highrise authoring scale must be within 1..5.");
            if (Layout.worldScale != 1f) HighriseLayout.V(Layout.sourcePivot);
            HighriseLayout.V(Layout.spawn);
            foreach (float[] p in Layout.teleporters) HighriseLayout.V(p);
            // groundSpacing must be from 1 to 8 and airSpacing from 5 to 40. groundLinkRange must
            // be at least groundSpacing and at most 12.
            if (Layout.groundSpacing < 1 || Layout.groundSpacing > 8 || Layout.airSpacing < 5 || Layout.airSpacing > 40 || Layout.groundLinkRange < Layout.groundSpacing || Layout.groundLinkRange > 12)
                throw new Exception("Invalid navigation spacing/link range.");
            GameObject geometry = null;
            // There is no break, so if several roots share the name, the last one found is used.
            foreach (GameObject root in scene.GetRootGameObjects()) if (root.name == "Highrise Geometry") geometry = root;
            if (!geometry) throw new Exception("Scene must have a root named Highrise Geometry.");
            // The root's world scale must match worldScale on every axis. The squared-difference
            // limit of .0001 allows about 0.01 of total drift.
            if ((geometry.transform.lossyScale - Vector3.one * Layout.worldScale).sqrMagnitude > .0001f)
                throw new Exception("Highrise scene geometry scale does not match its authored layout metadata; rebuild both together.");
            bool first = true; int colliders = 0;
            // Only enabled solid colliders count. Each is moved to the world layer so every
            // world-mask query here and in the navigation builders sees it.
            foreach (Collider c in geometry.GetComponentsInChildren<Collider>()) {
                if (!c.enabled || c.isTrigger) continue;
                c.gameObject.layer = LayerIndex.world.intVal;
                // The first collider seeds the bounds, because encapsulating into a default Bounds
                // would also take in the world origin.
                if (first) { WorldBounds = c.bounds; first = false; } else WorldBounds.Encapsulate(c.bounds);
                colliders++;
            }
            // first still being true means no solid collider was found; the union must also span
            // at least 5 m on X and Z.
            if (first || WorldBounds.size.x < 5 || WorldBounds.size.z < 5) throw new Exception("Highrise Geometry has no usable solid collider bounds.");
            PlayBounds = WorldBounds;
            if (Layout.playableMin != null || Layout.playableMax != null) {
                if (Layout.playableMin == null || Layout.playableMax == null) throw new Exception("Specify both playableMin and playableMax, or neither.");
                // The size checks also require max to exceed min on each axis, since a reversed
                // pair gives a negative size.
                Vector3 min = HighriseLayout.V(Layout.playableMin), max = HighriseLayout.V(Layout.playableMax), size = max - min;
                if (size.x < 5 || size.y < .5f || size.z < 5) throw new Exception("Playable bounds must be ordered with at least 5m width/depth and 0.5m height.");
                // The configured box replaces WorldBounds for play, and the spawn, every
                // teleporter and every landmark must lie inside it.
                PlayBounds = new Bounds((min + max) * .5f, size);
                if (!PlayBounds.Contains(HighriseLayout.V(Layout.spawn))) throw new Exception("Spawn is outside configured playable bounds.");
                foreach (float[] p in Layout.teleporters) if (!PlayBounds.Contains(HighriseLayout.V(p))) throw new Exception("Teleporter candidate is outside configured playable bounds.");
                if (Layout.landmarks != null) foreach (HighriseLandmark landmark in Layout.landmarks)
                    if (!PlayBounds.Contains(HighriseLayout.V(landmark.p))) throw new Exception("Required landmark is outside configured playable bounds: " + landmark.name);
            }
            Plugin.Log.LogInfo("HIGHRISE building native navigation authoredScale=" + Layout.worldScale +
                " playableBounds=" + PlayBounds + " collisionWorldBounds=" + WorldBounds + " override=" + (Layout.playableMin != null) + " solidColliders=" + colliders + " runtimeScaleApplied=False");
            // Layer and transform changes above must reach the physics scene before stair setup
            // and navigation queries run.
            Physics.SyncTransforms();
            StairAdaptation.Build(transform);
            ConfigureLighting();
            if (Plugin.Testing) { CaptureViews(null); }
            // In testing the cache is bypassed unless CachedNavigationTest is set, so a fresh
            // graph is built and saved over the cache.
            GroundResult = Plugin.Testing && !Plugin.CachedNavigationTest ? null : NavigationCache.Load("ground");
            if (GroundResult == null) {
                GroundResult = Navigation.BuildGround(Layout, PlayBounds); NavigationCache.Save("ground", GroundResult);
            }
            // The graph asset is owned here and destroyed with this component.
            Ground = GroundResult.positions; owned.Add(GroundResult.graph);
            AirResult = Plugin.Testing && !Plugin.CachedNavigationTest ? null : NavigationCache.Load("air");
            if (AirResult == null) {
                AirResult = Navigation.BuildAir(Layout, PlayBounds); NavigationCache.Save("air", AirResult);
            }
            owned.Add(AirResult.graph);
            MapZones();
            // In testing, gameplay systems are added only for gameplay tests; physical-only tests
            // stop after graphs and zones.
            if (!Plugin.Testing || Plugin.GameplayTest) Systems();
            Ready = true;
            Plugin.Log.LogInfo("HIGHRISE world ready colliders=" + colliders + " bounds=" + PlayBounds + " ground=" + Ground.Count +
                " links=" + GroundResult.links + " air=" + AirResult.positions.Count + " excludedDisconnected=" + GroundResult.excluded);
            // The validation file is written only after Ready is set.
            if (Plugin.Testing) WriteValidation();
        }
        /// <summary>
        /// Skipped when rendering is headless. Otherwise it checks the layout's lighting values and
        /// switches the scene to custom ambient light. It fills a spherical harmonics probe with a
        /// uniform ambient term plus an upward sky term, aims a directional sun, and logs the
        /// values before and after each step.
        /// </summary>
        void ConfigureLighting() {
            if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null) return;
            Vector3 source = HighriseLayout.V(Layout.sourceSunDirection);
            Vector3 sky = HighriseLayout.V(Layout.sourceSkyColor), sun = HighriseLayout.V(Layout.sourceSunColor);
            if (source.sqrMagnitude < .001f || !FiniteNonnegative(Layout.sourceSkyIntensity) ||
                !FiniteNonnegative(Layout.sourceAmbientIntensity) || !FiniteNonnegative(Layout.sunIntensity))
                throw new Exception("Invalid original Highrise actor-lighting values.");
            // sky and sun are used as RGB colours, so each component must be zero or more.
            if (sky.x < 0 || sky.y < 0 || sky.z < 0 || sun.x < 0 || sun.y < 0 || sun.z < 0)
                throw new Exception("Highrise light colours must be nonnegative.");
            source.Normalize();
            Color skyColor = new Color(sky.x, sky.y, sky.z);
            Color ambient = skyColor * Layout.sourceAmbientIntensity;
            Plugin.Log.LogInfo("HIGHRISE SH before configuration activeScene=" + SceneManager.GetActiveScene().name +
                " targetScene=" + gameObject.scene.name + " ambientMode=" + RenderSettings.ambientMode +
                " coefficients=" + Coefficients(RenderSettings.ambientProbe));
            RenderSettings.ambientIntensity = 1;
            // Trilight values: the sky colour is scaled by sky plus ambient intensity, while
            // equator and ground use ambient intensity alone. Example: a white sky with sky
            // intensity .5 and ambient .3 gives sky .8 and equator and ground .3.
            RenderSettings.ambientSkyColor = skyColor * (Layout.sourceSkyIntensity + Layout.sourceAmbientIntensity);
            RenderSettings.ambientEquatorColor = ambient; RenderSettings.ambientGroundColor = ambient;
            RenderSettings.ambientLight = ambient;
            // A new probe starts at zero, so it holds only the two terms added below.
            RenderSettings.ambientMode = AmbientMode.Custom; SphericalHarmonicsL2 probe = new SphericalHarmonicsL2();
            Plugin.Log.LogInfo("HIGHRISE SH before AddAmbientLight input=" + ambient + " coefficients=" + Coefficients(probe));
            probe.AddAmbientLight(ambient);
            Plugin.Log.LogInfo("HIGHRISE SH after AddAmbientLight coefficients=" + Coefficients(probe));
            probe.AddDirectionalLight(Vector3.up, skyColor, Layout.sourceSkyIntensity);
            Plugin.Log.LogInfo("HIGHRISE SH after AddDirectionalLight direction=up color=" + skyColor +
                " intensity=" + Layout.sourceSkyIntensity + " coefficients=" + Coefficients(probe));
            RenderSettings.ambientProbe = probe;
            Plugin.Log.LogInfo("HIGHRISE SH assigned/readback ambientMode=" + RenderSettings.ambientMode +
                " ambientLight=" + RenderSettings.ambientLight + " sky=" + RenderSettings.ambientSkyColor +
                " equator=" + RenderSettings.ambientEquatorColor + " ground=" + RenderSettings.ambientGroundColor +
                " coefficients=" + Coefficients(RenderSettings.ambientProbe));
            Light sunLight = null;
            // Reuses the first enabled directional light in this component's scene; a new child
            // light is made only when none exists.
            foreach (Light candidate in UnityEngine.Object.FindObjectsOfType<Light>())
                if (candidate.gameObject.scene == gameObject.scene &&
                    candidate.type == LightType.Directional && candidate.enabled) { sunLight = candidate; break; }
            if (!sunLight) sunLight = Child("Highrise | original source sun for native actors").AddComponent<Light>();
            sunLight.type = LightType.Directional;
            // source points toward the sun, so the light faces the opposite way and shines from
            // that direction onto the scene.
            sunLight.transform.rotation = Quaternion.LookRotation(-source, Vector3.up);
            sunLight.color = new Color(sun.x, sun.y, sun.z); sunLight.intensity = Layout.sunIntensity;
            sunLight.shadows = LightShadows.Soft; sunLight.renderMode = LightRenderMode.ForcePixel;
            RenderSettings.sun = sunLight;
            Plugin.Log.LogInfo("HIGHRISE actor lighting sourceToLight=" + source + " lightForward=" + sunLight.transform.forward +
                " sunColor=" + sunLight.color + " sunIntensity=" + sunLight.intensity +
                " skyColor=" + skyColor + " skyIntensity=" + Layout.sourceSkyIntensity +
                " ambientIntensity=" + Layout.sourceAmbientIntensity + " bakedWorldUnchanged=True");
        }
        /// <summary>
        /// Formats the three colour channels of a probe as nine round-trip coefficients each, with
        /// ';' between channels. Invariant culture makes the logs read the same in any locale.
        /// </summary>
        static string Coefficients(SphericalHarmonicsL2 value) {
            var channels = new string[3];
            for (int channel = 0; channel < 3; channel++) {
                var values = new string[9];
                for (int i = 0; i < 9; i++) values[i] = value[channel, i].ToString("R", CultureInfo.InvariantCulture);
                channels[channel] = "[" + string.Join(",", values) + "]";
            }
            return string.Join(";", channels);
        }
        /// <summary>
        /// Rejects NaN, infinities and negative values; zero is allowed.
        /// </summary>
        static bool FiniteNonnegative(float value) {
            return !float.IsNaN(value) && !float.IsInfinity(value) && value >= 0;
        }
        /// <summary>
        /// Adds two out-of-bounds triggers that only character hulls touch. The recovery box is
        /// centred 22 m below the play floor and is 36 m tall, so it spans from 40 m to 4 m below
        /// PlayBounds.min.y and reaches 80 m past the bounds on X and Z; entering it counts. The
        /// outer box reaches 90 m past every side and is centred 15 m above the centre; leaving it
        /// counts.
        /// </summary>
        void MapZones() {
            var recovery = Child("Highrise | native fall recovery");
            recovery.layer = LayerIndex.collideWithCharacterHullOnly.intVal;
            recovery.transform.position = new Vector3(PlayBounds.center.x, PlayBounds.min.y - 22f, PlayBounds.center.z);
            var box = recovery.AddComponent<BoxCollider>();
            box.size = new Vector3(PlayBounds.size.x + 160f, 36f, PlayBounds.size.z + 160f); box.isTrigger = true;
            var zone = recovery.AddComponent<MapZone>(); zone.triggerType = MapZone.TriggerType.TriggerEnter; zone.zoneType = MapZone.ZoneType.OutOfBounds;
            var outer = Child("Highrise | native outer bounds");
            outer.layer = LayerIndex.collideWithCharacterHullOnly.intVal;
            outer.transform.position = PlayBounds.center + Vector3.up * 15f;
            box = outer.AddComponent<BoxCollider>();
            box.size = new Vector3(PlayBounds.size.x + 180f, PlayBounds.size.y + 180f, PlayBounds.size.z + 180f); box.isTrigger = true;
            zone = outer.AddComponent<MapZone>(); zone.triggerType = MapZone.TriggerType.TriggerExit; zone.zoneType = MapZone.ZoneType.OutOfBounds;
        }
        /// <summary>
        /// Builds the stage's gameplay objects. StageInfo stays inactive while SceneInfo and
        /// ClassicStageInfo are set up, so their start-up on activation already sees the graphs and
        /// pools. The activated SceneInfo must expose runtime graphs, which receive the source gate
        /// states and replace the graphs held in GroundResult and AirResult. Spawn points, a
        /// DirectorCore and two combat directors follow, and the directors stay inactive until
        /// EnableDirectors turns them on.
        /// </summary>
        void Systems() {
            NodeGraph ground = GroundResult.graph, air = AirResult.graph;
            GameObject stage = Child("StageInfo"); stage.SetActive(false);
            var info = stage.AddComponent<SceneInfo>();
            Native.Set(info, "groundNodesAsset", ground); Native.Set(info, "airNodesAsset", air);
            var classic = stage.AddComponent<ClassicStageInfo>();
            // Only the monster pool is cloned and filtered; the interactable pool asset is used as
            // loaded.
            classic.SetMonsterDCCSP(CloneMonsterPool(Native.Load<DccsPool>("RoR2/Base/foggyswamp/dpFoggySwampMonsters.asset")));
            classic.SetInteractableDCCSP(Native.Load<DccsPool>("RoR2/Base/foggyswamp/dpFoggySwampInteractables.asset"));
            classic.sceneDirectorInteractibleCredits = 220; classic.sceneDirectorMonsterCredits = 20;
            classic.bonusInteractibleCreditObjects = Array.Empty<ClassicStageInfo.BonusInteractibleCreditObject>();
            stage.SetActive(true);
            if (!info.groundNodes || !info.airNodes) throw new Exception("Native SceneInfo did not instantiate both Highrise graphs.");
            FieldInfo gatesField = typeof(NodeGraph).GetField("openGates", BindingFlags.Instance | BindingFlags.NonPublic);
            // The gate array must exist and be a bool[]; otherwise a MissingFieldException stops
            // setup.
            if (gatesField == null || gatesField.FieldType != typeof(bool[])) throw new MissingFieldException("NodeGraph", "openGates");
            // Each pair is the source graph followed by its runtime clone. The source array must
            // hold exactly 256 entries, and the clone gets its own copy so later changes to one do
            // not reach the other.
            foreach (NodeGraph[] pair in new[] { new[] { ground, info.groundNodes }, new[] { air, info.airNodes } }) {
                var gates = gatesField.GetValue(pair[0]) as bool[];
                if (gates == null || gates.Length != 256) throw new Exception("Highrise source graph has invalid native gate state.");
                Native.Set(pair[1], "openGates", (bool[])gates.Clone());
            }
            // From here on, GroundResult.graph and AirResult.graph refer to the runtime clones,
            // while the source assets stay in owned.
            GroundResult.graph = info.groundNodes; AirResult.graph = info.airNodes;
            Plugin.Log.LogInfo("HIGHRISE adopted native SceneInfo graph clones groundAssetId=" + ground.GetInstanceID() +
                " groundRuntimeId=" + GroundResult.graph.GetInstanceID() + " airAssetId=" + air.GetInstanceID() +
                " airRuntimeId=" + AirResult.graph.GetInstanceID() + " gateStatesCopied=True nativeSceneInfoOwnsRuntimeGraphs=True");
            // Created only when no GlobalEventManager instance exists yet.
            if (!GlobalEventManager.instance) Child("Native gameplay events").AddComponent<GlobalEventManager>();
            var spawn = new List<Vector3>(); Vector3 authored = HighriseLayout.V(Layout.spawn);
            // Candidates are ground positions within 8 m of the authored spawn (squared, 64) that
            // are clear for the human hull, sorted nearest first.
            foreach (Vector3 p in Ground) if ((p - authored).sqrMagnitude < 64 && Navigation.Clear(p, HullClassification.Human)) spawn.Add(p);
            spawn.Sort((a, b) => (a - authored).sqrMagnitude.CompareTo((b - authored).sqrMagnitude));
            if (spawn.Count == 0) throw new Exception("No supported survivor spawn positions.");
            // At most eight spawn points, each lifted .2 m above its ground position.
            for (int i = 0; i < Mathf.Min(8, spawn.Count); i++) { var o = Child("Highrise arrival " + i); o.transform.position = spawn[i] + Vector3.up * .2f; o.AddComponent<SpawnPoint>(); }
            Child("DirectorCore").AddComponent<DirectorCore>();
            // The directors object stays inactive, so neither director runs until EnableDirectors
            // finds the stage ready.
            GameObject directors = Child("Native directors"); directors.SetActive(false);
            var stageDirector = directors.AddComponent<SceneDirector>();
            stageDirector.usePlacedSpawnPoints = true;
            stageDirector.teleporterSpawnCard = Native.Load<SpawnCard>("RoR2/Base/Teleporters/iscTeleporter.asset");
            stageDirector.lumerianEgg = new DirectorCard { spawnCard = Native.Load<InteractableSpawnCard>(
                "RoR2/CU8/LemurianEgg/iscLemurianEgg.asset"), selectionWeight = 1 };
            stageDirector.expRewardCoefficient = .2f;
            stageDirector.eliteBias = 1; stageDirector.spawnDistanceMultiplier = 1;
            var slow = directors.AddComponent<CombatDirector>();
            slow.customName = "Highrise slow waves"; slow.creditMultiplier = .75f;
            // The slow director uses a money wave interval range of 4 to 6 and a reroll range of
            // 22 to 30. The fast one uses 2 to 4 for both, and both use a .75 credit multiplier.
            slow.moneyWaveIntervals = new[] { new RangeFloat { min = 4, max = 6 } };
            slow.minSeriesSpawnInterval = .5f; slow.maxSeriesSpawnInterval = 2;
            slow.minRerollSpawnInterval = 22; slow.maxRerollSpawnInterval = 30; slow.skipSpawnIfTooCheap = true;
            var fast = directors.AddComponent<CombatDirector>();
            fast.customName = "Highrise fast waves"; fast.creditMultiplier = .75f;
            fast.moneyWaveIntervals = new[] { new RangeFloat { min = 2, max = 4 } };
            fast.minSeriesSpawnInterval = .1f; fast.maxSeriesSpawnInterval = 1;
            fast.minRerollSpawnInterval = 2; fast.maxRerollSpawnInterval = 4;
            StartCoroutine(EnableDirectors(directors));
        }
        /// <summary>
        /// Makes a stage-local copy of the pool. The Vagrant card is found and both boss fits run
        /// first, because ApprovedChampion only approves cards that ValidateGroundBosses has placed
        /// in BossCards. Each category is then rebuilt from cloned selections, categories left with
        /// no entries are dropped, and the method throws if none remain.
        /// </summary>
        DccsPool CloneMonsterPool(DccsPool source) {
            if (!source || source.poolCategories == null) throw new Exception("Native Highrise monster pool is unavailable.");
            // Instantiate gives a separate pool asset, owned here, whose category list is replaced
            // at the end.
            DccsPool pool = UnityEngine.Object.Instantiate(source);
            pool.name = "Highrise | rooftop native monsters"; owned.Add(pool);
            var audit = new MonsterPoolAudit { vagrant = FindNativeVagrant(source) };
            if (audit.vagrant == null) throw new Exception("The native Highrise source pool has no AIR Vagrant champion card.");
            ValidateVagrantAirNodes(audit.vagrant.GetSpawnCard() as CharacterSpawnCard);
            ValidateGroundBosses(source, audit.vagrant.GetSpawnCard() as CharacterSpawnCard);
            // Shared across all categories, so a selection used in several entries is cloned once
            // and every entry points at the same clone.
            var selections = new Dictionary<DirectorCardCategorySelection, DirectorCardCategorySelection>();
            var categories = new List<DccsPool.Category>();
            foreach (DccsPool.Category sourceCategory in source.poolCategories) {
                if (sourceCategory == null) continue;
                var category = new DccsPool.Category { name = sourceCategory.name, categoryWeight = sourceCategory.categoryWeight };
                category.alwaysIncluded = CloneMonsterEntries(sourceCategory.alwaysIncluded, selections, audit);
                category.includedIfNoConditionsMet = CloneMonsterEntries(sourceCategory.includedIfNoConditionsMet, selections, audit);
                var conditions = new List<DccsPool.ConditionalPoolEntry>();
                if (sourceCategory.includedIfConditionsMet != null) foreach (DccsPool.ConditionalPoolEntry entry in sourceCategory.includedIfConditionsMet) {
                    if (entry == null) continue;
                    DirectorCardCategorySelection selection = CloneMonsterSelection(entry.dccs, selections, audit);
                    // A conditional entry keeps its weight and gets its own copy of the required
                    // expansions, or an empty array when the source has none.
                    if (selection) conditions.Add(new DccsPool.ConditionalPoolEntry { dccs = selection, weight = entry.weight,
                        requiredExpansions = entry.requiredExpansions == null ? new ExpansionManagement.ExpansionDef[0] : (ExpansionManagement.ExpansionDef[])entry.requiredExpansions.Clone() });
                }
                category.includedIfConditionsMet = conditions.ToArray();
                // A category is left out when the hull filter removed every one of its entries.
                if (category.alwaysIncluded.Length + category.includedIfNoConditionsMet.Length + category.includedIfConditionsMet.Length > 0)
                    categories.Add(category);
            }
            pool.poolCategories = categories.ToArray();
            if (pool.poolCategories.Length == 0) throw new Exception("No native monster selections remain after the Highrise hull filter.");
            Plugin.Log.LogInfo("HIGHRISE stage-local native monster pool retainsAIRVagrant=True nativeCardHullUnchanged=True nativeBodiesAndAIUnchanged=True excludedUnverifiedLargeHullCards=" + audit.removed.Count + " removed=[" + string.Join(", ", audit.removed) + "] nativeVagrantChampionFallbacks=[" + string.Join(", ", audit.fallbacks) + "] sourcePool=" + source.name + " sharedPoolsUnchanged=True");
            return pool;
        }
        // Additional DirectorCard fields must be preserved without assuming their field names.
        static DirectorCard CopyDirectorCard(DirectorCard original) {
            // A shallow copy: every public instance field is set on a new card, so the spawn card
            // and other references stay shared with the original.
            var copy = new DirectorCard();
            foreach (FieldInfo field in typeof(DirectorCard).GetFields(BindingFlags.Instance | BindingFlags.Public))
                field.SetValue(copy, field.GetValue(original));
            return copy;
        }
        /// <summary>
        /// Follows the spawn card's prefab to its CharacterMaster, then to the body prefab's
        /// CharacterBody; it returns null if any step is missing.
        /// </summary>
        static CharacterBody NativeMonsterBody(SpawnCard spawn) {
            if (!spawn || !spawn.prefab) return null;
            CharacterMaster master = spawn.prefab.GetComponent<CharacterMaster>();
            return master && master.bodyPrefab ? master.bodyPrefab.GetComponent<CharacterBody>() : null;
        }
        /// <summary>
        /// Searches categories in order and, within each one, the always-included, no-condition and
        /// conditional entries, returning the first Vagrant match.
        /// </summary>
        static DirectorCard FindNativeVagrant(DccsPool source) {
            foreach (DccsPool.Category category in source.poolCategories) { if (category == null) continue;
                if (category.alwaysIncluded != null) foreach (DccsPool.PoolEntry entry in category.alwaysIncluded) { if (entry == null) continue; DirectorCard card = FindNativeVagrant(entry.dccs); if (card != null) return card; }
                if (category.includedIfNoConditionsMet != null) foreach (DccsPool.PoolEntry entry in category.includedIfNoConditionsMet) { if (entry == null) continue; DirectorCard card = FindNativeVagrant(entry.dccs); if (card != null) return card; }
                if (category.includedIfConditionsMet != null) foreach (DccsPool.ConditionalPoolEntry entry in category.includedIfConditionsMet) { if (entry == null) continue; DirectorCard card = FindNativeVagrant(entry.dccs); if (card != null) return card; }
            }
            return null;
        }
        static DirectorCard FindNativeVagrant(DirectorCardCategorySelection source) {
            if (!source || source.categories == null) return null;
            foreach (DirectorCardCategorySelection.Category category in source.categories) if (category.cards != null)
                foreach (DirectorCard card in category.cards) { if (card == null) continue; DirectorCard copy = CopyDirectorCard(card);
                    SpawnCard spawn = copy.GetSpawnCard(); CharacterBody body = NativeMonsterBody(spawn);
                    // A match must be a character card on the air graph whose body prefab is named
                    // VagrantBody and is a champion; a copy of the card is returned.
                    if (spawn is CharacterSpawnCard && spawn.nodeGraphType == MapNodeGroup.GraphType.Air && body && body.name == "VagrantBody" && body.isChampion) return copy; }
            return null;
        }
        /// <summary>
        /// Fits the installed Vagrant body to the air graph. Each node that passes the card's hull
        /// and flag tests is checked for map bounds, a full capsule at the placed root and a
        /// placement sphere. Failing nodes forbid the hull, links touching them lose it, unlinked
        /// nodes are dropped, and touching links are stripped again. The results are written back,
        /// logged per teleporter candidate, optionally saved to a CSV, and followed by ground
        /// teleporter filtering. It throws when the card or body no longer matches or when no node
        /// survives.
        /// </summary>
        void ValidateVagrantAirNodes(CharacterSpawnCard spawn) {
            CharacterBody body = NativeMonsterBody(spawn);
            CapsuleCollider capsule = body ? body.GetComponent<CapsuleCollider>() : null;
            if (!spawn || spawn.nodeGraphType != MapNodeGroup.GraphType.Air || spawn.hullSize != HullClassification.BeetleQueen ||
                !body || body.name != "VagrantBody" || !capsule || !capsule.enabled || capsule.isTrigger || capsule.direction != 1)
                throw new Exception("Installed native Vagrant card/body no longer matches the verified AIR/BeetleQueen upright root-capsule configuration.");
            if (AirResult == null || !AirResult.graph) throw new Exception("Native Vagrant requires the completed Highrise AIR graph.");
            // Collider transforms must be current before the overlap queries below.
            Physics.SyncTransforms();
            FieldInfo nodesField = typeof(NodeGraph).GetField("nodes", BindingFlags.Instance | BindingFlags.NonPublic);
            NodeGraph.Node[] nodes = nodesField == null ? null : nodesField.GetValue(AirResult.graph) as NodeGraph.Node[];
            // Positions, node data and the forbidden array must all have the same length, because
            // indices are shared across them.
            if (nodes == null || nodes.Length != AirResult.positions.Count || AirResult.forbidden == null || AirResult.forbidden.Length != nodes.Length)
                throw new Exception("Highrise AIR graph node/forbidden data is inconsistent.");
            Vector3 scale = body.transform.lossyScale;
            float radius = capsule.radius * Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.z));
            // Same sizing as the ground bosses: the larger horizontal scale sets the radius, and
            // the length is never below the diameter.
            float diameter = Mathf.Max(capsule.height * Mathf.Abs(scale.y), radius * 2f);
            Vector3 centerOffset = Vector3.Scale(capsule.center, scale);
            float halfSegment = diameter * .5f - radius;
            if (radius <= 0f || diameter <= 0f || float.IsNaN(radius) || float.IsNaN(diameter) ||
                float.IsInfinity(radius) || float.IsInfinity(diameter))
                throw new Exception("Native Vagrant physical capsule dimensions are invalid.");
            HullMask hull = (HullMask)(1 << (int)spawn.hullSize);
            int eligible = 0, retained = 0, outside = 0, blocked = 0;
            // coverage has one counter per layout teleporter. allowed marks nodes that passed the
            // card tests, and only those are written to the CSV.
            int[] coverage = new int[Layout.teleporters.Length]; var allowed = new bool[nodes.Length];
            var clearNodes = new bool[nodes.Length]; var bodyPositions = new Vector3[nodes.Length]; var reasons = new string[nodes.Length];
            BodyPlacementHelper.Result spawnTransform = default(BodyPlacementHelper.Result);
            for (int i = 0; i < nodes.Length; i++) {
                // Nodes that already forbid the hull or fail the card's flag tests are not
                // counted, not tested and not written to the CSV.
                if ((nodes[i].forbiddenHulls & hull) != 0 || (nodes[i].flags & spawn.forbiddenFlags) != 0 ||
                    (nodes[i].flags & spawn.requiredFlags) != spawn.requiredFlags) continue;
                eligible++; allowed[i] = true; Vector3 position = nodes[i].position; Vector3 bodyPosition = Vector3.zero;
                bool clear = false; string reason;
                if (!Util.IsPositionWithinMapBounds(position)) { outside++; reason = "native map bounds"; }
                else {
                    var placement = new BodyPlacementHelper { body = body, spawnPointPosition = position, spawnPointRotation = Quaternion.identity };
                    placement.GetSpawnTransformation(ref spawnTransform);
                    bodyPosition = spawnTransform.bodyPosition;
                    Vector3 c = spawnTransform.bodyPosition + spawnTransform.bodyRotation * centerOffset + Vector3.up * .02f;
                    Vector3 axis = spawnTransform.bodyRotation * Vector3.up;
                    bool full = !Physics.CheckCapsule(c - axis * halfSegment, c + axis * halfSegment, radius,
                        LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
                    float sphereRadius = HullDef.Find(spawn.hullSize).radius * 0.7f;
                    // Here the placement sphere is centred on the node point itself, not raised
                    // above it as in the ground boss test.
                    bool sphere = !HGPhysics.DoesOverlapSphere(position, sphereRadius,
                        LayerIndex.world.mask | LayerIndex.CommonMasks.characterBodiesOrDefault | LayerIndex.CommonMasks.fakeActorLayers,
                        QueryTriggerInteraction.UseGlobal);
                    clear = full && sphere;
                    if (clear) reason = "native full body and placement sphere clear"; else { blocked++; reason = full ? "native placement sphere blocked" : "native full body overlaps world"; }
                }
                // A blocked node forbids the hull on the node and in AirResult.forbidden together.
                if (!clear) { nodes[i].forbiddenHulls |= hull; AirResult.forbidden[i] |= hull; }
                clearNodes[i] = clear; bodyPositions[i] = bodyPosition; reasons[i] = reason;
            }
            FieldInfo linksField = typeof(NodeGraph).GetField("links", BindingFlags.Instance | BindingFlags.NonPublic);
            var links = linksField == null ? null : linksField.GetValue(AirResult.graph) as NodeGraph.Link[];
            if (links == null) throw new Exception("Highrise AIR graph links are unavailable for native boss filtering.");
            int filteredLinks = 0;
            // This pass strips links touching the nodes just forbidden, before isolated nodes are
            // looked for.
            for (int l = 0; l < links.Length; l++) if ((links[l].hullMask & (int)hull) != 0 &&
                    ((nodes[links[l].nodeIndexA.nodeIndex].forbiddenHulls | nodes[links[l].nodeIndexB.nodeIndex].forbiddenHulls) & hull) != 0)
                { links[l].hullMask &= ~(int)hull; links[l].jumpHullMask &= ~(int)hull; filteredLinks++; }
            var linked = new bool[nodes.Length];
            // As on the ground graph, only the A end is marked, so a node needs an outgoing link
            // that still carries the hull.
            foreach (NodeGraph.Link link in links) if ((link.hullMask & (int)hull) != 0) linked[link.nodeIndexA.nodeIndex] = true;
            int isolated = 0;
            for (int i = 0; i < nodes.Length; i++) if ((nodes[i].forbiddenHulls & hull) == 0 && !linked[i])
            { nodes[i].forbiddenHulls |= hull; AirResult.forbidden[i] |= hull; isolated++; }
            // A single further pass then removes links that touch the newly isolated nodes.
            for (int l = 0; l < links.Length; l++) if ((links[l].hullMask & (int)hull) != 0 &&
                    ((nodes[links[l].nodeIndexA.nodeIndex].forbiddenHulls | nodes[links[l].nodeIndexB.nodeIndex].forbiddenHulls) & hull) != 0)
                { links[l].hullMask &= ~(int)hull; links[l].jumpHullMask &= ~(int)hull; filteredLinks++; }
            var rows = new StringBuilder("node,x,y,z,nativePlacementBodyAndSphereClear,retainedBossEligible,bodyX,bodyY,bodyZ,reason\n");
            for (int i = 0; i < nodes.Length; i++) if (allowed[i]) {
                Vector3 position = nodes[i].position;
                Vector3 bodyPosition = bodyPositions[i];
                bool retain = (nodes[i].forbiddenHulls & hull) == 0;
                // Coverage is counted per layout teleporter point, not per graph node: the node
                // must be 25 to 40 m away and no more than 45° above it. Example: a node 30 m away
                // and 10 m higher has a normalized y of .33 and counts.
                if (retain) { retained++; for (int t = 0; t < Layout.teleporters.Length; t++) { Vector3 delta = position - HighriseLayout.V(Layout.teleporters[t]); float d = delta.magnitude;
                    if (d >= 25 && d <= 40 && delta.normalized.y <= .70710677f) coverage[t]++; } }
                rows.Append(i).Append(',').Append(position.x.ToString("R", CultureInfo.InvariantCulture)).Append(',')
                    .Append(position.y.ToString("R", CultureInfo.InvariantCulture)).Append(',')
                    .Append(position.z.ToString("R", CultureInfo.InvariantCulture)).Append(',')
                    .Append(clearNodes[i] ? 1 : 0).Append(',').Append(retain ? 1 : 0).Append(',')
                    .Append(bodyPosition.x.ToString("R", CultureInfo.InvariantCulture)).Append(',')
                    .Append(bodyPosition.y.ToString("R", CultureInfo.InvariantCulture)).Append(',')
                    .Append(bodyPosition.z.ToString("R", CultureInfo.InvariantCulture)).Append(',')
                    .Append(!retain && clearNodes[i] ? "no remaining native large-hull AIR links" : reasons[i]).Append('\n');
            }
            // The edited arrays are stored back into the graph before the teleporter filter and
            // any later reads.
            Native.Set(AirResult.graph, "nodes", nodes); Native.Set(AirResult.graph, "links", links);
            Plugin.Log.LogInfo("HIGHRISE native AIR boss fit card=" + spawn.name + " body=" + body.name +
                " nativeHull=" + spawn.hullSize + " capsuleRadius=" + radius + " capsuleHeight=" + diameter +
                " capsuleCenter=" + capsule.center + " eligibleNodes=" + eligible + " retainedBossNodes=" + retained +
                " filteredNodes=" + (eligible - retained) + " bodyOrNativeSphereBlocked=" + blocked + " outsideNativeBounds=" + outside +
                " isolatedAfterFiltering=" + isolated + " filteredLargeHullLinks=" + filteredLinks +
                " staticUnscaledBossRange25to40mPerTPCandidate=[" + string.Join(",", coverage) +
                "] nativeCardAndBodyUnchanged=True nativeEncounterTestStillRequired=True");
            if (Plugin.Testing) File.WriteAllText(Path.Combine(Plugin.Folder, "highrise-native-vagrant-node-fit.csv"), rows.ToString());
            // Thrown only after the CSV is written, so a failing test run still leaves the
            // per-node file.
            if (retained == 0) throw new Exception("No native Vagrant boss-eligible AIR nodes fit its actual installed body collider.");
            FilterTeleportersForNativeVagrant(nodes, spawn);
            // Layout points with no static coverage only produce warnings; the graph filter just
            // run decides which teleporter nodes remain.
            for (int t = 0; t < coverage.Length; t++) if (coverage[t] == 0)
                Plugin.Log.LogWarning("HIGHRISE native Vagrant static unscaled standard-range coverage is zero at layout teleporter candidate " + t + "; actual Director target, multipliers and occupied nodes require native encounter validation.");
        }
        /// <summary>
        /// Keeps TeleporterOK only on ground teleporter nodes that have at least one air node the
        /// Vagrant may use, 25 to 40 m away and no more than 45° above. Unlike the ground boss
        /// filter, it checks neither section nor line of sight. Changes go to the node, to
        /// GroundResult.flags and to the graph, and it throws if no teleporter node remains.
        /// </summary>
        void FilterTeleportersForNativeVagrant(NodeGraph.Node[] airNodes, CharacterSpawnCard spawn) {
            if (GroundResult == null || !GroundResult.graph || GroundResult.flags == null) throw new Exception("Native boss teleporter coverage requires the completed ground graph.");
            FieldInfo nodesField = typeof(NodeGraph).GetField("nodes", BindingFlags.Instance | BindingFlags.NonPublic);
            NodeGraph.Node[] groundNodes = nodesField == null ? null : nodesField.GetValue(GroundResult.graph) as NodeGraph.Node[];
            // Node data and GroundResult.flags must line up index for index.
            if (groundNodes == null || groundNodes.Length != GroundResult.flags.Length) throw new Exception("Highrise ground teleporter flag data is inconsistent.");
            HullMask hull = (HullMask)(1 << (int)spawn.hullSize);
            int original = 0, retained = 0;
            var rows = new StringBuilder("groundNode,x,y,z,nativeVagrantNodes25to40m,retainedTeleporterOK\n");
            for (int t = 0; t < groundNodes.Length; t++) {
                if ((groundNodes[t].flags & NodeFlags.TeleporterOK) == 0) continue;
                original++; Vector3 p = groundNodes[t].position; int support = 0;
                foreach (NodeGraph.Node candidate in airNodes) {
                    // airNodes already carries the forbidden bits set by ValidateVagrantAirNodes,
                    // so only surviving nodes count.
                    if ((candidate.forbiddenHulls & hull) != 0 ||
                        (candidate.flags & spawn.forbiddenFlags) != 0 ||
                        (candidate.flags & spawn.requiredFlags) != spawn.requiredFlags) continue;
                    Vector3 d = candidate.position - p; float sqr = d.sqrMagnitude;
                    if (sqr < 625f || sqr > 1600f || d.y > Mathf.Sqrt(sqr) * .70710677f) continue;
                    support++;
                }
                if (support > 0) retained++;
                else { groundNodes[t].flags &= ~NodeFlags.TeleporterOK; GroundResult.flags[t] &= ~NodeFlags.TeleporterOK; }
                rows.Append(t).Append(',').Append(p.x.ToString("R", CultureInfo.InvariantCulture)).Append(',')
                    .Append(p.y.ToString("R", CultureInfo.InvariantCulture)).Append(',')
                    .Append(p.z.ToString("R", CultureInfo.InvariantCulture)).Append(',')
                    .Append(support).Append(',').Append(support > 0 ? 1 : 0).Append('\n');
            }
            Native.Set(GroundResult.graph, "nodes", groundNodes);
            Plugin.Log.LogInfo("HIGHRISE native boss teleporter coverage originalTeleporterNodes=" + original +
                " retainedTeleporterNodes=" + retained + " filteredTeleporterNodes=" + (original - retained) +
                " nativeBoss=" + spawn.name + " minRange=25 maxRange=40 preventOverheadCos45=.70710677 otherNodeFlagsUnchanged=True nativeCardUnchanged=True liveOccupancyRequiresNativeEncounterValidation=True");
            if (Plugin.Testing) File.WriteAllText(Path.Combine(Plugin.Folder, "highrise-teleporter-boss-coverage.csv"), rows.ToString());
            if (retained == 0) throw new Exception("No physically supported teleporter node also has retained native Vagrant AIR spawn coverage within 25..40m and the native overhead limit.");
        }
        /// <summary>
        /// Clones each non-null entry's selection and keeps the entry, with its weight, only when
        /// the clone is not null. A null or empty source gives an empty array.
        /// </summary>
        DccsPool.PoolEntry[] CloneMonsterEntries(
            DccsPool.PoolEntry[] source,
            Dictionary<DirectorCardCategorySelection, DirectorCardCategorySelection> selections,
            MonsterPoolAudit audit) {
            var entries = new List<DccsPool.PoolEntry>();
            if (source != null) foreach (DccsPool.PoolEntry entry in source) {
                if (entry == null) continue;
                DirectorCardCategorySelection selection = CloneMonsterSelection(entry.dccs, selections, audit);
                if (selection) entries.Add(new DccsPool.PoolEntry { dccs = selection, weight = entry.weight });
            }
            return entries.ToArray();
        }

        /// <summary>
        /// Clones one selection once per pool build. BeetleQueen-hull cards are removed unless
        /// approved, and a category that had a champion but lost all of them gets a copy of the
        /// Vagrant card instead. When no card remains in any category it returns and caches null;
        /// the clone is tracked in owned either way.
        /// </summary>
        DirectorCardCategorySelection CloneMonsterSelection(
            DirectorCardCategorySelection source,
            Dictionary<DirectorCardCategorySelection, DirectorCardCategorySelection> selections,
            MonsterPoolAudit audit) {
            if (!source) return null;
            // A cached null is also returned here, so a selection that came out empty is dropped
            // from every entry that uses it.
            if (selections.TryGetValue(source, out DirectorCardCategorySelection existing)) return existing;
            DirectorCardCategorySelection selection = UnityEngine.Object.Instantiate(source);
            selection.name = "Highrise | " + source.name; owned.Add(selection);
            var categories = new List<DirectorCardCategorySelection.Category>();
            int retained = 0;
            if (source.categories != null) foreach (DirectorCardCategorySelection.Category category in source.categories) {
                bool hadChampion = false, retainedChampion = false;
                var cards = new List<DirectorCard>();
                if (category.cards != null) foreach (DirectorCard card in category.cards) {
                    if (card == null) continue;
                    DirectorCard copy = CopyDirectorCard(card);
                    SpawnCard spawn = copy.GetSpawnCard();
                    CharacterBody body = NativeMonsterBody(spawn);
                    // Champion status comes from the body prefab; hadChampion records it even for
                    // cards about to be removed.
                    bool champion = body && body.isChampion; hadChampion |= champion;
                    // Cards of another hull size, or with no spawn card, are kept as copies.
                    if (spawn && spawn.hullSize == HullClassification.BeetleQueen && !ApprovedChampion(spawn)) {
                        audit.removed.Add(source.name + "/" + category.name + "/" + spawn.name);
                        continue;
                    }
                    cards.Add(copy); retainedChampion |= champion;
                }
                // Example: a category whose only champion is an unapproved BeetleQueen-hull card
                // ends up with the Vagrant copy, and its path is logged as a fallback.
                if (hadChampion && !retainedChampion) {
                    cards.Add(CopyDirectorCard(audit.vagrant));
                    audit.fallbacks.Add(source.name + "/" + category.name);
                }
                DirectorCardCategorySelection.Category output = category;
                // retained sums the cards of all categories, including any Vagrant fallback.
                output.cards = cards.ToArray(); categories.Add(output); retained += cards.Count;
            }
            selection.categories = categories.ToArray();
            // The expansion list is copied into a new list rather than shared with the source.
            if (source.expansionsInEffect != null) selection.expansionsInEffect = new List<ExpansionManagement.ExpansionDef>(source.expansionsInEffect);
            selections.Add(source, retained > 0 ? selection : null); return retained > 0 ? selection : null;
        }

        /// <summary>
        /// Waits frame by frame until a Stage with a SceneDef exists, then one frame more, and only
        /// then activates the directors, so they start with the stage in place.
        /// </summary>
        IEnumerator EnableDirectors(GameObject go) {
            while (!Stage.instance || !Stage.instance.sceneDef) yield return null;
            yield return null;
            go.SetActive(true);
        }
        /// <summary>
        /// Returns the ground position nearest the request that is clear for the human hull and
        /// strictly within 8 m (squared, 64). The distance test runs first, so far points skip the
        /// clearance query. It throws when nothing qualifies.
        /// </summary>
        internal Vector3 StandingPoint(Vector3 requested, CharacterBody player) {
            Vector3 best = Vector3.zero; float bestSqr = 64f; bool found = false;
            foreach (Vector3 p in Ground) {
                float d = (p - requested).sqrMagnitude;
                if (d >= bestSqr || !Navigation.Clear(p, HullClassification.Human)) continue;
                best = p; bestSqr = d; found = true;
            }
            if (!found) throw new Exception("No clear standing point within 8m of " + requested);
            return best;
        }
        /// <summary>
        /// far is the larger of 800 and three times the play diagonal; bounds of 200×50×200 give
        /// about 862. Each camera is recorded once, and its far plane is only ever raised.
        /// </summary>
        void LateUpdate() {
            if (!Ready) return;
            float far = Mathf.Max(800f, PlayBounds.size.magnitude * 3f);
            foreach (Camera c in Camera.allCameras) if (!farPlanes.ContainsKey(c)) { farPlanes.Add(c, c.farClipPlane); c.farClipPlane = Mathf.Max(c.farClipPlane, far); }
        }
        /// <summary>
        /// Restores the far planes of cameras that still exist, then destroys owned assets that
        /// still exist.
        /// </summary>
        void OnDestroy() {
            foreach (var pair in farPlanes) if (pair.Key) pair.Key.farClipPlane = pair.Value;
            foreach (UnityEngine.Object o in owned) if (o) UnityEngine.Object.Destroy(o);
        }
        /// <summary>
        /// Casts down from above the request over range. first gets the nearest hit on any world
        /// collider. source gets the hit on the Highrise Geometry that faces up enough (normal y at
        /// least .65) and whose height is closest to the request within tolerance. RaycastAll
        /// returns hits in no set order, so both are picked by comparison, and the method returns
        /// whether a source hit was found.
        /// </summary>
        internal bool SourceFloor(Vector3 requested, float above, float range, float tolerance,
            out RaycastHit source, out RaycastHit first) {
            source = new RaycastHit(); first = new RaycastHit();
            if (!validationGeometry) {
                foreach (GameObject root in gameObject.scene.GetRootGameObjects())
                    if (root.name == "Highrise Geometry") { validationGeometry = root.transform; break; }
            }
            RaycastHit[] hits = Physics.RaycastAll(requested + Vector3.up * above, Vector3.down, range,
                LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
            float firstDistance = float.PositiveInfinity, sourceDistance = float.PositiveInfinity;
            bool hasSource = false;
            foreach (RaycastHit hit in hits) {
                // The nearest hit is kept whatever collider it belongs to, geometry or not.
                if (hit.distance < firstDistance) { firstDistance = hit.distance; first = hit; }
                if (!validationGeometry || !hit.collider || !hit.collider.transform.IsChildOf(validationGeometry) ||
                    hit.normal.y < .65f) continue;
                float vertical = Mathf.Abs(hit.point.y - requested.y);
                if (vertical <= tolerance && vertical < sourceDistance) { sourceDistance = vertical; source = hit; hasSource = true; }
            }
            return hasSource;
        }

        /// <summary>
        /// For each ground position, expects a floor .13 m below and checks it with SourceFloor. A
        /// sample is unsupported when no geometry floor lies within .1 m of that height, and
        /// obstructed when the floor exists but something else is hit first. The run passes when
        /// every sample is supported, the ground graph is one component or disconnection is
        /// allowed, some node is TeleporterOK, and the air graph is not empty. The summary is
        /// written as JSON.
        /// </summary>
        internal bool WriteValidation() {
            bool groundSupported = true; int blockedSamples = 0, missingFloorSamples = 0;
            bool loggedNativeObstruction = false, loggedMissingFloor = false;
            foreach (Vector3 requested in Ground) {
                Vector3 expectedFloor = requested - Vector3.up * .13f;
                // The ray starts .63 m above the expected floor, which is .5 m above the node, and
                // travels 1 m, ending .37 m below the floor.
                bool supported = SourceFloor(expectedFloor, .63f, 1f, .1f, out RaycastHit source, out RaycastHit first);
                // first counts as the floor only when its height is within .1 m of the expected
                // floor, whichever collider it belongs to.
                bool firstIsFloor = first.collider && Mathf.Abs(first.point.y - expectedFloor.y) <= .1f;
                if (supported && !firstIsFloor) {
                    blockedSamples++;
                    // Only the first obstruction and the first missing floor are logged in detail;
                    // the rest are only counted.
                    if (!loggedNativeObstruction) {
                        loggedNativeObstruction = true;
                        Plugin.Log.LogInfo("HIGHRISE ground support first prior blocker=" +
                            (first.collider ? first.collider.name : "none") + " firstHit=" +
                            first.point.ToString("F4") + " expectedFloor=" + expectedFloor.ToString("F4") +
                            " actualStaticFloor=" + source.point.ToString("F4") + " sourceCollider=" +
                            source.collider.name + " importedGeometry=True tolerance=0.1");
                    }
                }
                if (!supported) {
                    groundSupported = false; missingFloorSamples++;
                    if (!loggedMissingFloor) {
                        loggedMissingFloor = true;
                        Plugin.Log.LogWarning("HIGHRISE ground support missing imported floor node=" +
                            requested.ToString("F4") + " expectedFloor=" + expectedFloor.ToString("F4") +
                            " firstCollider=" + (first.collider ? first.collider.name : "none") +
                            " firstHit=" + first.point.ToString("F4") + " geometryRoot=" +
                            (validationGeometry ? validationGeometry.name : "missing") + " tolerance=0.1");
                    }
                }
            }
            Plugin.Log.LogInfo("HIGHRISE ground support importedFloorSupported=" + groundSupported +
                " nativeObjectObstructedSamples=" + blockedSamples + " unsupportedSamples=" + missingFloorSamples +
                " sampled=" + Ground.Count);
            // safe counts nodes still TeleporterOK after both boss teleporter filters.
            int safe = 0; foreach (NodeFlags f in GroundResult.flags) if ((f & NodeFlags.TeleporterOK) != 0) safe++;
            bool ok = groundSupported && (Layout.allowDisconnectedGroundSections || GroundResult.components == 1) && safe > 0 && AirResult.positions.Count > 0;
            File.WriteAllText(Path.Combine(Plugin.Folder, "highrise-physical-validation.json"), JsonConvert.SerializeObject(new {
                passed = ok, grounded = Ground.Count, links = GroundResult.links,
                navigationComponents = GroundResult.components,
                allowDisconnectedGroundSections = Layout.allowDisconnectedGroundSections,
                disconnectedGroundPolicy = Layout.allowDisconnectedGroundSections
                    ? "Only player-occupied sections admit ground character placement; graph gates restore after spawn."
                    : "Single connected ground section.",
                excluded = GroundResult.excluded,
                air = AirResult.positions.Count, safe, supported = groundSupported,
                bounds = new { center = new[] { PlayBounds.center.x, PlayBounds.center.y, PlayBounds.center.z },
                    size = new[] { PlayBounds.size.x, PlayBounds.size.y, PlayBounds.size.z } }
            }, Formatting.Indented));
            Plugin.Log.LogInfo("HIGHRISE TEST physical graph=" + ok + " teleporterSafeNodes=" + safe);
            return ok;
        }

        /// <summary>
        /// Renders test screenshots. Without a player, a free capture camera shoots the layout
        /// views, or three default views. With a player, it borrows a SceneCamera rig and culling
        /// mask, also shoots the player, and rates whether the native model can be seen. The camera
        /// stays disabled and is rendered by hand into a 1500×950 texture, and the finally block
        /// restores the rig and removes everything it created.
        /// </summary>
        internal void CaptureViews(CharacterBody player) {
            if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null) {
                Plugin.Log.LogInfo("HIGHRISE TEST graphics capture skipped=headless");
                return;
            }
            Shader customDeferred = GraphicsSettings.GetCustomShader(BuiltinShaderType.DeferredShading);
            Plugin.Log.LogInfo("HIGHRISE capture lighting activeScene=" +
                SceneManager.GetActiveScene().name + " ambientSH0=" + RenderSettings.ambientProbe[0, 0] + "," +
                RenderSettings.ambientProbe[1, 0] + "," + RenderSettings.ambientProbe[2, 0] +
                " deferredMode=" + GraphicsSettings.GetShaderMode(BuiltinShaderType.DeferredShading) +
                " customDeferred=" + (customDeferred ? customDeferred.name : "none"));
            // A template camera is looked for only when a player is given, so captures without a
            // player never move a gameplay rig.
            SceneCamera templateCamera = player ? FindObjectsOfType<SceneCamera>()
                .FirstOrDefault(candidate => candidate.cameraRigController && candidate.camera) : null;
            var go = new GameObject("Highrise | validation camera");
            CameraRigController rig = templateCamera ? templateCamera.cameraRigController : null;
            // The rig's pose is saved so the finally block can put it back after captures move it.
            Vector3 originalPosition = rig ? rig.transform.position : Vector3.zero;
            Quaternion originalRotation = rig ? rig.transform.rotation : Quaternion.identity;
            // Parented with its local pose kept, the capture camera follows the rig when
            // SetCapturePose moves it.
            if (rig) go.transform.SetParent(rig.transform, false);
            var camera = go.AddComponent<Camera>(); camera.enabled = false;
            camera.renderingPath = RenderingPath.DeferredShading; camera.allowHDR = true;
            camera.fieldOfView = 65f; camera.nearClipPlane = .1f;
            camera.farClipPlane = Mathf.Max(1000f, PlayBounds.size.magnitude * 3f);
            camera.depthTextureMode = DepthTextureMode.Depth; camera.clearFlags = CameraClearFlags.Skybox;
            camera.backgroundColor = new Color(.55f, .62f, .68f);
            if (templateCamera) {
                camera.cullingMask = templateCamera.camera.cullingMask;
                go.AddComponent<SceneCamera>();
            }
            // Uses a 24-bit depth buffer; the texture is created before use and released in the
            // finally block.
            var rt = new RenderTexture(1500, 950, 24, RenderTextureFormat.ARGB32); rt.Create(); camera.targetTexture = rt;
            try {
                float[][] views = Layout.captureViews;
                float[][] targets = Layout.captureTargets;
                if (views == null || views.Length == 0) {
                    // The defaults are two opposite diagonal views above the centre and one
                    // straight above it. With a horizontal extent of 100, they sit at the centre
                    // ±(80, 50, 80) and 100 m above the centre.
                    float radius = Mathf.Max(PlayBounds.extents.x, PlayBounds.extents.z);
                    Vector3 c = PlayBounds.center;
                    views = new[] { new[] { c.x - radius * .8f, c.y + radius * .5f, c.z - radius * .8f },
                    new[] { c.x + radius * .8f, c.y + radius * .5f, c.z + radius * .8f },
                    new[] { c.x, c.y + radius, c.z } };
                }
                for (int i = 0; i < views.Length; i++) {
                    Vector3 p = HighriseLayout.V(views[i]);
                    // A view with no matching target looks at the play centre.
                    Vector3 target = targets != null && i < targets.Length
                        ? HighriseLayout.V(targets[i]) : PlayBounds.center;
                    SetCapturePose(go, rig, p, target);
                    SaveCapture(camera, rt, "highrise-view-" + i + ".png");
                    if (!player && (i == 2 || i == 3)) {
                        // Source/local forward control: detects a black
                        // deferred material or render-texture compositor defect
                        // without placing a gameplay spawn marker in the arena.
                        camera.renderingPath = RenderingPath.Forward;
                        SaveCapture(camera, rt, "highrise-source-forward-" + i + ".png");
                        camera.renderingPath = RenderingPath.DeferredShading;
                    }
                }
                if (player) {
                    // The model pose is updated and physics synced so renderer bounds and line
                    // checks use the current position.
                    if (player.modelLocator) player.modelLocator.LateUpdate();
                    Physics.SyncTransforms();
                    Vector3 target = player.corePosition + Vector3.up * .3f;
                    Vector3 p = ChooseActorCamera(player, target);
                    SetCapturePose(go, rig, p, target);
                    // The capture counts only if nothing on the world mask lies between the core
                    // and the camera position.
                    bool coreClear = !Physics.Linecast(player.corePosition, camera.transform.position,
                        LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
                    SaveCapture(camera, rt, "highrise-native-player.png");
                    CharacterModel native = player.modelLocator && player.modelLocator.modelTransform
                        ? player.modelLocator.modelTransform.GetComponent<CharacterModel>() : null;
                    int renderers = 0, supported = 0; Plane[] frustum = GeometryUtility.CalculateFrustumPlanes(camera);
                    // A renderer counts as supported when it is enabled and active, every material
                    // has a supported shader, its layer is in the culling mask, and its bounds are
                    // inside the camera frustum.
                    if (native) foreach (CharacterModel.RendererInfo info in native.baseRendererInfos) {
                        Renderer r = info.renderer; if (!r || !r.enabled || !r.gameObject.activeInHierarchy) continue;
                        renderers++; bool deferredShaders = true;
                        foreach (Material material in r.sharedMaterials)
                            if (!material || !material.shader || !material.shader.isSupported) deferredShaders = false;
                        if (deferredShaders && (camera.cullingMask & (1 << r.gameObject.layer)) != 0 &&
                            GeometryUtility.TestPlanesAABB(frustum, r.bounds)) supported++;
                    }
                    // Ready needs the template camera, the model, Visible visibility, at least one
                    // supported renderer and a clear line from the core.
                    NativePlayerRenderReady = templateCamera && native && native.visibility == VisibilityLevel.Visible &&
                        supported > 0 && coreClear;
                    Plugin.Log.LogInfo("HIGHRISE TEST native player render=" + NativePlayerRenderReady + " body=" + player.name +
                        " renderers=" + renderers + " visibleSupportedRenderers=" + supported + " unoccludedCore=" + coreClear +
                        " camera=" + camera.transform.position.ToString("F4") + " actorCore=" + player.corePosition.ToString("F4") +
                        " visibility=" + (native ? native.visibility.ToString() : "missing"));
                }
            } finally {
                // RenderTexture.active and the target texture are cleared before the texture is
                // released, so SaveCapture's texture is not left bound.
                RenderTexture.active = null; camera.targetTexture = null;
                // Restored even when a capture throws.
                if (rig) { rig.transform.position = originalPosition; rig.transform.rotation = originalRotation; }
                rt.Release(); UnityEngine.Object.Destroy(rt); UnityEngine.Object.Destroy(go);
                // Native remote-render code reads this global even when the
                // capture camera is neither enabled nor inside SceneCamera.Awake.
                if (templateCamera) SceneCamera._camera = templateCamera.camera;
            }
        }

        /// <summary>
        /// Tries 8 directions 45° apart at radii of 9, 7.5 and 6 m, 2.4 m above the target. It
        /// returns the first candidate with clear lines from the core and from the target and no
        /// world within .2 m. The first direction is that of (-7, -9) in X and Z, so the first
        /// candidate sits about (-5.5, 2.4, -7.1) from the target. If all 24 fail, a fixed offset
        /// is returned.
        /// </summary>
        static Vector3 ChooseActorCamera(CharacterBody player, Vector3 target) {
            Vector3 fallback = target + new Vector3(-4f, 2.4f, -4.5f);
            float baseAngle = Mathf.Atan2(-9f, -7f);
            float[] radii = { 9f, 7.5f, 6f };
            for (int r = 0; r < radii.Length; r++) {
                float radius = radii[r];
                for (int i = 0; i < 8; i++) {
                    float angle = baseAngle + i * Mathf.PI * .25f;
                    Vector3 candidate = target + new Vector3(Mathf.Cos(angle) * radius, 2.4f, Mathf.Sin(angle) * radius);
                    if (Physics.Linecast(player.corePosition, candidate, LayerIndex.world.mask, QueryTriggerInteraction.Ignore) ||
                        Physics.Linecast(target, candidate, LayerIndex.world.mask, QueryTriggerInteraction.Ignore) ||
                        Physics.CheckSphere(candidate, .2f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) continue;
                    return candidate;
                }
            }
            Plugin.Log.LogWarning("HIGHRISE native actor camera has no clear 6-9m candidate; capture remains diagnostic and occlusion check can fail.");
            return fallback;
        }

        /// <summary>
        /// With a rig, the rig takes the pose and the camera is zeroed locally so it matches;
        /// without one, the camera itself is placed.
        /// </summary>
        static void SetCapturePose(GameObject go, CameraRigController rig, Vector3 p, Vector3 target) {
            if (rig) {
                rig.transform.position = p; rig.transform.LookAt(target);
                go.transform.localPosition = Vector3.zero; go.transform.localRotation = Quaternion.identity;
            } else {
                go.transform.position = p; go.transform.LookAt(target);
            }
        }
        /// <summary>
        /// Renders, then reads the whole target, which must be the active render texture, into an
        /// RGB texture. It writes that as a PNG in the plugin folder and destroys the texture,
        /// leaving RenderTexture.active set for the caller to clear.
        /// </summary>
        static void SaveCapture(Camera camera, RenderTexture rt, string filename) {
            camera.Render();
            // One throwaway deferred pass releases Unity's render-surface state before readback.
            camera.Render();
            RenderTexture.active = rt; var image = new Texture2D(rt.width, rt.height, TextureFormat.RGB24, false);
            image.ReadPixels(new Rect(0, 0, rt.width, rt.height), 0, 0); image.Apply();
            File.WriteAllBytes(Path.Combine(Plugin.Folder, filename), image.EncodeToPNG()); UnityEngine.Object.Destroy(image);
        }
        /// <summary>
        /// Collects the Vagrant card used for fallbacks, plus the removed and fallback entries as
        /// selection/category/card paths, for the pool log.
        /// </summary>
        sealed class MonsterPoolAudit {
            internal DirectorCard vagrant;
            internal readonly List<string> removed = new List<string>(), fallbacks = new List<string>();
        }
    }
}
