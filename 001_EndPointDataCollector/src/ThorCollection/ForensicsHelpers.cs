/// <summary>
/// The helpers a collector uses while it runs: LogSession holds the collector's log from Begin to
/// End, so the helpers it calls log there too.
/// </summary>
static partial class ForensicsHelpers
{
    internal static class LogSession
    {
        public static EndPointDataCollector.Log Current { get; private set; }

        public static void Begin(EndPointDataCollector.Log logger) => Current = logger;

        public static void End() => Current = null;

        public static float GetFileEntropy(string path, int maxBytesToProcess) => FileAnalysis.FileEntropy.CalculateEntropy(path, maxBytesToProcess);
    }
}
