using EndPointThreatAnalysis.Models;
using Newtonsoft.Json.Linq;

namespace EndPointDataCollector.Models
{
    /// <summary>A process and its parent, as the monitoring jobs collect and judge them.</summary>
    partial class ProcessData
    {
        public ProcessProperties MainProcess { get; set; }
        public ProcessProperties ParentProcess { get; set; }
    }

    partial class ProcessProperties
    {
        public uint ID { get; set; }
        public string Name { get; set; }
        public string Path { get; set; }
        public string Hash { get; set; }
        public string CommandLine { get; set; }
        /// <summary>sigcheck's labels of the executable (SigCheckHelper).</summary>
        public JObject SigCheckProps { get; set; }
        public ProcessUnknownAnalysis UnknownAnalysis { get; set; }
        public uint SessionID { get; set; }
    }
}
