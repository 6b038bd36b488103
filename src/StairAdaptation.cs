/*
 * Builds an invisible collision ramp over one source stair, and only after proving the stair
 * geometry matches the ramp. Build gathers the enabled, non-trigger colliders under the scene root
 * named "Highrise Geometry". Grid raycasts along the stair line must each find a source tread
 * close beneath it, and Human-sized capsules along the same grid must each clear every source
 * collider. Only when both passes succeed does Build add a two-triangle MeshCollider on the world
 * layer under the given systems transform. Any failure is logged through Reject and returns false
 * without creating anything. StairAdaptationMeshLifetime destroys the generated mesh together with
 * its object.
 */
using RoR2;
using System.Collections.Generic;
using UnityEngine;

namespace MW2Highrise
{
    /// <summary>Adds a title-local, non-visual, single-purpose body envelope derived from source geometry at
    /// the exact influenceless source stair. It preserves walls, other routes, source art, and source colliders.</summary>
    internal static class StairAdaptation
    {
        private const string Name = "Highrise | lower source stair walking envelope";
        private static readonly Vector3 Low = new Vector3(-34.7472f, 67.2592f, 151.1808f);
        private static readonly Vector3 High = new Vector3(-34.7472f, 70.5104f, 144.6784f);
        /// <summary>
        /// HalfWidth is 6.5024/2 − 0.1 = 3.1512, so the ramp and its samples span 6.3024 across.
        /// </summary>
        private const float SourceWidth = 6.5024f, EdgeInset = .1f, HalfWidth = SourceWidth / 2 - EdgeInset;
        /// <summary>
        /// Radius and Height describe the test capsule, and FootSkin lifts it slightly above the
        /// ramp line.
        /// </summary>
        private const float Radius = .5f, Height = 2f, FootSkin = .02f;

