using UnityEngine;
using UnityEngine.SceneManagement;

namespace Example
{
    /// <summary>
    /// Stands in for the scene bundle's missing art: box colliders under the root the plugin looks
    /// for, at scale 1. The stair sits where the plugin's stair ramp expects it.
    /// </summary>
    internal static class PlaceholderMap
    {
        internal static void Build(Scene scene, LoadSceneMode mode)
        {
            if (scene.name != "mw2highrise") return;
            Transform root = new GameObject("Highrise Geometry").transform;
            Box(root, "lower roof", -80, 10, 66.2592f, 67.2592f, 144.6784f, 200);
            Box(root, "upper block", -80, 10, 60, 70.4604f, 100, 144.6784f);
            for (int k = 2; k <= 32; k++)
                Box(root, "stair step " + k, -37.9984f, -31.496f, 67.2592f, 67.2592f + .1016f * (k - 1) - .05f,
                    151.1808f - .2032f * k, 151.1808f - .2032f * (k - 1));
            Box(root, "east roof", 20, 50, 66.2592f, 67.2592f, 150, 200);
        }

        private static void Box(Transform root, string name, float x0, float x1, float y0, float y1, float z0, float z1)
        {
            var box = new GameObject(name);
            box.transform.SetParent(root, false);
            box.transform.localPosition = new Vector3(x0 + x1, y0 + y1, z0 + z1) * .5f;
            box.AddComponent<BoxCollider>().size = new Vector3(x1 - x0, y1 - y0, z1 - z0);
        }
    }
}
