using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace Seatbelt.Tests
{
    /// <summary>
    /// A fresh copy of the built game folder, in which the host stand-in runs a script of console
    /// commands with the plugin loaded first. The copy is deleted with the test class.
    /// </summary>
    internal sealed class GameRun : IDisposable
    {
        private static readonly string built = FindGame(AppDomain.CurrentDomain.BaseDirectory);
        private readonly string folder = Path.Combine(Path.GetTempPath(), "seatbelt-" + Guid.NewGuid().ToString("N"));
        internal List<string> Lines = new List<string>();

        internal GameRun(string ini = null, string vehicles = null)
        {
            Process.Start("cp", $"-a \"{built}\" \"{folder}\"").WaitForExit();
            if (ini != null)
                File.WriteAllText(PathOf("plugins/Seatbelt.ini"), ini);
            if (vehicles != null)
                File.WriteAllText(PathOf("plugins/Seatbelt Media/vehicles.xml"), vehicles);
        }

        internal string PathOf(string relative) => Path.Combine(folder, relative);

        internal GameRun Play(params string[] script) => PlayWith(null, script);

        /// <summary>Runs the script with WINMM_FAIL set to the given device ids.</summary>
        internal GameRun PlayWith(string failingDevices, params string[] script)
        {
            var start = new ProcessStartInfo("mono", "RagePluginHook.exe")
            {
                WorkingDirectory = folder,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            if (failingDevices != null)
                start.EnvironmentVariables["WINMM_FAIL"] = failingDevices;
            using (Process host = Process.Start(start))
            {
                host.ErrorDataReceived += (sender, e) => { };
                host.BeginErrorReadLine();
                // A script that does not start by serving an update loads the plugin first.
                if (script.Length == 0 || !script[0].StartsWith("ServeUpdate"))
                    script = new[] { "LoadPlugin Seatbelt.dll", "Wait 300" }.Concat(script).ToArray();
                host.StandardInput.Write(string.Join("\n", script) + "\n");
                host.StandardInput.Close();
                var output = host.StandardOutput.ReadToEndAsync();
                Assert.True(host.WaitForExit(120000), "The host did not exit");
                Lines = output.Result.Split('\n').Select(line => line.TrimEnd('\r')).ToList();
            }
            return this;
        }

        internal bool Has(string text) => Lines.Any(line => line.Contains(text));
        internal int Count(string text) => Lines.Count(line => line.Contains(text));

        /// <summary>The lines holding any of the texts, each given as the first text it holds.</summary>
        internal List<string> Sequence(params string[] texts) => Lines.Select(line => texts.FirstOrDefault(line.Contains)).Where(text => text != null).ToList();

        internal string Ini => File.ReadAllText(PathOf("plugins/Seatbelt.ini"));

        public void Dispose() => Process.Start("rm", $"-rf \"{folder}\"").WaitForExit();

        private static string FindGame(string directory)
        {
            string game = Path.Combine(directory, "game");
            return File.Exists(Path.Combine(game, "RagePluginHook.exe")) ? game : FindGame(Path.GetDirectoryName(directory.TrimEnd('/')));
        }
    }

    /// <summary>Creates the runs of a test and deletes their folders after it.</summary>
    public abstract class GameTests : IDisposable
    {
        /// <summary>A vehicles.xml that links the SPORT model to the Audi chime and blacklists BUS.</summary>
        protected const string LinkedVehicles = "<Vehicles><ChimeLink><CHIME_AUDI><Vehicle>SPORT</Vehicle></CHIME_AUDI></ChimeLink><BlacklistedVehicles><Vehicle>BUS</Vehicle></BlacklistedVehicles></Vehicles>";
        private readonly List<GameRun> runs = new List<GameRun>();

        internal GameRun Game(string ini = null, string vehicles = null)
        {
            var run = new GameRun(ini, vehicles);
            runs.Add(run);
            return run;
        }

        public void Dispose() => runs.ForEach(run => run.Dispose());
    }
}
