// Stand-in for R2API: language tokens, and stage registration into the game's scene groups of the
// stage's order.
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace R2API
{
    /// <summary>
    /// The texture is ignored and a blank material returned, while R2API's version builds the Seer
    /// material from that texture.
    /// </summary>
    public static class LanguageAPI
    {
        public static void Add(string key, string value) => Language.strings[key] = value;
    }

    public static class StageRegistration
    {
        public static void RegisterSceneDefToNormalProgression(SceneDef sceneDef, float weight = 1f, bool preLoop = true, bool postLoop = true)
        {
            if (preLoop) AddTo("RoR2/Base/SceneGroups/sgStage" + sceneDef.stageOrder + ".asset", sceneDef, weight);
            if (postLoop) AddTo("RoR2/Base/SceneGroups/loopSgStage" + sceneDef.stageOrder + ".asset", sceneDef, weight);
        }

        private static void AddTo(string address, SceneDef sceneDef, float weight)
        {
            SceneCollection group = Addressables.LoadAssetAsync<SceneCollection>(address).WaitForCompletion();
            group.entries.Add(new SceneCollection.SceneEntry { sceneDef = sceneDef, weight = weight });
        }

        public static Material MakeBazaarSeerMaterial(Texture2D texture) => new Material();
    }
}
