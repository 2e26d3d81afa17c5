// Stand-in for the server's threat-intel lookups (see README): hash and domain verdicts from the
// data file's "hash_verdicts" ({SHA256: {isMalicious, isWhitelisted, riskScore}}) and
// "domain_verdicts" ({domain: {category, isWhitelisted}}); what the file doesn't know is unknown.
using Newtonsoft.Json.Linq;
using System;
using System.Linq;

namespace Backend
{
    static class ThreatIntel
    {
        [BackendCommand("get_process_hash_check_result")]
        static JToken HashVerdict(JObject request, JObject data)
        {
            string hash = ((string)request["q"] ?? "").ToUpperInvariant();
            var known = (data["hash_verdicts"] as JObject)?.Properties().FirstOrDefault(p => string.Equals(p.Name, hash, StringComparison.OrdinalIgnoreCase))?.Value as JObject;
            var verdict = new JObject
            {
                { "isMalicious", (bool?)known?["isMalicious"] ?? false },
                { "isUnknown", known == null },
                { "isWhitelisted", (bool?)known?["isWhitelisted"] ?? false },
                { "riskScore", (int?)known?["riskScore"] ?? 0 }
            };
            return new JObject { { hash, verdict } };
        }

        [BackendCommand("get_process_domain_check_result")]
        static JToken DomainVerdict(JObject request, JObject data)
        {
            string domain = (string)request["q"] ?? "";
            var known = (data["domain_verdicts"] as JObject)?.Properties().FirstOrDefault(p => string.Equals(p.Name, domain, StringComparison.OrdinalIgnoreCase))?.Value as JObject;
            return new JObject
            {
                { domain, new JObject { { "category", (string)known?["category"] ?? "Uncategorized" } } },
                { "isWhitelisted", (bool?)known?["isWhitelisted"] ?? false }
            };
        }
    }
}
