/*
 * Updater.exe is run as a process in a fresh copy of the published programs, and its standard
 * output is captured. Each test then checks the services.state file, the single log file and the
 * Update folder the updater leaves behind. Since xUnit creates a new instance for each test, every
 * test gets its own folder, and Dispose deletes it.
 */
namespace ValmeTra.Tests
{
    /// <summary>
    /// Updater.exe run as a process in a folder of its own, beside ValmeTra.exe as it is published.
    /// </summary>
    public sealed class UpdaterTests : IDisposable
    {
        private readonly string folder = Programs.Copy();

        private string RunUpdater(string arguments = "")
        {
            using var updater = Programs.Start(folder, "Updater.exe", arguments);
            // The output is read to the end before WaitForExit; waiting first could block once the
            // output pipe fills.
            var output = updater.StandardOutput.ReadToEnd();
            updater.WaitForExit();
            return output;
        }

        /// <summary>
        /// The updater writes the service's state into this file, for example "ValmeTra Running".
        /// </summary>
        private string ServiceState => File.ReadAllText(Path.Combine(folder, "services.state")).Trim();

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        [Fact]
        public void Update_RegistersTheServiceAndMovesTheUpdateFilesBesideTheAgent()
        {
            // nlog.config replaces a file that already sits beside the agent, while added.txt is
            // new. Both must end up moved beside the agent.
            Directory.CreateDirectory(Path.Combine(folder, "Update"));
            File.WriteAllText(Path.Combine(folder, "Update", "nlog.config"), "replaced");
            File.WriteAllText(Path.Combine(folder, "Update", "added.txt"), "added");

            var output = RunUpdater();

            Assert.Contains("[SC] CreateService SUCCESS", output);
            Assert.Contains("ValmeTra service stopped.", File.ReadAllText(Directory.GetFiles(Path.Combine(folder, "logs")).Single()));
            Assert.Equal("replaced", File.ReadAllText(Path.Combine(folder, "nlog.config")));
            Assert.Equal("added", File.ReadAllText(Path.Combine(folder, "added.txt")));
            Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(folder, "Update")));
            Assert.Equal("ValmeTra Running", ServiceState);

            // With the Update folder now empty, a second run must report that there is nothing to
            // update.
            Assert.Contains("Nothing to update, exiting..", RunUpdater());
        }

        [Fact]
        public void Restart_StopsAndStartsTheServiceWithNothingToUpdate()
        {
            // The first run registers and starts the service, so the restart below acts on an
            // existing service.
            RunUpdater();
            Assert.Equal("ValmeTra Running", ServiceState);

            var output = RunUpdater("restart");

            var log = File.ReadAllText(Directory.GetFiles(Path.Combine(folder, "logs")).Single());
            Assert.DoesNotContain("Nothing to update", output);
            // [\s\S]* spans line breaks, so this requires "stopped" to appear anywhere before
            // "started" in the log.
            Assert.Matches(@"ValmeTra service stopped\.[\s\S]*ValmeTra service started\.", log);
            Assert.Equal("ValmeTra Running", ServiceState);
        }

        [Fact]
        public void Updater_WithoutTheAgentBesideIt_FindsNoService()
        {
            // Without ValmeTra.exe in the folder, the updater has no service to find.
            File.Delete(Path.Combine(folder, "ValmeTra.exe"));

            Assert.Contains("ValmeTra service not found", RunUpdater());
        }
    }
}
