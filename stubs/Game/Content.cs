// Stand-in for the game's content (RoR2): scene definitions and groups, content packs and their
// loading, language strings, catalogs of bodies and masters, and the catalog of assets by address.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using RoR2.ContentManagement;
using RoR2.Navigation;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace HG
{
    public struct ReadOnlyArray<T> : IEnumerable<T>
    {
        private readonly T[] items;
        public ReadOnlyArray(T[] items) { this.items = items; }
        public int Length => items.Length;
        public T this[int index] => items[index];
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
    }
}

namespace ExpansionManagement
{
    public sealed class ExpansionDef : ScriptableObject { }
}

namespace RoR2
{
    public enum SceneType { Invalid = -1, Menu, Stage, Cutscene, Intermission }

    public sealed class SceneDef : ScriptableObject
    {
        public string cachedName, baseSceneNameOverride, nameToken, subtitleToken, loreToken, portalSelectionMessageString;
        public AssetReference sceneAddress, dioramaPrefabAddress, previewTextureReference, portalMaterialReference;
        public int stageOrder;
        public SceneType sceneType;
        public global::ExpansionManagement.ExpansionDef requiredExpansion;
        public SceneCollection destinationsGroup, loopedDestinationsGroup;
        public bool isOfflineScene, suppressPlayerEntry, suppressNpcEntry, blockOrbitalSkills, hasSafeStart,
            shouldIncludeInLogbook, filterOutOfBazaar;
        public GameObject dioramaPrefab;
        public Texture previewTexture;
        public Material portalMaterial;
    }

    public sealed class SceneCollection : ScriptableObject
    {
        public struct SceneEntry
        {
            public SceneDef sceneDef;
            public float weight;
        }

        internal List<SceneEntry> entries = new List<SceneEntry>();
        public HG.ReadOnlyArray<SceneEntry> sceneEntries => new HG.ReadOnlyArray<SceneEntry>(entries.ToArray());
    }

    public static class Language
    {
        internal static readonly Dictionary<string, string> strings = new Dictionary<string, string>();
        public static string GetString(string token) => strings.TryGetValue(token, out string text) ? text : token;
    }

    public static class RoR2Application
    {
        public static event Action onLoad;
        public static WaitForEndOfFrame CachedCoroutineWaitForEndOfFrame = new WaitForEndOfFrame();
        internal static void Loaded() => onLoad?.Invoke();
    }

    public enum BodyIndex { None = -1 }
    public enum ItemIndex { None = -1 }

    public static class BodyCatalog
    {
        public static BodyIndex FindBodyIndex(string bodyName) =>
            (BodyIndex)AssetCatalog.bodies.FindIndex(body => body.name == bodyName);
        public static GameObject GetBodyPrefab(BodyIndex index) =>
            index >= 0 && (int)index < AssetCatalog.bodies.Count ? AssetCatalog.bodies[(int)index] : null;
    }

    public static class MasterCatalog
    {
        public struct MasterIndex { internal int value; }
        public static GameObject GetMasterPrefab(MasterIndex index) =>
            index.value >= 0 && index.value < AssetCatalog.masters.Count ? AssetCatalog.masters[index.value] : null;
    }

    public sealed class ItemDef : ScriptableObject { public ItemIndex itemIndex; }
    public sealed class BuffDef : ScriptableObject { }

    public static class RoR2Content
    {
        public static class Items { public static ItemDef Feather = ScriptableObject.CreateInstance<ItemDef>(); }
        public static class Buffs { public static BuffDef HiddenInvincibility = ScriptableObject.CreateInstance<BuffDef>(); }
    }

    /// <summary>
    /// The game's assets that the plugin loads by address: scene definitions and groups, the
    /// classic run, the foggyswamp pools with their cards, masters and bodies, and the stage's
    /// interactable cards. All are built once, as assets outside any scene.
    /// </summary>
    internal static class AssetCatalog
    {
        internal static readonly List<GameObject> bodies = new List<GameObject>(), masters = new List<GameObject>();
        private static readonly Dictionary<string, object> assets = new Dictionary<string, object>();
        internal static GameObject playerMaster;

