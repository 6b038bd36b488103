using System.Linq;
using MW2Highrise;
using RoR2;
using RoR2.ContentManagement;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Example
{
    /// <summary>
    /// The start. It does the loader's part (it creates the plugin) and the game's part (a local
    /// user, content loading, a run and its console) with the stand-ins of stubs/, and drives the
    /// frame loop until the game quits or standard input ends.
    /// </summary>
    internal static class Program
    {
        // Game time run after each console line, so that the stage's directors get to act.
        private const float SecondsPerLine = 10f;

        private static int Main(string[] args)
        {
            Start();
            if (!args.Contains("-highrise-test"))
            {
                SpawnCard.onSpawnedServerGlobal += result => System.Console.WriteLine("[Game] spawned " +
                    result.spawnRequest.spawnCard.name + " at " + result.position);
                Run.StartLocalRun();
                Frames(1f);
                for (string line; Application.exitCode == null && (line = System.Console.ReadLine()) != null;)
                {
                    RoR2.Console.instance.SubmitCmd(null, line, true);
                    Frames(SecondsPerLine);
                }
                Application.Quit(0);
            }
            while (Application.exitCode == null) EngineLoop.Frame();
            return Application.exitCode.Value;
        }

        internal static void Start()
        {
            // Subscribed before the plugin exists, so the stage's map is in place when the plugin
            // sees the scene load.
            SceneManager.sceneLoaded += PlaceholderMap.Build;
            var loader = new GameObject("BepInEx_Manager");
            Object.DontDestroyOnLoad(loader);
            loader.AddComponent<Plugin>();
            LocalUserManager.SignIn("Player");
            ContentManager.LoadContent();
        }

        internal static void Frames(float seconds)
        {
            for (float end = Time.realtimeSinceStartup + seconds; Application.exitCode == null && Time.realtimeSinceStartup < end;)
                EngineLoop.Frame();
        }
    }
}
