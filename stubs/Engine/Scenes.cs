// Stand-in for the engine's scene management (UnityEngine.SceneManagement) and asset bundles: one
// loaded scene at a time beside the DontDestroyOnLoad scene; a bundle file lists its scene paths.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single }

    public struct Scene
    {
        internal readonly SceneManager.SceneData data;
        internal Scene(SceneManager.SceneData data) { this.data = data; }
        public string name => data?.name;
        public GameObject[] GetRootGameObjects() => data == null ? new GameObject[0] : data.roots.ToArray();
        public static bool operator ==(Scene a, Scene b) => a.data == b.data;
        public static bool operator !=(Scene a, Scene b) => a.data != b.data;
        public override bool Equals(object obj) => obj is Scene s && s == this;
        public override int GetHashCode() => data?.GetHashCode() ?? 0;
    }

    public static class SceneManager
    {
        internal sealed class SceneData
        {
            internal string name;
            internal readonly List<GameObject> roots = new List<GameObject>();
        }

        internal static readonly SceneData dontDestroyOnLoad = new SceneData { name = "DontDestroyOnLoad" };
        internal static SceneData active = new SceneData { name = "title" };
        private static readonly List<(string, AsyncOperation)> pending = new List<(string, AsyncOperation)>();

        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        public static Scene GetActiveScene() => new Scene(active);

        /// <summary>
        /// Unity's LoadScene finishes in the next frame, but this stub swaps the scene at once. It
        /// destroys the old scene's roots and raises sceneLoaded before returning, while objects in
        /// the DontDestroyOnLoad scene are kept.
        /// </summary>
        public static void LoadScene(string sceneName)
        {
            SceneData old = active;
            active = new SceneData { name = sceneName };
            foreach (GameObject root in old.roots.ToArray()) Object.Destroy(root);
            sceneLoaded?.Invoke(new Scene(active), LoadSceneMode.Single);
        }

        // The scene is loaded at the end of the frame, and the operation reports done from then on.
        public static AsyncOperation LoadSceneAsync(string sceneName)
        {
            var operation = new AsyncOperation();
            pending.Add((sceneName, operation));
            return operation;
        }

        internal static void FinishLoads()
        {
            foreach (var (sceneName, operation) in pending.ToArray())
            {
                pending.RemoveAt(0);
                LoadScene(sceneName);
                operation.isDone = true;
            }
        }

        public static void MoveGameObjectToScene(GameObject go, Scene scene) => Move(go, scene.data);

        internal static void Move(GameObject go, SceneData scene)
        {
            go.home?.roots.Remove(go);
            go.home = scene;
            scene?.roots.Add(go);
        }

        internal static IEnumerable<GameObject> AllLiveObjects() =>
            new[] { dontDestroyOnLoad, active }.SelectMany(s => s.roots.ToArray())
                .SelectMany(root => root.transform.SelfAndDescendants()).Select(t => t.gameObject);
    }
}

namespace UnityEngine
{
    public sealed class AssetBundle : Object
    {
        private string[] scenePaths;

        // The bundle stand-in is a text file whose lines are the paths of its scenes.
        public static AssetBundle LoadFromFile(string path) => File.Exists(path)
            ? new AssetBundle { scenePaths = File.ReadAllLines(path).Where(l => l.Trim().Length > 0).ToArray() }
            : null;

        public string[] GetAllScenePaths() => (string[])scenePaths.Clone();
    }
}
