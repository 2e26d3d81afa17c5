// Stand-in for Windows performance counters (System.Diagnostics.PerformanceCounter): the
// "Process" category's private working set of a running process, read from the process itself.
using System.Linq;

namespace System.Diagnostics
{
    public class PerformanceCounter : IDisposable
    {
        readonly string counterName;
        readonly string instanceName;

        public PerformanceCounter(string categoryName, string counterName, string instanceName, bool readOnly)
        {
            if (categoryName != "Process") throw new InvalidOperationException("Category does not exist.");
            this.counterName = counterName;
            this.instanceName = instanceName;
        }

        /// <summary>The counter's value in bytes for the first process of that name.</summary>
        public float NextValue()
        {
            using (Process p = Process.GetProcessesByName(instanceName).FirstOrDefault() ?? throw new InvalidOperationException("Instance '" + instanceName + "' does not exist in the specified Category."))
            {
                if (counterName != "Working Set - Private") throw new InvalidOperationException("Counter '" + counterName + "' does not exist in the specified Category.");
                return p.PrivateMemorySize64;
            }
        }

        public void Close() { }
        public void Dispose() { }
    }
}
