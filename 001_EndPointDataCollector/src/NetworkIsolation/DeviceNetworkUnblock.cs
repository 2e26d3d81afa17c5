using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace NetworkIsolation
{
    /// <summary>unblock_device_network: undoes what AdapterIsolator.BlockNetwork changed.</summary>
    internal class DeviceNetworkUnblock : JobHandlerBase
    {
        public override async Task<object> VjkYVBqIJs(JObject config, string configPath)
        {
            // The job returns true once UnblockNetwork completes; an exception from it propagates
            // instead.
            await new AdapterIsolator(JobLog(config)).UnblockNetwork(config);
            return true;
        }
    }
}
