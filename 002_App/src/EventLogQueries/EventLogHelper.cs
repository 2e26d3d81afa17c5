using EndPointThreatAnalysis;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics.Eventing.Reader;
using System.Linq;
using System.Xml.Linq;

namespace EventLogQueries
{
    /// <summary>
    /// Turns Windows event log entries into JSON objects and reads named fields from those objects.
    /// Every method logs exceptions through AVLog and returns what it has so far, or null.
    /// </summary>
    class EventLogHelper
    {
        /// <summary>
        /// Returns one JObject per matching event, built from the children of the XML "Event" root.
        /// An empty array means there were no matches or the reader could not be created. Text that
        /// looks like a date becomes a DateTime value unless dates says otherwise.
        /// </summary>
        public static JArray ReadEventLogs(LogSource source, string logName, string filter, DateParseHandling dates = DateParseHandling.DateTime)
        {
            JArray ja = new JArray();
            try
            {
                EventLogQuery elq = null;
                EventLogReader elr = null;

                try
                {
                    // The reader starts at the first matching event (a reader made from a bookmark
                    // would start after it and leave that event out).
                    elq = new EventLogQuery(logName, PathType.LogName, filter);
                    elq.Session = new EventLogSession();
                    elq.TolerateQueryErrors = true;
                    elr = new EventLogReader(elq);
                }
                catch (Exception ex)
                {
                    AVLog.Log(source, $"GetEventLogsForFilter: error: {ex.Message}{(ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "")}\n\tstack trace: {ex.StackTrace}");
                }
                
                // The constructor runs inside the try block above. If it throws, elr stays null,
                // the loop below never runs, and the filter is logged so the failing query can be
                // seen.
                if (elr == null)
                {
                    AVLog.Log(source, $@"GetEventLogsForFilter -> Cannot create EventLogReader for filter:");
                    AVLog.Log(source, $@"{filter}");
                }

                // Reading stops at the first null record. A read that throws also leaves er null,
                // so one failed read ends the whole pass, not just that record.
                while (elr != null)
                {
                    EventRecord er = null;
                    
                    try
                    {
                        er = elr.ReadEvent();
                    }
                    catch (Exception ex)
                    {
                        AVLog.Log(source, $"GetEventLogsForFilter: error while reading log reader: {ex.Message}{(ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "")}\n\tstack trace: {ex.StackTrace}");
                    }

                    if (er != null)
                    {
                        JObject jEvent = null;

                        try
                        {
                            // Converting the event XML to JSON gives attributes an "@" prefix and
                            // element text a "#text" key. GetPropertyValueFromLog relies on these
                            // key names.
                            XDocument edXml = XDocument.Parse(er.ToXml());
                            string logJson = JsonConvert.SerializeXNode(edXml);
                            jEvent = JsonConvert.DeserializeObject(logJson, new JsonSerializerSettings { DateParseHandling = dates }) as JObject;
                            jEvent = jEvent?["Event"] as JObject;
                        }
                        catch (Exception ex)
                        {
                            AVLog.Log(source, $"GetEventLogsForFilter: error while reading event logs xml: {ex.Message}{(ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "")}\n\tstack trace: {ex.StackTrace}");
                        }


                        // An event whose XML fails to convert is left out, and the loop moves on
                        // to the next one.
                        if (jEvent != null)
                            ja.Add(jEvent);
                    }
                    else
                        break;
                }
            }
            catch (Exception ex)
            {
                AVLog.Log(source, $"GetEventLogsForFilter: error while getting event logs: {ex.Message}{(ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "")}\n\tstack trace: {ex.StackTrace}");
            }

            return ja;
        }

        public static string GetPropertyValueFromLog(LogSource source, JToken log, string propertyName, string innerpropertyName = null)
        {
            string ret = null;
            try
            {
                // If there is only one Data entry, the conversion yields that entry instead of an
                // array, so it is taken as an array of one. An unnamed entry is text, not an
                // object, and is passed over; a named one without text gives null.
                JToken eventData = log["EventData"]?["Data"];
                JArray eventDataJa = eventData as JArray ?? (eventData != null ? new JArray(eventData) : null);
                if (eventDataJa != null)
                {
                    if (eventDataJa.Count > 0)
                    {
                        foreach (var val in eventDataJa.OfType<JObject>())
                        {
                            if (val["@Name"]?.ToString() == propertyName)
                            {
                                ret = val["#text"]?.ToString();
                                break;
                            }
                        }
                    }
                }

                if (ret == null)
                {
                    var systemObj = (JObject)log["System"];
                    if (systemObj != null)
                    {
                        if (!StringChecks.IsNullOrEmpty(innerpropertyName))
                            ret = systemObj[propertyName]?[innerpropertyName]?.ToString();
                        else if (systemObj.ContainsKey(propertyName))
                            ret = systemObj[propertyName]?.ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                AVLog.Log(source, $"GetPropertyValueFromLog: error: {ex.Message}{(ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "")}\n\tstack trace: {ex.StackTrace}");
            }

            return ret;
        }
    }
}
