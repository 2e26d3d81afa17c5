using System.Threading.Tasks;
namespace C9XPNvSbpkg3FraSHf6 {
    interface IDataCollector {
        /// <summary>
        /// The result type is left to each collector.
        /// </summary>
        Task<object> Collect(Newtonsoft.Json.Linq.JObject settings, EndPointDataCollector.Log log);
    }

    /// <summary>
    /// The job base under the name the data collectors give it.
    /// </summary>
    abstract class xhfsiESFSOVO9jt8tm4 : ForensicModuleBase
    {
    }
}