        internal static bool Build(Transform systems)
        {
            if (!systems) throw new System.ArgumentNullException(nameof(systems));
            // An existing child with the ramp's name counts as success, so repeated calls never
            // stack a second ramp.
            if (systems.Find(Name)) return true;
            Transform root = null;
            foreach (var item in systems.gameObject.scene.GetRootGameObjects())
                if (item.name == "Highrise Geometry") root = item.transform;
            if (!root) { Reject("source geometry root missing"); return false; }
            var sourceColliders = new HashSet<Collider>();
            foreach (var candidate in root.GetComponentsInChildren<Collider>())
                if (candidate.enabled && !candidate.isTrigger) sourceColliders.Add(candidate);
            if (sourceColliders.Count == 0) { Reject("no active source colliders"); return false; }
            // Syncing transforms first makes recent transform changes visible to the physics
            // queries below.
            Physics.SyncTransforms();
            float length = Vector3.Distance(Low, High), width = SourceWidth - EdgeInset * 2;
            float worstStep = 0; int supported = 0, clear = 0;
            // Low to High is about 7.27 long (rise 3.2512, run 6.5024). That gives
            // ceil(7.27/0.2)=37 length and ceil(6.3024/0.5)=13 width segments, or 38×14=532
            // support samples.
            int lengthSegments = Mathf.CeilToInt(length / .2f), widthSegments = Mathf.CeilToInt(width / .5f);
            for (int i = 0; i <= lengthSegments; i++)
            {
                for (int j = 0; j <= widthSegments; j++)
                {
                    Vector3 sample = Vector3.Lerp(Low, High, i / (float)lengthSegments) +
                                     Vector3.right * Mathf.Lerp(-HalfWidth, HalfWidth, j / (float)widthSegments);
                    RaycastHit best = default;
                    float bestDistance = float.PositiveInfinity;
                    // Each ray starts 0.1 above the sample and reaches 0.28 below it; only source
                    // colliders count, and the nearest hit is kept.
                    foreach (var hit in Physics.RaycastAll(sample + Vector3.up * .1f, Vector3.down, .38f,
                                 LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                        if (sourceColliders.Contains(hit.collider) && hit.distance < bestDistance)
                        { best = hit; bestDistance = hit.distance; }
                    if (bestDistance == float.PositiveInfinity)
                    { Reject($"missing source tread at {sample}"); return false; }
                    // difference is how far the ramp line sits above the tread. It must lie
                    // between −0.03 and 0.215, and the surface normal's y must be at least 0.69 to
                    // count as a tread.
                    float difference = sample.y - best.point.y;
                    if (best.normal.y < .69f || difference < -.03f || difference > .215f)
                    {
                        Reject($"source tread outside envelope at {sample} hit={best.point} normal={best.normal} " +
                               $"difference={difference} collider={best.collider.name}"); return false;
                    }
                    worstStep = Mathf.Max(worstStep, difference); supported++;
                }
            }
            // The capsule pass uses 0.25 spacing: ceil(7.27/0.25)=30 segments, or 31×14=434
            // samples.
            lengthSegments = Mathf.CeilToInt(length / .25f);
            for (int i = 0; i <= lengthSegments; i++)
            {
                for (int j = 0; j <= widthSegments; j++)
                {
                    Vector3 foot = Vector3.Lerp(Low, High, i / (float)lengthSegments) +
                                   Vector3.right * Mathf.Lerp(-HalfWidth, HalfWidth, j / (float)widthSegments);
                    // The capsule's sphere centers sit at foot+0.52 and foot+1.52, so it occupies
                    // foot+0.02 to foot+2.02.
                    var hits = Physics.OverlapCapsule(foot + Vector3.up * (FootSkin + Radius), foot +
                                                     Vector3.up * (FootSkin + Radius + Height - Radius * 2), Radius,
                        LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
                    foreach (var hit in hits)
                        if (sourceColliders.Contains(hit)) { Reject($"full Human capsule blocked at {foot} collider={hit.name} bounds={hit.bounds} radius={Radius} height={Height} footSkin={FootSkin}"); return false; }
                    ++clear;
                }
            }
            // Nothing is created until every support and clearance sample has passed.
            var created = new GameObject(Name);
            created.layer = LayerIndex.world.intVal;
            created.transform.SetParent(systems, false);
            Vector3 left = Vector3.left * HalfWidth, right = Vector3.right * HalfWidth;
            var mesh = new Mesh { name = "Highrise | source stair envelope collision only" };
            // The object keeps a local identity transform under systems, so the world-space
            // corners are converted into its local space.
            mesh.vertices = new[] { created.transform.InverseTransformPoint(Low + left),
                created.transform.InverseTransformPoint(Low + right),
                created.transform.InverseTransformPoint(High + left),
                created.transform.InverseTransformPoint(High + right) };
            // Two triangles make one quad whose recalculated normals face upward.
            mesh.triangles = new[] { 0, 1, 2, 2, 1, 3 };
            mesh.RecalculateNormals(); mesh.RecalculateBounds();
            // The lifetime component ties destruction of this runtime mesh to the ramp object.
            created.AddComponent<StairAdaptationMeshLifetime>().mesh = mesh;
            var collider = created.AddComponent<MeshCollider>();
            collider.sharedMesh = mesh; collider.convex = false; collider.isTrigger = false;
            // A second sync makes the new collider visible to physics queries immediately.
            Physics.SyncTransforms();
            Plugin.Log.LogInfo("HIGHRISE stair adaptation created movementOnly=True renderers=0 " +
                "sourceArtUnchanged=True low=" + Low + " high=" + High + " width=" + width +
                " sourceWidth=" + SourceWidth + " edgeInset=" + EdgeInset +
                " slope=26.565 sourceRiser=.2032 sourceTread=.4064 maxMeasuredSourceDifference=" + worstStep +
                " permittedSourceTolerance=.215 supportSamples=" + supported +
                " fullHumanCapsuleSamples=" + clear + " sourceBrushProof=9180,9216,9215,9186,9223,9222,9221,9220,9238,9237,9227,9225,9239,9240,9244,9245,9246" +
                " nativeMovementValidationPending=True");
            return true;
        }

        /// <summary>
        /// Reject only logs; the caller returns false itself.
        /// </summary>
        private static void Reject(string reason) => Plugin.Log.LogWarning(
            "HIGHRISE stair adaptation rejected; no ramp created: " + reason +
            " nativeConnectivityAndMovementRemainUnproven=True");
    }

    /// <summary>
    /// Destroys the mesh assigned by Build when its GameObject is destroyed, since a mesh created
    /// at runtime is not freed with the object.
    /// </summary>
    internal sealed class StairAdaptationMeshLifetime : MonoBehaviour
    {
        internal Mesh mesh;
        private void OnDestroy() { if (mesh) Object.Destroy(mesh); }
    }
}
