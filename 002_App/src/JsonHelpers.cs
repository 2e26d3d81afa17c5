using JsonExtensions;
using Newtonsoft.Json.Linq;

/// <summary>
/// The job-file readers the files call under other names; they hand on to JObjectExtensions.
/// </summary>
static partial class JsonHelpers
{
    /// <summary>
    /// Every string reader below returns what this one does, so a change to GetNonEmptyString
    /// reaches them all.
    /// </summary>
    public static string zysKDP64hI(JObject config, string key) => config.GetNonEmptyString(key);

    /// <summary>
    /// This is an extension, so it is called as config.ItemOfPropertyName(key).
    /// </summary>
    public static string ItemOfPropertyName(this JObject config, string key) => config.GetNonEmptyString(key);

    public static string GetSettingString(this JObject config, string key) => config.GetNonEmptyString(key);
}

static partial class ConfigReader
{
    public static string GetString(JObject config, string key) => config.GetNonEmptyString(key);
    public static string r3alj8KpDf(JObject config, string key) => config.GetNonEmptyString(key);
    public static string chg1xNZRfp(JObject config, string key) => config.GetNonEmptyString(key);
    /// <summary>
    /// This takes any token, not the job file.
    /// </summary>
    public static JArray I6xKopW1b3(JToken token) => JObjectExtensions.AsJArray(token);

    public static string TryGetValueAsString(JObject config, string key) => config.GetNonEmptyString(key);
}

static partial class VOloiNQB417ASNohEMo
{
    /// <summary>
    /// This returns an object, not a string: FindObject's result for the key.
    /// </summary>
    public static JObject U55QwVjx7h(JObject config, string key) => config.FindObject(key);
    public static string trqQlHo4b9(JObject config, string key) => config.GetNonEmptyString(key);
}

namespace CollectionHelpers
{
    static partial class JsonHelpers
    {
        /// <summary>
        /// This works for a list of any element type, through ToJArray.
        /// </summary>
        public static JArray V2qmfudtFo<T>(System.Collections.Generic.List<T> list) => list.ToJArray();
        public static JArray ppomtPZqlp(JToken token) => JObjectExtensions.AsJArray(token);
    }
}

static partial class JsonFieldReader
{
    public static string JString(JObject config, string key) => config.GetNonEmptyString(key);
}

static partial class JsonValueReader
{
    public static string safeGetValue(JObject config, string key) => config.GetNonEmptyString(key);
}

static partial class SettingsReader
{
    public static string GetStringKeyValue(JObject config, string key) => config.GetNonEmptyString(key);
}

static partial class JsonArgs
{
    public static string VhAutJltvH(JObject config, string key) => config.GetNonEmptyString(key);
}

static partial class FieldLookup
{
    /// <summary>
    /// The names are tried through GetFirstExistingValue, so their order is passed on as given.
    /// </summary>
    public static JToken GetJToken(JObject entry, string[] names) => entry.GetFirstExistingValue(names);
}

static partial class JsonFields
{
    public static string GetString(JObject config, string key) => config.GetNonEmptyString(key);
}
