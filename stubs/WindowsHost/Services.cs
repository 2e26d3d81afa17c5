// Stand-in for the Windows service manager (System.ServiceProcess): services come from the machine
// description's "services" section, [ { "name", "display_name", "status" } ]; Start and Stop write it back.
using Newtonsoft.Json.Linq;
using System.Linq;
using WindowsHost;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus { Stopped = 1, StartPending = 2, StopPending = 3, Running = 4, ContinuePending = 5, PausePending = 6, Paused = 7 }

    public partial class ServiceController : IDisposable
    {
        readonly JObject data;

        ServiceController(JObject data) { this.data = data; }

        public ServiceController(string name)
        {
            data = Machine.Section<JArray>("services").OfType<JObject>()
                .FirstOrDefault(s => string.Equals((string)s["name"], name, StringComparison.OrdinalIgnoreCase));
            if (data == null) throw new InvalidOperationException("Service " + name + " was not found on computer '.'.");
        }

        public static ServiceController[] GetServices()
            => Machine.Section<JArray>("services").OfType<JObject>().Select(s => new ServiceController(s)).ToArray();

        public string ServiceName => (string)data["name"];
        public string DisplayName => (string)data["display_name"] ?? ServiceName;
        public ServiceControllerStatus Status
            => Enum.TryParse((string)data["status"], true, out ServiceControllerStatus s) ? s : ServiceControllerStatus.Stopped;

        public void Start() { data["status"] = "Running"; Machine.Save(); }
        public void Stop() { data["status"] = "Stopped"; Machine.Save(); }
        public void Refresh() { }
        /// <summary>
        /// Returns at once without checking the status, where Windows waits and throws on timeout.
        /// </summary>
        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout) { }
        public void WaitForStatus(ServiceControllerStatus desiredStatus) { }
        public void Close() { }
        public void Dispose() { }
    }
}
