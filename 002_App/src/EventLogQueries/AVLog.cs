namespace EndPointThreatAnalysis
{
    /// <summary>The parts that log through AVLog.</summary>
    enum LogSource
    {
        ThreatMonitoringCollector,
        EventLogAnalysis
    }

    /// <summary>
    /// The log under the name the threat monitoring files call it by: it hands on to the running
    /// job's EndPointDataCollector.Log (set by the job's entry), else to a log named after the source.
    /// </summary>
    static class AVLog
    {
        public static EndPointDataCollector.Log Sink;

        /// <summary>Writes one line; write false (a debug line with debugging off) leaves it out.</summary>
        public static void Log(LogSource source, string text, bool write = true)
        {
            if (write)
                (Sink ?? new EndPointDataCollector.Log(source.ToString())).Add(text);
        }
    }
}
