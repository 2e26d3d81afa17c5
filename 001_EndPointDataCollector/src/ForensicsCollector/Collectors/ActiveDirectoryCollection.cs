using EndPointDataCollector;
using Newtonsoft.Json.Linq;
using System;
using System.DirectoryServices;
using System.Linq;
using System.Threading.Tasks;

namespace ForensicsCollector.Collectors
{
    /// <summary>active_directory_collection: the users, groups and computers of the host's domain.</summary>
    class ActiveDirectoryCollection : CollectorBase
    {
        static readonly string[][] Searches =
        {
            new[] { "user", "(&(objectCategory=person)(objectClass=user))" },
            new[] { "group", "(objectClass=group)" },
            new[] { "computer", "(objectClass=computer)" }
        };

        static readonly string[] Attributes = { "sAMAccountName", "distinguishedName", "displayName", "description", "userAccountControl", "memberOf", "member", "operatingSystem", "dNSHostName", "whenCreated" };

        public override Task<object> VjkYVBqIJs(JObject config, string configPath) => CollectAsync(config, JobLog(config));

        public async Task<object> CollectAsync(JObject jo, Log log)
        {
            using var running = JobResults.Begin(log, "active_directory_collection", "active_directory_collection");
            if (running == null) return false;
            var entries = new JArray();
            try
            {
                using (var root = new DirectoryEntry())
                {
                    foreach (var search in Searches)
                    {
                        using (var searcher = new DirectorySearcher(root, search[1]) { PageSize = 1000 })
                        {
                            searcher.PropertiesToLoad.AddRange(Attributes);
                            foreach (SearchResult result in searcher.FindAll())
                            {
                                var entry = JobResults.Entry(jo, search[0], Value(result, "distinguishedName"));
                                entry["object_type"] = search[0];
                                foreach (var attribute in Attributes)
                                {
                                    var values = result.Properties[attribute].Cast<object>().Select(v => v?.ToString()).ToArray();
                                    entry[attribute.ToLowerInvariant()] = attribute == "memberOf" || attribute == "member" ? new JArray(values) : values.FirstOrDefault();
                                }
                                // userAccountControl flag 2: the account is disabled.
                                if (int.TryParse(Value(result, "userAccountControl"), out int control)) entry["enabled"] = (control & 2) == 0;
                                entries.Add(entry);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // A host that is in no domain has nothing to collect.
                log.Add("domain not reachable");
                JobResults.Error(log, e);
            }

            var res = await JobResults.SaveAndSend(jo, log, "active_directory", "send_data_active_directory_collection_results", entries);
            log.Add("active_directory_collection finished");
            return res;
        }

        static string Value(SearchResult result, string name) => result.Properties[name].Count > 0 ? result.Properties[name][0]?.ToString() : null;
    }
}
