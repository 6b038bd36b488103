// Stand-in for the game's stage directors (RoR2): scene info, stage pools and cards, spawn
// placement on the node graphs, and the combat director's waves. Scene population, interactables
// and the teleporter event are not rebuilt.
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2.Navigation;
using UnityEngine;

namespace RoR2
{
    public struct RangeFloat
    {
        public float min, max;
    }

    /// <summary>The xoroshiro128+ generator, seeded through splitmix64.</summary>
    public sealed class Xoroshiro128Plus
    {
        private ulong s0, s1;

        public Xoroshiro128Plus(ulong seed)
        {
            s0 = SplitMix(ref seed);
            s1 = SplitMix(ref seed);
        }

        private static ulong SplitMix(ref ulong state)
        {
            ulong z = state += 0x9E3779B97F4A7C15UL;
            z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
            z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
            return z ^ (z >> 31);
        }

        public ulong nextUlong
        {
            get
            {
                ulong a = s0, b = s1, result = a + b;
                b ^= a;
                s0 = (a << 24 | a >> 40) ^ b ^ (b << 16);
                s1 = b << 37 | b >> 27;
                return result;
            }
        }

        public float nextNormalizedFloat => (nextUlong >> 40) / (float)(1UL << 24);
        public float RangeFloat(float min, float max) => min + (max - min) * nextNormalizedFloat;
        public int RangeInt(int minInclusive, int maxExclusive) => minInclusive + (int)(nextUlong % (ulong)(maxExclusive - minInclusive));
    }

    public sealed class SceneInfo : MonoBehaviour
    {
        public static SceneInfo instance { get; private set; }
        [SerializeField] private NodeGraph groundNodesAsset, airNodesAsset;
        public NodeGraph groundNodes { get; private set; }
        public NodeGraph airNodes { get; private set; }

        // The stage uses runtime copies, so its edits never reach the graph assets.
        private void Awake()
        {
            if (groundNodesAsset) groundNodes = Instantiate(groundNodesAsset);
            if (airNodesAsset) airNodes = Instantiate(airNodesAsset);
        }

        private void OnEnable() => instance = this;
        private void OnDisable() { if (instance == this) instance = null; }

        public NodeGraph GetNodeGraph(MapNodeGroup.GraphType type) =>
            type == MapNodeGroup.GraphType.Ground ? groundNodes : type == MapNodeGroup.GraphType.Air ? airNodes : null;
    }

    public sealed class ClassicStageInfo : MonoBehaviour
    {
        public struct BonusInteractibleCreditObject { }
        public static ClassicStageInfo instance { get; private set; }
        public int sceneDirectorInteractibleCredits, sceneDirectorMonsterCredits;
        public BonusInteractibleCreditObject[] bonusInteractibleCreditObjects;
        internal DccsPool monsterDccsPool, interactableDccsPool;

        public void SetMonsterDCCSP(DccsPool pool) => monsterDccsPool = pool;
        public void SetInteractableDCCSP(DccsPool pool) => interactableDccsPool = pool;
        private void OnEnable() => instance = this;
        private void OnDisable() { if (instance == this) instance = null; }
    }

    public sealed class DccsPool : ScriptableObject
    {
        public class PoolEntry
        {
            public DirectorCardCategorySelection dccs;
            public float weight;
        }

        public sealed class ConditionalPoolEntry : PoolEntry
        {
            public global::ExpansionManagement.ExpansionDef[] requiredExpansions;
        }

        public sealed class Category
        {
            public string name;
            public float categoryWeight;
            public PoolEntry[] alwaysIncluded, includedIfNoConditionsMet;
            public ConditionalPoolEntry[] includedIfConditionsMet;
        }

        public Category[] poolCategories;

        // The cards a director may draw from: the selections that need no condition.
        internal IEnumerable<DirectorCard> Cards() => poolCategories
            .SelectMany(c => c.alwaysIncluded.Concat(c.includedIfNoConditionsMet))
            .Where(e => e != null && e.dccs).SelectMany(e => e.dccs.categories).SelectMany(c => c.cards ?? new DirectorCard[0]);
    }

    public sealed class DirectorCardCategorySelection : ScriptableObject
    {
        public struct Category
        {
            public string name;
            public float selectionWeight;
            public DirectorCard[] cards;
        }

