using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;

namespace EndPointThreatAnalysis.Tests
{
    sealed partial class Harness
    {
        /// <summary>Waits until the condition holds, for at most the given seconds.</summary>
        public static bool WaitFor(Func<bool> condition, int seconds)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (DateTime.UtcNow < end)
            {
                if (condition()) return true;
                Thread.Sleep(250);
            }
            return condition();
        }

        /// <summary>An executable of its own (random content, so its hash is its own) under the run's folder, and its SHA-256.</summary>
        public (string path, string sha256) NewExecutable(string name)
        {
            string path = Path.Combine(Dir, "files", name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            byte[] bytes = RandomNumberGenerator.GetBytes(2048);
            File.WriteAllBytes(path, bytes);
            return (path, Convert.ToHexString(SHA256.HashData(bytes)));
        }

        /// <summary>
        /// Starts a real process (sleep) for each executable and adds it to the description as a
        /// Win32_Process, with its Sysmon events, the way Windows would show the process starting:
        /// its parent is parentOf's answer, else the test process (which the description doesn't list).
        /// The other instances are listed with them.
        /// </summary>
        public Dictionary<string, Process> StartProcesses(IEnumerable<string> executables, Func<string, int, JArray> sysmonEvents, Func<string, int> parentOf = null, params JObject[] others)
        {
            var started = new Dictionary<string, Process>();
            JObject m = Machine;
            var list = (JArray)m["wmi"]["root\\CIMV2"]["Win32_Process"];
            var log = (JArray)m["event_logs"]["Microsoft-Windows-Sysmon/Operational"];
            foreach (var o in others) list.Add(o);
            foreach (string exe in executables)
            {
                var p = Process.Start(new ProcessStartInfo("sleep", "300") { UseShellExecute = false });
                started[exe] = p;
                list.Add(new JObject { { "ProcessId", p.Id }, { "ParentProcessId", parentOf?.Invoke(exe) ?? Environment.ProcessId }, { "Name", Path.GetFileName(exe) }, { "ExecutablePath", exe }, { "CommandLine", "\"" + exe + "\" --run" } });
                foreach (var e in sysmonEvents(exe, p.Id)) log.Add(e);
            }
            File.WriteAllText(MachinePath + ".new", m.ToString());
            File.Move(MachinePath + ".new", MachinePath, true);
            return started;
        }
    }
}
