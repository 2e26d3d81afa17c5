/*
 * Carries the result of analysing a process: whether it is unknown, malicious or whitelisted,
 * which trust or exclusion rules applied, whether it was killed or will be watched or terminated,
 * a risk score and a kill error message.
 */
namespace EndPointThreatAnalysis.Models
{
    class ProcessUnknownAnalysis
    {
        public ProcessUnknownAnalysis()
        {
                
        }
        public bool IsUnknown  { get; set; }

        public bool IsMalicious { get; set; }
        public bool IsWhiteListed { get; set; }

        public bool IsTrustedBySigner { get; set; }
        public bool IsTrustedByCommandLine { get; set; }
        public bool IsExcludedByName { get; set; }
        public bool IsExcludedByPath { get; set; }
        public bool IsTrustedByPath { get; set; }
        public bool IsKilled { get; set; } 

        public string ExceptionMessageOnKilling { get; set; }
        public bool WillBeWatched { get; set; }
        public bool WillBeTerminated { get; set; }
        public int RiskScore { get; set; }
      


    }
}