        static AssetCatalog()
        {
            SceneCollection stage1 = Group("sgStage1"), loopStage1 = Group("loopSgStage1");
            SceneCollection stage2 = Group("sgStage2"), loopStage2 = Group("loopSgStage2");
            SceneDef blackbeach = Scene("blackbeach", 1, stage2, loopStage2);
            SceneDef foggyswamp = Scene("foggyswamp", 2, Group("sgStage3"), Group("loopSgStage3"));
            assets["RoR2/Base/foggyswamp/foggyswamp.asset"] = foggyswamp;
            foreach (SceneCollection group in new[] { stage1, loopStage1 }) group.entries.Add(new SceneCollection.SceneEntry { sceneDef = blackbeach, weight = 1 });
            foreach (SceneCollection group in new[] { stage2, loopStage2 }) group.entries.Add(new SceneCollection.SceneEntry { sceneDef = foggyswamp, weight = 1 });

            var run = new GameObject("ClassicRun", true);
            run.AddComponent<Run>().startingSceneGroup = stage1;
            assets["RoR2/Base/ClassicRun/ClassicRun.prefab"] = run;

            playerMaster = Master("CommandoMaster", Body("CommandoBody", HullClassification.Human, .5f, 2f, false));
            playerMaster.AddComponent<PlayerCharacterMasterController>();
            Body("BeetleGuardBody", HullClassification.Golem, 1.5f, 4f, false);
            CharacterSpawnCard vagrant = Card("cscVagrant", Body("VagrantBody", HullClassification.BeetleQueen, 3f, 6f, true),
                HullClassification.BeetleQueen, MapNodeGroup.GraphType.Air);
            CharacterSpawnCard titan = Card("cscTitanBlackBeach", Body("TitanBody", HullClassification.Golem, 3f, 12f, true),
                HullClassification.BeetleQueen, MapNodeGroup.GraphType.Ground);
            CharacterSpawnCard queen = Card("cscBeetleQueen", Body("BeetleQueen2Body", HullClassification.BeetleQueen, 4f, 8f, true),
                HullClassification.BeetleQueen, MapNodeGroup.GraphType.Ground);
            CharacterSpawnCard golem = Card("cscGolem", Body("GolemBody", HullClassification.Golem, 1.5f, 5f, false),
                HullClassification.Golem, MapNodeGroup.GraphType.Ground);
            CharacterSpawnCard beetle = Card("cscBeetle", Body("BeetleBody", HullClassification.Human, .5f, 1.5f, false),
                HullClassification.Human, MapNodeGroup.GraphType.Ground);
            CharacterSpawnCard lemurian = Card("cscLemurian", Body("LemurianBody", HullClassification.Human, .5f, 2f, false),
                HullClassification.Human, MapNodeGroup.GraphType.Ground);
            assets["RoR2/Base/foggyswamp/dpFoggySwampMonsters.asset"] = Pool("dpFoggySwampMonsters", Selection("dccsFoggySwampMonsters",
                ("Champions", new SpawnCard[] { vagrant, titan, queen }), ("Minibosses", new SpawnCard[] { golem }),
                ("Basic Monsters", new SpawnCard[] { beetle, lemurian })));

            InteractableSpawnCard chest = Interactable<PurchaseInteraction>("iscChest1", "Chest1");
            assets["RoR2/Base/foggyswamp/dpFoggySwampInteractables.asset"] = Pool("dpFoggySwampInteractables",
                Selection("dccsFoggySwampInteractables", ("Chests", new SpawnCard[] { chest })));
            assets["RoR2/Base/Teleporters/iscTeleporter.asset"] = Interactable<TeleporterInteraction>("iscTeleporter", "Teleporter1");
            assets["RoR2/CU8/LemurianEgg/iscLemurianEgg.asset"] = Interactable<PurchaseInteraction>("iscLemurianEgg", "LemurianEgg");
        }

        internal static object Load(string address) => assets.TryGetValue(address, out object asset)
            ? asset : throw new KeyNotFoundException("No asset at address " + address);

        private static SceneCollection Group(string name)
        {
            var group = ScriptableObject.CreateInstance<SceneCollection>();
            group.name = name;
            return (SceneCollection)(assets["RoR2/Base/SceneGroups/" + name + ".asset"] = group);
        }

        private static SceneDef Scene(string name, int order, SceneCollection next, SceneCollection loopNext)
        {
            var def = ScriptableObject.CreateInstance<SceneDef>();
            def.name = def.cachedName = name;
            def.stageOrder = order;
            def.sceneType = SceneType.Stage;
            def.destinationsGroup = next;
            def.loopedDestinationsGroup = loopNext;
            return def;
        }

        // A body stands on its capsule's bottom, as the game's bodies are placed by their feet.
        private static GameObject Body(string name, HullClassification hull, float radius, float height, bool champion)
        {
            var go = new GameObject(name, true) { layer = LayerIndex.body.intVal };
            CapsuleCollider capsule = go.AddComponent<CapsuleCollider>();
            capsule.radius = radius;
            capsule.height = height;
            CharacterBody body = go.AddComponent<CharacterBody>();
            body.isChampion = champion;
            body.hullClassification = hull;
            body.bodyIndex = (BodyIndex)bodies.Count;
            body.baseMoveSpeed = 7f;
            go.AddComponent<HealthComponent>();
            go.AddComponent<TeamComponent>();
            go.AddComponent<InputBankTest>();
            go.AddComponent<CharacterMotor>();
            go.AddComponent<EntityStateMachine>();
            bodies.Add(go);
            return go;
        }

