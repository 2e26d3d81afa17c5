using System.Threading.Tasks;
namespace C9XPNvSbpkg3FraSHf6 {
    interface IDataCollector {
        /// <summary>
        /// The result type is left to each collector.
        /// </summary>
        Task<object> Collect(Newtonsoft.Json.Linq.JObject settings, EndPointDataCollector.Log log);
    }
    
}