        public Category[] categories;
        public List<global::ExpansionManagement.ExpansionDef> expansionsInEffect;
    }

    public sealed class DirectorCard
    {
        public SpawnCard spawnCard;
        public int selectionWeight;
        public SpawnCard GetSpawnCard() => spawnCard;
    }

    public abstract class SpawnCard : ScriptableObject
    {
        public struct SpawnResult
        {
            public GameObject spawnedInstance;
            public DirectorSpawnRequest spawnRequest;
            public Vector3 position;
            public Quaternion rotation;
            public bool success;
        }

        public static event Action<SpawnResult> onSpawnedServerGlobal;
        public GameObject prefab;
        public HullClassification hullSize;
        public MapNodeGroup.GraphType nodeGraphType;
        public NodeFlags requiredFlags, forbiddenFlags;

        internal abstract GameObject Spawn(Vector3 position, DirectorSpawnRequest request);
        internal static void Report(SpawnResult result) => onSpawnedServerGlobal?.Invoke(result);
    }

    public sealed class CharacterSpawnCard : SpawnCard
    {
        internal override GameObject Spawn(Vector3 position, DirectorSpawnRequest request)
        {
            GameObject go = Instantiate(prefab, position, Quaternion.identity);
            CharacterMaster master = go.GetComponent<CharacterMaster>();
            master.teamIndex = request.teamIndexOverride ?? TeamIndex.Monster;
            master.SpawnBody(position, Quaternion.identity);
            return go;
        }
    }

    public sealed class InteractableSpawnCard : SpawnCard
    {
        internal override GameObject Spawn(Vector3 position, DirectorSpawnRequest request) =>
            Instantiate(prefab, position, Quaternion.identity);
    }

    public sealed class DirectorPlacementRule
    {
        public enum PlacementMode { Direct, Approximate, Random }
        public PlacementMode placementMode;
        public Transform spawnOnTarget;
        public float minDistance, maxDistance;
        public bool preventOverhead;
    }

    public sealed class DirectorSpawnRequest
    {
        public SpawnCard spawnCard;
        public DirectorPlacementRule placementRule;
        public Xoroshiro128Plus rng;
        public TeamIndex? teamIndexOverride;
        public bool ignoreTeamMemberLimit;
        public GameObject summonerBodyObject;
        public Action<SpawnCard.SpawnResult> onSpawnedServer;

        public DirectorSpawnRequest(SpawnCard spawnCard, DirectorPlacementRule placementRule, Xoroshiro128Plus rng)
        {
            this.spawnCard = spawnCard;
            this.placementRule = placementRule;
            this.rng = rng;
        }
    }

    public sealed class DirectorCore : MonoBehaviour
    {
        public static DirectorCore instance { get; private set; }
        private void OnEnable() => instance = this;
        private void OnDisable() { if (instance == this) instance = null; }

        public GameObject TrySpawnObject(DirectorSpawnRequest request) =>
            On.RoR2.DirectorCore.Run(this, request, (self, r) => self.Place(r));

        // A node qualifies when it allows the card's hull and flags, its gate is open, and it lies
        // in the placement rule's band around the target.
        private GameObject Place(DirectorSpawnRequest request)
        {
            SpawnCard card = request.spawnCard;
            NodeGraph graph = card && SceneInfo.instance ? SceneInfo.instance.GetNodeGraph(card.nodeGraphType) : null;
            if (!graph) return null;
            DirectorPlacementRule rule = request.placementRule;
            Vector3 target = rule.spawnOnTarget ? rule.spawnOnTarget.position : Vector3.zero;
            var candidates = new List<int>();
            NodeGraph.Node[] nodes = graph.Nodes;
            for (int i = 0; i < nodes.Length; i++)
            {
                if (((int)nodes[i].forbiddenHulls & (1 << (int)card.hullSize)) != 0 ||
                    (nodes[i].flags & card.forbiddenFlags) != 0 || (nodes[i].flags & card.requiredFlags) != card.requiredFlags ||
                    !graph.IsGateOpen(nodes[i].gateIndex)) continue;
                Vector3 delta = nodes[i].position - target;
                float distance = delta.magnitude;
                if (rule.placementMode == DirectorPlacementRule.PlacementMode.Approximate &&
                    (distance < rule.minDistance || distance > rule.maxDistance ||
                     rule.preventOverhead && delta.y > distance * .70710677f)) continue;
                candidates.Add(i);
            }
            // No team-size cap is applied here, so the request's ignoreTeamMemberLimit is never
            // read, unlike the game's director core.
            if (candidates.Count == 0) return null;
            // Every qualifying node is equally likely. Only Approximate mode checks distance, so
            // in Direct mode the object goes on any qualifying node, not onto the target as in the
            // game.
            Vector3 position = nodes[candidates[request.rng.RangeInt(0, candidates.Count)]].position;
            GameObject spawned = card.Spawn(position, request);
            var result = new SpawnCard.SpawnResult
            {
                spawnedInstance = spawned, spawnRequest = request, position = position,
                rotation = Quaternion.identity, success = spawned
            };
            request.onSpawnedServer?.Invoke(result);
            SpawnCard.Report(result);
            return spawned;
        }
    }

