// Stand-in for System.ServiceProcess.ServiceController on machines without the Windows service control
// manager. Services are lines "NAME STATUS" of one state file, shared with stubs/sc.exe, which registers
// them: $SERVICES_STATE_FILE, else services.state in the temporary folder. Start and Stop only change the
// recorded status; a name that is not registered throws InvalidOperationException.
namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        StartPending = 2,
        StopPending = 3,
        Running = 4,
        ContinuePending = 5,
        PausePending = 6,
        Paused = 7
    }

    public class ServiceController : IDisposable
    {
        private static string StateFile => Environment.GetEnvironmentVariable("SERVICES_STATE_FILE") ?? Path.Combine(Path.GetTempPath(), "services.state");

        public ServiceController(string name)
        {
            ServiceName = name;
        }

        public string ServiceName { get; }

        /// <summary>
        /// Status reads the state file again on every get here, whereas the library's
        /// ServiceController caches the status until Refresh is called.
        /// </summary>
        public ServiceControllerStatus Status => Enum.Parse<ServiceControllerStatus>(ReadState().GetValueOrDefault(ServiceName)
            ?? throw new InvalidOperationException($"Cannot open {ServiceName} service on computer '.'."));

        public static ServiceController[] GetServices()
        {
            return ReadState().Keys.Select(name => new ServiceController(name)).ToArray();
        }

        public void Start()
        {
            SetStatus(ServiceControllerStatus.Running);
        }

        public void Stop()
        {
            SetStatus(ServiceControllerStatus.Stopped);
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus)
        {
            WaitForStatus(desiredStatus, Timeout.InfiniteTimeSpan);
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            var deadline = timeout == Timeout.InfiniteTimeSpan ? DateTime.MaxValue : DateTime.UtcNow + timeout;
            while (Status != desiredStatus)
            {
                if (DateTime.UtcNow > deadline)
                {
                    throw new TimeoutException("Time out has expired and the operation has not been completed.");
                }
                Thread.Sleep(250);
            }
        }

        /// <summary>
        /// Close and Dispose do nothing here; the library's versions release the handle to the
        /// service control manager.
        /// </summary>
        public void Close()
        {
        }

        public void Dispose()
        {
        }

        private static Dictionary<string, string> ReadState()
        {
            return File.Exists(StateFile)
                ? File.ReadLines(StateFile).Select(line => line.Split(' ', 2)).Where(parts => parts.Length == 2).ToDictionary(parts => parts[0], parts => parts[1].Trim(), StringComparer.OrdinalIgnoreCase)
                : new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        private void SetStatus(ServiceControllerStatus status)
        {
            var state = ReadState();
            if (!state.ContainsKey(ServiceName))
            {
                throw new InvalidOperationException($"Cannot open {ServiceName} service on computer '.'.");
            }
            state[ServiceName] = status.ToString();
            File.WriteAllLines(StateFile, state.Select(service => $"{service.Key} {service.Value}"));
        }
    }
}
