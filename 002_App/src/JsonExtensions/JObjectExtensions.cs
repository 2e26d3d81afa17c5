/*
 * Finds values inside Newtonsoft JSON trees by property name. Lookups check an object's own
 * properties first and then descend depth-first through nested objects, using exact,
 * case-sensitive name matches. Arrays are never searched. The parse and string helpers return null
 * instead of throwing on bad input, and AsJArray returns an empty array.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace JsonExtensions
{
    internal static class JObjectExtensions
    {
        /// <summary>
        /// Returns null if the name is not found, the value is not a JSON string, or anything
        /// inside throws.
        /// </summary>
        public static string GetNonEmptyString(this JObject c, string d)
        {
            string result = null;
            try
            {
                JToken t = JObjectFindAttribute(c, d);
                string jtokenStr = null;
                if ((t != null) && (t.Type == JTokenType.String))
                {
                    jtokenStr = t.ToString();
                }
                if (!StringValidator.IsNullOrEmpty(jtokenStr))
                {
                    result = jtokenStr;
                }
            }
            catch
            {
            }
            return result;
        }

        public static JObject FindObject(this JObject c, string d)
        {
            return JObjectFindObj(c, d);
        }

        private static JToken JObjectFindAttribute(JObject c, string d)
        {
            JToken jt = null;

            // The first own property with the exact name wins, even if deeper objects hold the
            // same name.
            jt = c.Properties().Where(x => x.Name == d).FirstOrDefault()?.Value;

            if (jt == null)
            {
                // Nested objects are searched in property order and recursion stops at the first
                // hit, so the shallowest-first branch decides the result.
                foreach (JProperty jp in c.Properties())
                {
                    if (jp.Value is JObject)
                    {
                        jt = JObjectFindAttribute((JObject)jp.Value, d);
                        if (jt != null) break;
                    }
                }
            }
            return jt;
        }

        private static JObject JObjectFindObj(JObject c, string d)
        {
            JToken jt = null;

            jt = c.Properties().Where(x => x.Name == d).FirstOrDefault()?.Value;

            // If the direct property exists but is not an object, nested objects are not searched:
            // {"a":1,"b":{"a":{}}} gives null for "a".
            if ((jt != null) && (jt.Type == JTokenType.Object))
            {
                return (JObject)jt;
            }

            if (jt == null)
            {
                foreach (JProperty jp in c.Properties())
                {
                    if (jp.Value is JObject)
                    {
                        jt = JObjectFindObj((JObject)jp.Value, d);
                        if (jt != null) break;
                    }
                }
            }
            return jt as JObject;
        }

        public static JArray AsJArray(JToken c)
        {
            {
                // JSON null, a missing token and any non-array value all give a new empty array,
                // so callers can iterate without checks.
                if ((c == null) || (c.Type == JTokenType.Null))
                {
                    return new JArray();
                }
                else if (c.Type == JTokenType.Array)
                {
                    return c as JArray;
                }
                else
                {
                    return new JArray();
                }
            }
        }

        /// <summary>
        /// Names are tried in the order given and the first present property is returned; a null
        /// object or no match gives null.
        /// </summary>
        public static JToken GetFirstExistingValue(this JObject c, params string[] values)
        {
            JToken result = null;
            if (c != null)
            {
                foreach (var i in values)
                {
                    JProperty jProp = c.Properties().FirstOrDefault(x => x.Name == i);
                    if (jProp != null)
                    {
                        if (jProp.Value?.ToString() == null)
                        {
                            continue;
                        }
                        result = c[jProp.Name];
                        break;
                    }
                }
            }
            return result;
        }

        public static JObject ParseJObject(string c)
        {
            // Null, empty or whitespace input returns null without logging, while text that fails
            // to parse (such as "[1]", which is not an object) is logged and also gives null.
            if (string.IsNullOrWhiteSpace(c))
            {
                return null;
            }

            try
            {
                return JObject.Parse(c);
            }
            catch (Exception ex)
            {
                Logger.Log($"ConvertToJObject: Error: {ex.Message}" + (ex.InnerException != null ? $"\n\tinner message: {ex.InnerException.Message}" : "") + $"\n\tstack trace: {ex.StackTrace}");
                return null;
            }
        }

        public static Newtonsoft.Json.Linq.JArray ToJArray<T>(this List<T> c)
        {
            JArray jArray = new JArray();
            // A null list throws here, because foreach dereferences it.
            foreach (T item in c)
            {
                jArray.Add(item);
            }
            return jArray;
        }
    }
}
