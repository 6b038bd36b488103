using System;
using System.IO;
using System.Linq;
using Example;
using MW2Highrise;
using RoR2;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// The example's game inside the test process, started once as the example starts it. Tests
    /// run one at a time against it and leave it playable.
    /// </summary>
    internal static class Game
    {
        static Game()
        {
            // Graphs saved by an earlier build of the tests would stand in for the current layout.
            foreach (string file in Directory.GetFiles(AppContext.BaseDirectory, "highrise-navigation-*.bin")) File.Delete(file);
            Program.Start();
        }

        internal static Plugin Plugin => UnityEngine.Object.FindObjectOfType<Plugin>();

        internal static void Frames(float seconds) => Program.Frames(seconds);

        /// <summary>What the game and the plugin print while the action runs.</summary>
        internal static string Output(Action action)
        {
            TextWriter console = System.Console.Out;
            var writer = new StringWriter();
            System.Console.SetOut(writer);
            try { action(); }
            finally { System.Console.SetOut(console); }
            return writer.ToString();
        }

        /// <summary>A run on the stage with the player's body at an arrival point; returns the stage's world.</summary>
        internal static HighriseWorld OnStage()
        {
            if (!Run.instance)
            {
                Run.StartLocalRun();
                Frames(.1f);
            }
            if (SceneManager.GetActiveScene().name != "mw2highrise" || !UnityEngine.Object.FindObjectOfType<HighriseWorld>())
            {
                Run.instance.AdvanceStage(Plugin.Definition);
                Frames(.1f);
            }
            return UnityEngine.Object.FindObjectOfType<HighriseWorld>();
        }

        // The graph's non-public state, read as the plugin itself reads it.
        internal static T Field<T>(RoR2.Navigation.NodeGraph graph, string name) => (T)typeof(RoR2.Navigation.NodeGraph)
            .GetField(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(graph);

        internal static CharacterBody Player => NetworkUser.readOnlyInstancesList.Select(u => u.master ? u.master.GetBody() : null).First(b => b);
    }
}
