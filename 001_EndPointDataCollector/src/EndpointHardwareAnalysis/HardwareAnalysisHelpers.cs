using EndPointDataCollector;
using EndPointThreatAnalysis.Helpers;
using Newtonsoft.Json.Linq;
using System.Threading.Tasks;

namespace EndpointHardwareAnalysis
{
    /// <summary>The asset change tracker (AssetTrackingEvents) under the names the hardware job calls it by.</summary>
    class ChangeTracker : AssetTracking.AssetTrackingEvents
    {
        public ChangeTracker(Log logger, JObject settings, JArray ignoreList) : base(logger, settings, ignoreList)
        {
        }

        public Task<object> Track(InventoryModel.InventoryCategory eventType, JArray oldEntries, JArray newEntries) => AnalyzeChangeAsync(eventType, oldEntries, newEntries);
    }

    static class AnalysisHelpers
    {
        /// <summary>
        /// The job's earlier results stay: change tracking reads them from the results folder on
        /// the next run, and each section replaces its own file.
        /// </summary>
        public static void DeleteOldCollectedData(Log log)
        {
        }

        public static string ComputeFileHash(string path, FileHashType hashType)
        {
            switch (hashType)
            {
                case FileHashType.MD5: return FileHasher.Md5File(path);
                case FileHashType.SHA1: return FileHasher.Sha1File(path);
                default: return FileHasher.Sha256File(path);
            }
        }
    }
}
