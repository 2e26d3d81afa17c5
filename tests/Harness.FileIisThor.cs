using System.IO;
using System.IO.Compression;
using Newtonsoft.Json.Linq;

namespace EndPointThreatAnalysis.Tests
{
    sealed partial class Harness
    {
        /// <summary>
        /// Runs the program from the given working folder, the way it is started from the Windows
        /// system folder (which .NET reports as "" here, so the IIS jobs read inetsrv\ from there).
        /// </summary>
        public int RunFrom(string workingFolder, JObject job) => RunArgs(new[] { WriteJob(job) }, 120, workingFolder);

        /// <summary>The THOR replacement packed flat, as the Backend serves the scanner's download.</summary>
        public string ThorZip()
        {
            string zip = Path.Combine(Dir, "thor.zip");
            ZipFile.CreateFromDirectory(Path.Combine(RepoRoot, "stubs", "thor"), zip);
            return zip;
        }

        public string WriteFile(string relativePath, string text)
        {
            string path = Path.Combine(Dir, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }
    }
}
