using JsonExtensions;
using Newtonsoft.Json.Linq;

/// <summary>
/// The job-file readers the files call under other names; they hand on to JObjectExtensions.
/// </summary>
static partial class JsonHelpers
{
    public static string zysKDP64hI(JObject config, string key) => config.GetNonEmptyString(key);

    public static string ItemOfPropertyName(this JObject config, string key) => config.GetNonEmptyString(key);
}
