// Stand-in for WMI event watching (System.Management) on the Windows host: an
// __InstanceCreationEvent query is answered by polling the machine description's "wmi" section
// every WITHIN seconds and raising an event for each instance of the class that was not there
// when the watcher started (a process the description starts, for Win32_Process).
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading;
using WindowsHost;

namespace System.Management
{
    public delegate void EventArrivedEventHandler(object sender, EventArrivedEventArgs e);

    public class EventArrivedEventArgs : EventArgs
    {
        internal EventArrivedEventArgs(ManagementBaseObject newEvent) { NewEvent = newEvent; }
        public ManagementBaseObject NewEvent { get; }
    }

    public class ManagementEventWatcher : IDisposable
    {
        readonly string ns;
        readonly string className;
        readonly int withinMs;
        Timer timer;
        HashSet<string> seen;

        public ManagementEventWatcher(string query)
        {
            var m = Regex.Match(query ?? "", @"from\s+__InstanceCreationEvent(?:\s+within\s+(?<within>[\d.]+))?\s+where\s+TargetInstance\s+isa\s+['""](?<cls>[A-Za-z0-9_]+)['""]", RegexOptions.IgnoreCase);
            if (!m.Success) throw new ManagementException("Invalid query");
            ns = @"root\CIMV2";
            className = m.Groups["cls"].Value;
            withinMs = m.Groups["within"].Success ? (int)(double.Parse(m.Groups["within"].Value, Globalization.CultureInfo.InvariantCulture) * 1000) : 1000;
        }

        public event EventArrivedEventHandler EventArrived;

        public void Start()
        {
            seen = new HashSet<string>();
            foreach (var inst in Wmi.Instances(ns, className)) seen.Add(Key(inst));
            timer = new Timer(_ => Poll(), null, withinMs, withinMs);
        }

        public void Stop()
        {
            timer?.Dispose();
            timer = null;
        }

        public void Dispose() => Stop();

        static string Key(JObject inst) => (string)(inst["Handle"] ?? inst["ProcessId"]) ?? inst.ToString();

        void Poll()
        {
            List<JObject> created = new List<JObject>();
            try
            {
                lock (Machine.Root)
                    foreach (var inst in Wmi.Instances(ns, className))
                        if (seen.Add(Key(inst))) created.Add((JObject)inst.DeepClone());
            }
            catch (Exception) { return; } // the description is being rewritten: next poll
            foreach (var inst in created)
            {
                inst["__CLASS"] = className;
                var evt = new ManagementBaseObject(ns, "__InstanceCreationEvent", new JObject { { "TargetInstance", inst } });
                try { EventArrived?.Invoke(this, new EventArrivedEventArgs(evt)); } catch (Exception) { }
            }
        }
    }
}