    public sealed class SceneDirector : MonoBehaviour
    {
        public static event Action<SceneDirector> onPostPopulateSceneServer;
        public bool usePlacedSpawnPoints;
        public SpawnCard teleporterSpawnCard;
        public DirectorCard lumerianEgg;
        public float expRewardCoefficient, eliteBias, spawnDistanceMultiplier;
    }

    /// <summary>
    /// Once per money wave interval it asks the director core for one card of the stage's
    /// monster pool near a living player. Credits and elites are not rebuilt.
    /// </summary>
    public sealed class CombatDirector : MonoBehaviour
    {
        public string customName;
        public float creditMultiplier, minSeriesSpawnInterval, maxSeriesSpawnInterval, minRerollSpawnInterval, maxRerollSpawnInterval;
        public RangeFloat[] moneyWaveIntervals;
        public bool skipSpawnIfTooCheap;
        private Xoroshiro128Plus rng;
        private float timer;

        private void Update()
        {
            if (!Run.instance || !DirectorCore.instance || !ClassicStageInfo.instance || moneyWaveIntervals == null) return;
            rng = rng ?? new Xoroshiro128Plus((ulong)GetInstanceID());
            if ((timer -= Time.deltaTime) > 0) return;
            timer = rng.RangeFloat(moneyWaveIntervals[0].min, moneyWaveIntervals[0].max);
            CharacterBody player = NetworkUser.readOnlyInstancesList.Select(u => u.master ? u.master.GetBody() : null)
                .FirstOrDefault(b => b && b.healthComponent.alive);
            DirectorCard[] cards = ClassicStageInfo.instance.monsterDccsPool.Cards().ToArray();
            if (!player || cards.Length == 0) return;
            var rule = new DirectorPlacementRule
            {
                placementMode = DirectorPlacementRule.PlacementMode.Approximate, spawnOnTarget = player.transform,
                minDistance = 0, maxDistance = 60
            };
            // Cards are drawn uniformly, so category and card selection weights, which the game's
            // director uses, have no effect here.
            DirectorCore.instance.TrySpawnObject(new DirectorSpawnRequest(cards[rng.RangeInt(0, cards.Length)].spawnCard, rule, rng));
        }
    }

    public sealed class SpawnPoint : MonoBehaviour { }
    public sealed class GlobalEventManager : MonoBehaviour { public static GlobalEventManager instance { get; private set; } private void OnEnable() => instance = this; }
    public sealed class PurchaseInteraction : MonoBehaviour { }
    public sealed class Interactor : MonoBehaviour { }

    public sealed class CombatSquad : MonoBehaviour
    {
        public int memberCount => readOnlyMembersList.Count;
        public IReadOnlyList<CharacterMaster> readOnlyMembersList { get; } = new List<CharacterMaster>();
    }

    public sealed class BossGroup : MonoBehaviour
    {
        public CombatSquad combatSquad => GetComponent<CombatSquad>();
    }

    public sealed class TeleporterInteraction : MonoBehaviour
    {
        public static TeleporterInteraction instance { get; private set; }
        /// <summary>
        /// Never charged in this stub: the charge stays at zero and beginning the interaction does
        /// nothing, unlike the game's teleporter.
        /// </summary>
        public bool isCharged => false;
        public float chargeFraction => 0f;
        public BossGroup bossGroup => GetComponent<BossGroup>();
        public void OnInteractionBegin(Interactor activator) { }
        private void OnEnable() => instance = this;
        private void OnDisable() { if (instance == this) instance = null; }
    }
}
