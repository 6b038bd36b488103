// Stand-in for the game's stage world (RoR2, RoR2.Navigation): hulls, node graphs, layers, map
// zones, body placement and the physics helpers the game adds.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    public enum HullClassification { Human, Golem, BeetleQueen, Count }

    [Flags]
    public enum HullMask { None = 0, Human = 1, Golem = 2, BeetleQueen = 4 }

    public struct HullDef
    {
        public float radius, height;

        public static HullDef Find(HullClassification hull)
        {
            switch (hull)
            {
                case HullClassification.Human: return new HullDef { radius = .5f, height = 2f };
                case HullClassification.Golem: return new HullDef { radius = 1.8f, height = 8f };
                default: return new HullDef { radius = 5f, height = 10f };
            }
        }
    }

    public struct LayerIndex
    {
        public int intVal;
        public LayerMask mask => 1 << intVal;

        public static readonly LayerIndex defaultLayer = new LayerIndex { intVal = 0 };
        public static readonly LayerIndex body = new LayerIndex { intVal = 8 };
        public static readonly LayerIndex world = new LayerIndex { intVal = 11 };
        public static readonly LayerIndex collideWithCharacterHullOnly = new LayerIndex { intVal = 14 };
        public static readonly LayerIndex fakeActor = new LayerIndex { intVal = 20 };

        public static class CommonMasks
        {
            public static readonly LayerMask characterBodiesOrDefault = body.mask | defaultLayer.mask;
            public static readonly LayerMask fakeActorLayers = fakeActor.mask;
        }
    }

    public sealed class SerializableBitArray
    {
        private readonly bool[] bits;
        public SerializableBitArray(int length) { bits = new bool[length]; }
        public bool this[int index] { get => bits[index]; set => bits[index] = value; }
    }

    /// <summary>
    /// Unlike the game's MapZone, this stub has no trigger handlers, so bodies that cross it are
    /// never moved; it only answers Contains.
    /// </summary>
    public sealed class MapZone : MonoBehaviour
    {
        public enum TriggerType { TriggerExit, TriggerEnter }
        public enum ZoneType { OutOfBounds, KickOutPlayers }
        internal static readonly List<MapZone> instances = new List<MapZone>();
        public TriggerType triggerType;
        public ZoneType zoneType;

        private void OnEnable() => instances.Add(this);
        private void OnDisable() => instances.Remove(this);

        internal bool Contains(Vector3 point)
        {
            var box = GetComponent<BoxCollider>();
            Vector3 local = transform.InverseTransformPoint(point) - box.center;
            return Mathf.Abs(local.x) <= box.size.x * .5f && Mathf.Abs(local.y) <= box.size.y * .5f &&
                   Mathf.Abs(local.z) <= box.size.z * .5f;
        }
    }

    public static class Util
    {
        // Out of bounds means inside a zone entered to fall out, or outside a zone left to fall out.
        public static bool IsPositionWithinMapBounds(Vector3 position)
        {
            foreach (MapZone zone in MapZone.instances)
                if (zone.zoneType == MapZone.ZoneType.OutOfBounds &&
                    zone.Contains(position) == (zone.triggerType == MapZone.TriggerType.TriggerEnter)) return false;
            return true;
        }

        public static Quaternion QuaternionSafeLookRotation(Vector3 forward) =>
            forward.sqrMagnitude > 1e-8f ? Quaternion.LookRotation(forward) : Quaternion.identity;
    }

    public static class HGPhysics
    {
        public static bool DoesOverlapSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Physics.CheckSphere(position, radius, layerMask, queryTriggerInteraction);
    }

    public struct BodyPlacementHelper
    {
        public struct Result
        {
            public Vector3 bodyPosition;
            public Quaternion bodyRotation;
        }

        public CharacterBody body;
        public Vector3 spawnPointPosition;
        public Quaternion spawnPointRotation;

        // The body's feet land on the spawn point.
        public void GetSpawnTransformation(ref Result result)
        {
            result.bodyRotation = spawnPointRotation;
            result.bodyPosition = spawnPointPosition - spawnPointRotation * (body.footPosition - body.transform.position);
        }
    }
}

namespace RoR2.Navigation
{
    [Flags]
    public enum NodeFlags : byte { None = 0, NoCeiling = 1, TeleporterOK = 2, NoCharacterSpawn = 4, NoChestSpawn = 8, NoShrineSpawn = 16 }

    public sealed class MapNodeGroup : MonoBehaviour
    {
        public enum GraphType { Ground, Air, Rail }
    }

    public sealed class NodeGraph : ScriptableObject
    {
        public struct NodeIndex
        {
            public int nodeIndex;
            public NodeIndex(int nodeIndex) { this.nodeIndex = nodeIndex; }
        }

        public struct LinkListIndex
        {
            public int index;
            public uint size;
        }

        public struct Node
        {
            public Vector3 position;
            public LinkListIndex linkListIndex;
            public HullMask forbiddenHulls;
            public SerializableBitArray lineOfSightMask;
            public NodeFlags flags;
            public byte gateIndex;
        }

        public struct Link
        {
            public NodeIndex nodeIndexA, nodeIndexB;
            public float distanceScore, minJumpHeight, maxSlope;
            public int hullMask, jumpHullMask;
            public byte gateIndex;
        }

        [SerializeField] private Node[] nodes = new Node[0];
        [SerializeField] private Link[] links = new Link[0];
        [SerializeField] private List<string> gateNames;
        // Gate state is runtime-only, so a copy starts from the defaults.
        [NonSerialized] private bool[] openGates;

        internal Node[] Nodes => nodes;
        internal bool IsGateOpen(byte gate) => openGates[gate];

        // Gate 0 is the unnamed default and starts open; gates already given are kept.
        private void Awake()
        {
            if (gateNames == null) gateNames = new List<string> { "" };
            if (openGates == null)
            {
                openGates = new bool[256];
                openGates[0] = true;
            }
        }
    }
}
