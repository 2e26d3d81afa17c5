// The one job base. The names the files give it are joined to it here; each job's own entry is
// joined to Program's call form with an override of VjkYVBqIJs that hands on to it.
global using ForensicCheck = ForensicModuleBase;
global using CollectorBase = ForensicModuleBase;
global using AnalysisTaskBase = ForensicModuleBase;
global using ArtifactCollector = ForensicModuleBase;
global using TrackingTaskBase = ForensicModuleBase;
global using JobHandlerBase = ForensicModuleBase;
global using ForensicsAnalyzerBase = ForensicModuleBase;
global using AgentCollector = ForensicModuleBase;
using Newtonsoft.Json.Linq;
using System.Threading.Tasks;

/// <summary>
/// A job: Program creates it from the registry by forensics_type and runs it with the parsed job
/// file and its path.
/// </summary>
abstract class ForensicModuleBase
{
    public abstract Task<object> VjkYVBqIJs(JObject config, string configPath);

    /// <summary>The job's log, named after its forensics_type, in the program's logs folder.</summary>
    protected static EndPointDataCollector.Log JobLog(JObject config)
    {
        return new EndPointDataCollector.Log(JsonHelpers.zysKDP64hI(config, "forensics_type") ?? "job");
    }

    /// <summary>
    /// The call form WindowsArtifactCollector runs its artifact types by; a job that doesn't take
    /// it runs its Program form.
    /// </summary>
    public virtual Task<object> CollectAsync(JObject config, ILogSink logger) => VjkYVBqIJs(config, null);
}
