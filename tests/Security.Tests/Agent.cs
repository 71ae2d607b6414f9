/*
 * Runs the published agent against a ManagementServer owned by the test. Programs publishes
 * ValmeTra and Updater once per test process, gives each caller a fresh copy of that output, and
 * starts programs from a copy with the stubs folder first on PATH and a state file inside the
 * copy. Agent starts its own server on a loopback port, points the copy's appsettings.Initial.json
 * at it, launches ValmeTra.exe and blocks until the server reports the connect. Every line the
 * server reports goes into one Output queue, which WaitFor and Send consume in order, so a line
 * skipped by one wait is gone for the next.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace ValmeTra.Tests
{
    /// <summary>
    /// Both programs published into one folder once a run, as the README's publish command does; each test
    /// works on a copy of that folder, with stubs/ on PATH and a service state file of its own.
    /// </summary>
    public static class Programs
    {
        public static readonly string Repository = FindRepository();
        /// <summary>
        /// Lazy delays publishing until the first Copy. Because it is thread-safe by default,
        /// publishing runs at most once per test process, even when tests copy in parallel.
        /// </summary>
        private static readonly Lazy<string> Published = new Lazy<string>(Publish);

        public static string Copy()
        {
            var folder = Directory.CreateTempSubdirectory("security-").FullName;
            foreach (var file in Directory.GetFiles(Published.Value, "*", SearchOption.AllDirectories))
            {
                var target = Path.Combine(folder, Path.GetRelativePath(Published.Value, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.Copy(file, target);
            }
            return folder;
        }

        public static Process Start(string folder, string program, string arguments = "")
        {
            // Output and error are redirected so that Run can drain them. The copy is the working
            // directory, so relative paths the program uses resolve inside it.
            var start = new ProcessStartInfo(Path.Combine(folder, program), arguments) { WorkingDirectory = folder, RedirectStandardOutput = true, RedirectStandardError = true };
            start.Environment["PATH"] = Path.Combine(Repository, "stubs") + Path.PathSeparator + start.Environment["PATH"];
            // Each copy gets its own file, which the ServiceController in stubs reads through this
            // variable, so tests never see each other's services.
            start.Environment["SERVICES_STATE_FILE"] = Path.Combine(folder, "services.state");
            return Process.Start(start)!;
        }

        public static void Until(Func<bool> condition)
        {
            var end = DateTime.Now.AddSeconds(30);
            while (!condition())
            {
                Assert.True(DateTime.Now < end, "timed out");
                Thread.Sleep(200);
            }
        }

        private static string Publish()
        {
            var folder = Directory.CreateTempSubdirectory("security-published-").FullName;
            AppDomain.CurrentDomain.ProcessExit += (sender, e) => Directory.Delete(folder, true);
            foreach (var project in new[] { "ValmeTra", "Updater" })
            {
                using var dotnet = Process.Start(new ProcessStartInfo("dotnet", $"publish \"{Path.Combine(Repository, project)}\" -o \"{folder}\"") { RedirectStandardOutput = true })!;
                // Standard output is read to the end before WaitForExit, because waiting first
                // could stall once the pipe filled. A failed publish fails the test with that
                // output as its message.
                var output = dotnet.StandardOutput.ReadToEnd();
                dotnet.WaitForExit();
                Assert.True(dotnet.ExitCode == 0, output);
            }
            return folder;
        }

        private static string FindRepository()
        {
            var folder = AppContext.BaseDirectory;
            while (!Directory.Exists(Path.Combine(folder, "stubs")))
            {
                folder = Path.GetDirectoryName(folder)!;
            }
            return folder;
        }
    }

    /// <summary>
    /// ValmeTra.exe in a folder of its own, linked to the stand-in management service run by the test.
    /// </summary>
    public sealed class Agent : IAsyncDisposable
    {
        public readonly string Folder = Programs.Copy();
        public readonly string HealthUrl = $"http://127.0.0.1:{FreePort()}";
        public readonly BlockingCollection<string> Output = new BlockingCollection<string>();
        public ManagementServer Server { get; private set; }
        public string Connected { get; private set; } = string.Empty;
        private Process? process;

        private Agent()
        {
            Server = new ManagementServer("http://127.0.0.1:0", Output.Add);
        }

        public string InitialSettingsFile => Path.Combine(Folder, "appsettings.Initial.json");

        /// <summary>
        /// The constructor is private, so agents come only from here. configure runs after the
        /// defaults are set but before the file is written and the agent starts, so it can override
        /// settings or put files such as a certificate into Folder.
        /// </summary>
        public static async Task<Agent> StartAsync(Action<Agent, JObject>? configure = null)
        {
            var agent = new Agent();
            await agent.Server.StartAsync();
            var settings = JObject.Parse(File.ReadAllText(agent.InitialSettingsFile));
            settings["Urls"] = agent.HealthUrl;
            settings["Service"]!["Uri"] = agent.Server.Address.Replace("http:", "ws:") + "/ws";
            configure?.Invoke(agent, settings);
            File.WriteAllText(agent.InitialSettingsFile, settings.ToString());
            agent.Run();
            return agent;
        }

        public void Run()
        {
            process = Programs.Start(Folder, "ValmeTra.exe");
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            Connected = WaitFor("connect");
        }

        public async Task RestartServerAsync()
        {
            var address = Server.Address;
            await Server.DisposeAsync();
            Server = new ManagementServer(address, Output.Add);
            await Server.StartAsync();
        }

        public async Task<int> StopAsync()
        {
            // Sends SIGTERM through kill so the agent can shut down in an orderly way;
            // Process.Kill would send SIGKILL on Unix. The 30-second token makes the wait throw
            // rather than hang.
            Process.Start("kill", $"-TERM {process!.Id}").WaitForExit();
            await process.WaitForExitAsync(new CancellationTokenSource(TimeSpan.FromSeconds(30)).Token);
            return process.ExitCode;
        }

        /// <summary>
        /// Lines that don't start with prefix are taken and discarded. Once the given seconds run
        /// out, Take throws OperationCanceledException, which fails the test.
        /// </summary>
        public string WaitFor(string prefix, int seconds = 30)
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(seconds));
            while (true)
            {
                var line = Output.Take(timeout.Token);
                if (line.StartsWith(prefix))
                {
                    return line;
                }
            }
        }

        public async Task<JObject> Send(object frame)
        {
            await Server.SendAsync(JsonConvert.SerializeObject(frame));
            // The reply is the next frame the agent sends after this one; the text after the
            // "agent " prefix is parsed as a JSON object.
            return JObject.Parse(WaitFor("agent ").Substring("agent ".Length));
        }

        public async ValueTask DisposeAsync()
        {
            if (process is { HasExited: false })
            {
                process.Kill(true);
            }
            await Server.DisposeAsync();
            Directory.Delete(Folder, true);
        }

        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
