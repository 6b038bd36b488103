using System;
using System.Diagnostics;
using System.IO;

namespace Tests
{
    /// <summary>
    /// A fresh copy of the built game folder, in which the example runs as its own process, so
    /// that its config, layout, cache and output files belong to one test only.
    /// </summary>
    internal sealed class Install : IDisposable
    {
        private static readonly string[] Files =
        {
            "Example.dll", "Example.runtimeconfig.json", "Example.deps.json", "MW2Highrise.dll", "Stubs.dll",
            "Newtonsoft.Json.dll", "highrise-layout.json", "highrise.scene"
        };

        internal readonly string Folder = Path.Combine(Path.GetTempPath(), "highrise-" + Guid.NewGuid().ToString("N"));

        internal Install()
        {
            Directory.CreateDirectory(Folder);
            foreach (string file in Files) File.Copy(Path.Combine(AppContext.BaseDirectory, file), Path.Combine(Folder, file));
        }

        internal string PathOf(string name) => Path.Combine(Folder, name);

        internal void EditLayout(string from, string to)
        {
            string layout = File.ReadAllText(PathOf("highrise-layout.json"));
            Xunit.Assert.Contains(from, layout);
            File.WriteAllText(PathOf("highrise-layout.json"), layout.Replace(from, to));
        }

        /// <summary>Runs the example with the given standard input and flags; returns its exit code and output.</summary>
        internal (int code, string output) Run(string input, params string[] flags)
        {
            var start = new ProcessStartInfo("dotnet") { WorkingDirectory = Folder, RedirectStandardInput = true, RedirectStandardOutput = true };
            start.ArgumentList.Add(PathOf("Example.dll"));
            foreach (string flag in flags) start.ArgumentList.Add(flag);
            using (Process process = Process.Start(start))
            {
                process.StandardInput.Write(input);
                process.StandardInput.Close();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return (process.ExitCode, output);
            }
        }

        public void Dispose() => Directory.Delete(Folder, true);
    }
}
