using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace CleanupJobs
{
    /// <summary>
    /// forensics_remediation_job: a clean job (job_type and props) goes to CleanJobRunner; a
    /// network block (blocking_settings) goes to AdapterIsolator.BlockNetwork, with the job file as
    /// both its policy and its remediation request, unless the device is already blocked.
    /// </summary>
    internal class RemediationJob : JobHandlerBase
    {
        public override async Task<object> VjkYVBqIJs(JObject config, string configPath)
        {
            EndPointDataCollector.Log log = JobLog(config);
            if (config["props"] != null)
            {
                return await new CleanJobRunner().RunAsync(config, log);
            }
            if (config["blocking_settings"] != null)
            {
                // The block state file keeps what the first block changed; blocking again would overwrite it.
                if (NetworkIsolation.AdapterIsolator.HasBlockState())
                {
                    log.Add("device network is already blocked");
                    return false;
                }
                return await new NetworkIsolation.AdapterIsolator(log).BlockNetwork(config, config);
            }
            log.Add("remediation job has neither props nor blocking_settings");
            return false;
        }
    }
}
