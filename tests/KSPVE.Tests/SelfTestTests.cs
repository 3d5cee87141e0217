using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using Xunit;

namespace KSPVE.Tests
{
    /// <summary>The self-test launch option run by the host, as the game runs it.</summary>
    public class SelfTestTests
    {
        private const string Report = "GameData/KSPVE/PluginData/selftest/report.json";
        /// <summary>More frames than the run needs; a command after them shows whether the game quit first.</summary>
        private const string Script = "frames 50000\nscene TRACKSTATION\n";

        /// <summary>A run with the self-test launch option, which quits the game before the script's end; its report.</summary>
        private static JsonElement SelfTest(HostRun run)
        {
            Assert.DoesNotContain("Loaded scene TRACKSTATION", run.Run(Script, "-kspve-selftest"));
            return JsonDocument.Parse(File.ReadAllText(run.Path(Report))).RootElement;
        }

        [Fact]
        public void SelfTestFromTheScriptAndTheLaunchOptionPasses()
        {
            using var run = new HostRun();
            File.WriteAllText(run.Path("run.txt"), Script);
            string root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../.."));
            var info = new ProcessStartInfo("dotnet") { WorkingDirectory = root, RedirectStandardOutput = true };
            foreach (string arg in new[] { "pwsh", "-NoProfile", "tools/selftest.ps1", "-GameDir", run.Game, "-GameCommand",
                         string.Join(",", "dotnet", Path.Combine(AppContext.BaseDirectory, "Host.dll"), "--game", run.Game, "--script", run.Path("run.txt")) })
                info.ArgumentList.Add(arg);
            using (Process script = Process.Start(info))
            {
                Assert.Contains("Self-test passed", script.StandardOutput.ReadToEnd());
                script.WaitForExit();
                Assert.Equal(0, script.ExitCode);
            }

            // The bench save the script made is there for a run with the launch option alone.
            File.Delete(run.Path(Report));
            JsonElement report = SelfTest(run);
            Assert.True(report.GetProperty("passed").GetBoolean());
            Assert.Equal(new[] { "MAINMENU", "SPACECENTER", "FLIGHT" }, report.GetProperty("stages").EnumerateArray().Select(s => s.GetProperty("stage").GetString()));
            Assert.Equal(3, report.GetProperty("screenshots").EnumerateArray().Count(s => File.Exists(s.GetString())));
            JsonElement flight = report.GetProperty("stages")[2].GetProperty("sceneContext");
            Assert.Equal("Kerbin", flight.GetProperty("mainBody").GetString());
            Assert.Equal("Sun", flight.GetProperty("stars")[0].GetProperty("name").GetString());
        }

        [Fact]
        public void WithoutTheBenchSaveTheReportFailsAndTheGameQuits()
        {
            using var run = new HostRun();
            JsonElement report = SelfTest(run);
            Assert.False(report.GetProperty("passed").GetBoolean());
            Assert.StartsWith("benchmark save missing: ", report.GetProperty("failures")[0].GetString());
        }
    }
}
