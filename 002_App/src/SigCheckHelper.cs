using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;

/// <summary>
/// A file's properties as sigcheck reports them (sigcheck -a -h): its labels ("Verified",
/// "Signing date", "Publisher", "MD5", "SHA1", ...) as keys, plus "Signature" (the signer, when the
/// file is signed) and "Signature Status" ("Valid" when verified).
/// </summary>
static partial class SigCheckHelper
{
    static readonly ConcurrentDictionary<string, Tuple<DateTime, JObject>> cache = new ConcurrentDictionary<string, Tuple<DateTime, JObject>>(StringComparer.OrdinalIgnoreCase);

    /// <summary>As GetFileProperties, kept by path until the file's last write time changes.</summary>
    public static JObject GetFilePropertiesFromCache(string sigcheckExePath, string filePath)
    {
        try
        {
            DateTime time = File.GetLastWriteTimeUtc(filePath);
            if (cache.TryGetValue(filePath, out var hit) && hit.Item1 == time)
                return hit.Item2;
            JObject props = GetFileProperties(sigcheckExePath, filePath);
            if (props != null)
                cache[filePath] = Tuple.Create(time, props);
            return props;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Runs sigcheck on the file; null when it can't be run or reports nothing.</summary>
    public static JObject GetFileProperties(string sigcheckExePath, string filePath)
    {
        if (string.IsNullOrEmpty(sigcheckExePath) || string.IsNullOrEmpty(filePath))
            return null;
        try
        {
            var psi = new ProcessStartInfo(Environment.ExpandEnvironmentVariables(sigcheckExePath))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                CreateNoWindow = true
            };
            foreach (string arg in new[] { "-accepteula", "-nobanner", "-a", "-h", filePath })
                psi.ArgumentList.Add(arg);
            string output;
            using (var process = Process.Start(psi))
            {
                output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
            }

            // "<path>:" then one "\t<label>:\t<value>" line per property.
            JObject props = new JObject();
            foreach (string line in output.Split('\n'))
            {
                if (!line.StartsWith("\t")) continue;
                int i = line.IndexOf(":\t", StringComparison.Ordinal);
                if (i < 0) continue;
                props[line.Substring(0, i).Trim()] = line.Substring(i + 2).Trim();
            }
            if (props.Count == 0)
                return null;
            bool signed = props["Verified"]?.ToString() == "Signed";
            props["Signature"] = signed ? props["Publisher"]?.ToString() : null;
            props["Signature Status"] = signed ? "Valid" : props["Verified"]?.ToString();
            return props;
        }
        catch (Exception ex)
        {
            Logger.Log("SigCheckHelper: " + ex.Message);
            return null;
        }
    }

    public static JObject GetFilePropertiesAsJObject(string sigcheckExePath, string filePath) => GetFileProperties(sigcheckExePath, filePath);
}
