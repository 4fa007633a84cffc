// Stand-in for the Windows service control manager (System.ServiceProcess.ServiceController),
// compiled in only when the build is not on Windows. The folder named by STUB_SERVICES holds one
// file per service: its name is the service name, its first line the status, its second line the
// display name.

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
        Paused = 7,
    }

    public class ServiceController
    {
        private readonly string _file;

        private ServiceController(string file)
        {
            _file = file;
        }

        public string ServiceName => Path.GetFileName(_file);

        public string DisplayName => File.ReadLines(_file).ElementAtOrDefault(1);

        public ServiceControllerStatus Status => Enum.Parse<ServiceControllerStatus>(File.ReadLines(_file).First().Trim());

        public static ServiceController[] GetServices()
        {
            var folder = Environment.GetEnvironmentVariable("STUB_SERVICES");
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
                return Array.Empty<ServiceController>();
            return Directory.GetFiles(folder).Select(f => new ServiceController(f)).ToArray();
        }

        public void Stop() => SetStatus(ServiceControllerStatus.Stopped);

        public void Start() => SetStatus(ServiceControllerStatus.Running);

        public void WaitForStatus(ServiceControllerStatus desiredStatus)
        {
            while (Status != desiredStatus)
                Thread.Sleep(100);
        }

        private void SetStatus(ServiceControllerStatus status)
        {
            var lines = File.ReadAllLines(_file);
            lines[0] = status.ToString();
            File.WriteAllLines(_file, lines);
        }
    }
}
