/*
 * Internal contract: asynchronously turn a parsed JSON object, with a log, into an untyped result.
 */
using Newtonsoft.Json.Linq;
using System.Threading.Tasks;

namespace EndPointDataCollector.Requests
{
    interface IRequestHandler
    {
        Task<object> HandleAsync(JObject root, EndPointDataCollector.Log log);
    }
}