        private static GameObject Master(string name, GameObject body)
        {
            var go = new GameObject(name, true);
            CharacterMaster master = go.AddComponent<CharacterMaster>();
            master.bodyPrefab = body;
            master.masterIndex = new MasterCatalog.MasterIndex { value = masters.Count };
            masters.Add(go);
            return go;
        }

        private static CharacterSpawnCard Card(string name, GameObject body, HullClassification hull, MapNodeGroup.GraphType graph)
        {
            var card = ScriptableObject.CreateInstance<CharacterSpawnCard>();
            card.name = name;
            card.prefab = Master(body.name.Replace("Body", "Master"), body);
            card.hullSize = hull;
            card.nodeGraphType = graph;
            return card;
        }

        private static InteractableSpawnCard Interactable<T>(string cardName, string prefabName) where T : Component
        {
            var card = ScriptableObject.CreateInstance<InteractableSpawnCard>();
            card.name = cardName;
            card.prefab = new GameObject(prefabName, true);
            card.prefab.AddComponent<T>();
            return card;
        }

        private static DirectorCardCategorySelection Selection(string name, params (string, SpawnCard[])[] categories)
        {
            var selection = ScriptableObject.CreateInstance<DirectorCardCategorySelection>();
            selection.name = name;
            selection.categories = categories.Select(c => new DirectorCardCategorySelection.Category
            {
                name = c.Item1, selectionWeight = 1,
                cards = c.Item2.Select(card => new DirectorCard { spawnCard = card, selectionWeight = 1 }).ToArray()
            }).ToArray();
            return selection;
        }

        private static DccsPool Pool(string name, DirectorCardCategorySelection selection)
        {
            var pool = ScriptableObject.CreateInstance<DccsPool>();
            pool.name = name;
            pool.poolCategories = new[]
            {
                new DccsPool.Category
                {
                    name = "Standard", categoryWeight = 1,
                    alwaysIncluded = new[] { new DccsPool.PoolEntry { dccs = selection, weight = 1 } },
                    includedIfNoConditionsMet = new DccsPool.PoolEntry[0],
                    includedIfConditionsMet = new DccsPool.ConditionalPoolEntry[0]
                }
            };
            return pool;
        }
    }
}

namespace RoR2.ContentManagement
{
    public sealed class NamedAssetCollection<T>
    {
        internal readonly List<T> items = new List<T>();
        public void Add(T[] assets) => items.AddRange(assets);
        public bool Contains(T asset) => items.Contains(asset);
    }

    public sealed class ContentPack
    {
        public NamedAssetCollection<SceneDef> sceneDefs { get; } = new NamedAssetCollection<SceneDef>();
        /// <summary>
        /// Copies only scene definitions, while the game's Copy carries over every asset collection
        /// of the pack.
        /// </summary>
        public static void Copy(ContentPack src, ContentPack dest) => dest.sceneDefs.Add(src.sceneDefs.items.ToArray());
    }

    public class ContentPackLoadArgs
    {
        public void ReportProgress(float progress) { }
    }

    public sealed class LoadStaticContentAsyncArgs : ContentPackLoadArgs { }
    public sealed class GetContentPackAsyncArgs : ContentPackLoadArgs { public ContentPack output { get; } = new ContentPack(); }
    public sealed class FinalizeAsyncArgs : ContentPackLoadArgs { }

    public interface IContentPackProvider
    {
        string identifier { get; }
        IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args);
        IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args);
        IEnumerator FinalizeAsync(FinalizeAsyncArgs args);
    }

    public static class ContentManager
    {
        public delegate void AddContentPackProviderDelegate(IContentPackProvider provider);
        public static event Action<AddContentPackProviderDelegate> collectContentPackProviders;
        private static readonly List<ContentPack> loaded = new List<ContentPack>();
        public static IReadOnlyList<ContentPack> allLoadedContentPacks => loaded;

        /// <summary>Runs every registered provider through its three steps, then tells the game it has loaded.</summary>
        public static void LoadContent()
        {
            var providers = new List<IContentPackProvider>();
            collectContentPackProviders?.Invoke(providers.Add);
            foreach (IContentPackProvider provider in providers)
            {
                Drain(provider.LoadStaticContentAsync(new LoadStaticContentAsyncArgs()));
                var args = new GetContentPackAsyncArgs();
                Drain(provider.GenerateContentPackAsync(args));
                loaded.Add(args.output);
                Drain(provider.FinalizeAsync(new FinalizeAsyncArgs()));
            }
            RoR2Application.Loaded();
        }

        private static void Drain(IEnumerator step)
        {
            while (step.MoveNext()) { }
        }
    }
}
