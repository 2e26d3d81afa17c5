using Newtonsoft.Json.Linq;
using System.Diagnostics;
using System.IO;

/// <summary>
/// A file's signature and version data as sigcheck prints it (-a): one "label:	value" line each.
/// </summary>
static partial class SigCheckHelper
{
    /// <summary>The labels and values sigcheck prints for the file; null without sigcheck.</summary>
    public static JObject GetFilePropertiesAsJObject(string sigcheckExePath, string filePath)
    {
        if (string.IsNullOrEmpty(sigcheckExePath) || !File.Exists(sigcheckExePath))
        {
            return null;
        }
        var start = new ProcessStartInfo(sigcheckExePath) { RedirectStandardOutput = true, UseShellExecute = false };
        foreach (var argument in new[] { "-a", "-nobanner", "-accepteula", filePath }) start.ArgumentList.Add(argument);
        var properties = new JObject();
        using (var process = Process.Start(start))
        {
            string line;
            while ((line = process.StandardOutput.ReadLine()) != null)
            {
                int colon = line.IndexOf(':');
                if (line.StartsWith("\t") && colon > 0)
                {
                    properties[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
                }
            }
            process.WaitForExit();
        }
        return properties;
    }
}
