/*
 * Compares an earlier and a later inventory snapshot of one category and turns the differences
 * into change events that carry the asset's guid, hostname and IP from settings. For physical
 * memory and system drive size it compares one number taken from the first entry of each snapshot.
 * For USB devices, drivers and applications it runs FindDifference in both directions to find
 * added and removed entries, leaving out any that match the ignore list. AnalyzeChangeAsync
 * appends to the shared collectedEvents array and then calls SendData, which posts only the events
 * added since the last send and rewrites the results file with every event held so far.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using ForensicsCollector;
using HardwareChangeModel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using AssetEventType = InventoryModel.InventoryCategory;

namespace AssetTracking
{
    /// <summary>
    /// Turns two snapshots of one inventory category into change events, uploads each event once,
    /// and keeps every event in collectedEvents for the local results file.
    /// </summary>
    internal class AssetTrackingEvents
    {
        private EndPointDataCollector.Log log;
        private string assetGuid;
        private string hostname;
        private string ipAddress;
        /// <summary>
        /// Grows across every AnalyzeChangeAsync call on this instance and is never cleared, so the
        /// results file always holds all categories analyzed so far.
        /// </summary>
        private JArray collectedEvents;
        /// <summary>
        /// Index into collectedEvents of the first event not yet handed to SendData's batching;
        /// events before it are never posted again.
        /// </summary>
        private int sentEvents;
        /// <summary>
        /// Each entry's text, with whitespace removed, is matched as a substring against candidate
        /// entries in FindDifference; an entry that contains it is dropped.
        /// </summary>
        private JArray ignoredEntries;
        private string resultsUrl;
        private string resultsPath;
        /// <summary>
        /// Chooses between posting batches to resultsUrl and only logging them; the file save in
        /// SendData happens either way.
        /// </summary>
        private bool isAgent;

        /// <summary>
        /// Reads all settings once at construction, so later changes to the settings object do not
        /// reach this instance. A missing key leaves the matching string field null instead of the
        /// empty string set just above.
        /// </summary>
        public AssetTrackingEvents(EndPointDataCollector.Log logger, JObject settings, JArray ignoreList)
        {
            assetGuid = string.Empty;
            hostname = string.Empty;
            ipAddress = string.Empty;
            collectedEvents = new JArray();
            ignoredEntries = new JArray();
            resultsUrl = string.Empty;
            resultsPath = string.Empty;
            isAgent = true;
            log = logger;
            resultsUrl = settings["results_url"]?.ToString();
            resultsPath = settings["results_path"]?.ToString();
            // bool.TryParse sets isAgent to false when "agent" is missing or is not "true" or
            // "false", so the default of true set above holds only if the setting parses as true.
            bool.TryParse(settings["agent"]?.ToString(), out isAgent);
            assetGuid = settings["asset_guid"]?.ToString();
            hostname = settings["hostname"]?.ToString();
            ipAddress = settings["ip_address"]?.ToString();
            ignoredEntries = ignoreList;
        }

        /// <summary>
        /// Returns false without sending or saving when either snapshot is null or empty. Otherwise
        /// it appends this category's events, runs SendData and returns true, even if building the
        /// events threw and was logged. Event types not listed in the switch add no events, but
        /// still trigger a send and save.
        /// </summary>
        public async Task<object> AnalyzeChangeAsync(AssetEventType event_type, JArray old_entries, JArray new_entries)
        {
            // Awaiting a completed task gives the async method an await; result stays true on
            // every path that reaches the end.
            bool result = await Task.FromResult(true);

            log.Add("AssetTrackingEvents:AnalyzeAssetsChangeAndLog -> Analyzing data for type: \"" + GetEventTypeName(event_type) + "\"...");
            if (old_entries == null || old_entries.Count < 1)
            {
                log.Add("AssetTrackingEvents:AnalyzeAssetsChangeAndLog -> No data available for old entries. Terminating...");
                return false;
            }

            if (new_entries == null || new_entries.Count < 1)
            {
                log.Add("AssetTrackingEvents:AnalyzeAssetsChangeAndLog -> No data available for new entries. Terminating...");
                return false;
            }

            try
            {
                // Only the first element of each array is read for the two size categories. The
                // list categories compare whole entries, so a single changed field in an entry
                // yields both an added and a removed event for it.
                switch (event_type)
                {
                    case AssetEventType.Physical_Memory:
                        {
                            // A missing or non-numeric value parses as 0. For example, an old
                            // snapshot with no memory field against a new 16384 compares 0 with
                            // 16384 and reports an Increase.
                            int.TryParse(old_entries[0]["installed_physical_memory_mb"]?.ToString(), out var num);
                            int.TryParse(new_entries[0]["installed_physical_memory_mb"]?.ToString(), out var num2);
                            if (num != num2)
                            {
                                JObject jObject = new JObject();
                                jObject.Add("asset_guid", assetGuid);
                                jObject.Add("hostname", hostname);
                                jObject.Add("ip_address", ipAddress);
                                jObject.Add("artifact_type", GetEventTypeName(event_type));
                                // Direction comes from old versus new: old 16384 and new 8192 give
                                // Decrease, and the event records the new value, 8192, as
                                // artifact_property. Equal values add no event at all.
                                jObject.Add("change_type", (num > num2) ? GetChangeKindName(ChangeKind.Decrease) : GetChangeKindName(ChangeKind.Increase));
                                jObject.Add("artifact_property", num2);
                                jObject.Add("artifact_details", null);
                                collectedEvents.Add(jObject);
                            }

                            break;
                        }
                    case AssetEventType.Total_Disk_Size:
                        {
                            int.TryParse(old_entries[0]["total_system_drive_size_mb"]?.ToString(), out var num3);
                            int.TryParse(new_entries[0]["total_system_drive_size_mb"]?.ToString(), out var num4);
                            if (num3 != num4)
                            {
                                JObject jObject2 = new JObject();
                                jObject2.Add("asset_guid", assetGuid);
                                jObject2.Add("hostname", hostname);
                                jObject2.Add("ip_address", ipAddress);
                                jObject2.Add("artifact_type", GetEventTypeName(event_type));
                                jObject2.Add("change_type", (num3 > num4) ? GetChangeKindName(ChangeKind.Decrease) : GetChangeKindName(ChangeKind.Increase));
                                jObject2.Add("artifact_property", num4);
                                jObject2.Add("artifact_details", null);
                                collectedEvents.Add(jObject2);
                            }

                            break;
                        }
                    case AssetEventType.USB_Device:
                        {
                            // Entries in the new snapshot with no deep-equal match in the old one
                            // become New Hardware events. The "device" field becomes the property
                            // and the whole entry is kept as details.
                            JArray value4 = FindDifference(new_entries, old_entries);
                            using (IEnumerator<JToken> enumerator4 = value4.GetEnumerator())
                            {
                                while (enumerator4.MoveNext())
                                {
                                    JToken current4 = enumerator4.Current;
                                    JObject value5 = new JObject
                                    {
                                        { "asset_guid", assetGuid },
                                        { "hostname", hostname },
                                        { "ip_address", ipAddress },
                                        { "artifact_type", GetEventTypeName(event_type) },
                                        { "change_type", GetChangeKindName(ChangeKind.New_Hardware) },
                                        {
                                            "artifact_property",
                                            current4["device"]
                                        },
                                        { "artifact_details", current4 }
                                    };
                                    collectedEvents.Add(value5);
                                }
                            }

                            // The arguments are swapped, so this pass finds old entries with no
                            // match in the new snapshot; they are reported as Hardware Removed.
                            value4 = FindDifference(old_entries, new_entries);
                            using (IEnumerator<JToken> enumerator5 = value4.GetEnumerator())
                            {
                                while (enumerator5.MoveNext())
                                {
                                    JToken current5 = enumerator5.Current;
                                    JObject value6 = new JObject
                                    {
                                        { "asset_guid", assetGuid },
                                        { "hostname", hostname },
                                        { "ip_address", ipAddress },
                                        { "artifact_type", GetEventTypeName(event_type) },
                                        { "change_type", GetChangeKindName(ChangeKind.Hardware_Removed) },
                                        {
                                            "artifact_property",
                                            current5["device"]
                                        },
                                        { "artifact_details", current5 }
                                    };
                                    collectedEvents.Add(value6);
                                }
                            }

                            break;
                        }
                    case AssetEventType.System_Driver:
                        {
                            // Drivers use the same two-pass comparison as USB devices but take
                            // "name" as the property. Added drivers are reported as New Hardware
                            // and missing ones as Hardware Removed.
                            JArray value = FindDifference(new_entries, old_entries);
                            using (IEnumerator<JToken> enumerator = value.GetEnumerator())
                            {
                                while (enumerator.MoveNext())
                                {
                                    JToken current = enumerator.Current;
                                    JObject value2 = new JObject
                                    {
                                        { "asset_guid", assetGuid },
                                        { "hostname", hostname },
                                        { "ip_address", ipAddress },
                                        { "artifact_type", GetEventTypeName(event_type) },
                                        { "change_type", GetChangeKindName(ChangeKind.New_Hardware) },
                                        {
                                            "artifact_property",
                                            current["name"]
                                        },
                                        { "artifact_details", current }
                                    };
                                    collectedEvents.Add(value2);
                                }
                            }

                            value = FindDifference(old_entries, new_entries);
                            using (IEnumerator<JToken> enumerator2 = value.GetEnumerator())
                            {
                                while (enumerator2.MoveNext())
                                {
                                    JToken current2 = enumerator2.Current;
                                    JObject value3 = new JObject
                                    {
                                        { "asset_guid", assetGuid },
                                        { "hostname", hostname },
                                        { "ip_address", ipAddress },
                                        { "artifact_type", GetEventTypeName(event_type) },
                                        { "change_type", GetChangeKindName(ChangeKind.Hardware_Removed) },
                                        {
                                            "artifact_property",
                                            current2["name"]
                                        },
                                        { "artifact_details", current2 }
                                    };
                                    collectedEvents.Add(value3);
                                }
                            }

                            break;
                        }
                    case AssetEventType.Application:
                        {
                            // Applications use "displayname" as the property and are reported as
                            // Software Installed for the first pass and Software Uninstalled for
                            // the reverse pass.
                            JArray value7 = FindDifference(new_entries, old_entries);
                            using (IEnumerator<JToken> enumerator6 = value7.GetEnumerator())
                            {
                                while (enumerator6.MoveNext())
                                {
                                    JToken current6 = enumerator6.Current;
                                    JObject value8 = new JObject
                                    {
                                        { "asset_guid", assetGuid },
                                        { "hostname", hostname },
                                        { "ip_address", ipAddress },
                                        { "artifact_type", GetEventTypeName(event_type) },
                                        { "change_type", GetChangeKindName(ChangeKind.Software_Installed) },
                                        {
                                            "artifact_property",
                                            current6["displayname"]
                                        },
                                        { "artifact_details", current6 }
                                    };
                                    collectedEvents.Add(value8);
                                }
                            }

                            value7 = FindDifference(old_entries, new_entries);
                            using (IEnumerator<JToken> enumerator7 = value7.GetEnumerator())
                            {
                                while (enumerator7.MoveNext())
                                {
                                    JToken current7 = enumerator7.Current;
                                    JObject value9 = new JObject
                                    {
                                        { "asset_guid", assetGuid },
                                        { "hostname", hostname },
                                        { "ip_address", ipAddress },
                                        { "artifact_type", GetEventTypeName(event_type) },
                                        { "change_type", GetChangeKindName(ChangeKind.Software_Uninstalled) },
                                        {
                                            "artifact_property",
                                            current7["displayname"]
                                        },
                                        { "artifact_details", current7 }
                                    };
                                    collectedEvents.Add(value9);
                                }
                            }

                            break;
                        }
                }
            }
            catch (Exception ex)
            {
                // An exception part-way through keeps any events already added for this call; they
                // are still sent and saved below.
                log.AddException(ex);
                log.Add("AssetTrackingEvents:AnalyzeAssetsChangeAndLog -> Error occurred while analyzing event for type \"" + GetEventTypeName(event_type) + "\": " + ex.Message + ((ex.InnerException != null) ? ("\n\tinner message: " + ex.InnerException.Message) : "") + "\n\tstack trace: " + ex.StackTrace);
            }

            log.Add("AssetTrackingEvents:AnalyzeAssetsChangeAndLog -> Analysis is done.");
            // Each call sends this call's events and saves every event gathered since
            // construction.
            await SendData();
            return result;
        }

        /// <summary>
        /// Turns enum names into readable labels by replacing underscores with spaces, e.g.
        /// USB_Device becomes "USB Device". The same labels are stored in artifact_type and
        /// change_type.
        /// </summary>
        private string GetEventTypeName(AssetEventType eventType)
        {
            return eventType.ToString().Replace("_", " ");
        }

        private string GetChangeKindName(ChangeKind changeKind)
        {
            return changeKind.ToString().Replace("_", " ");
        }

        /// <summary>
        /// Returns the JObject children of source that have no deep-equal counterpart anywhere in
        /// other and do not match the ignore list; non-object tokens in source are skipped. Every
        /// pair is compared, so the cost grows with the product of the two array sizes. Duplicate
        /// entries in source are all kept out when other holds one equal copy. If anything throws,
        /// the error is logged and the entries found so far are returned.
        /// </summary>
        private JArray FindDifference(JArray source, JArray other)
        {
            JArray jArray = new JArray();
            try
            {
                foreach (JObject item in source.Children<JObject>())
                {
                    bool flag = false;
                    foreach (JObject item2 in other.Children<JObject>())
                    {
                        // DeepEquals compares property names and values structurally, so any
                        // differing field, including one that changes between scans, makes two
                        // entries unequal.
                        if (JToken.DeepEquals(item, item2))
                        {
                            flag = true;
                            break;
                        }
                    }

                    if (!flag)
                    {
                        // Builds a compact form of the entry by removing all whitespace and then
                        // all double quotes. For example, {"name": "usb hub"} becomes
                        // {name:usbhub}.
                        string entryText = Regex.Replace(JsonConvert.SerializeObject(item), "\\s+", "").Replace("\"", "");
                        // The ignore entry loses its whitespace but not its quotes before the
                        // substring test. An entry "usb hub" becomes usbhub and matches the
                        // example above, while a pattern written with quotes in its text would
                        // never match the quote-free entry text.
                        if (!ignoredEntries.Any((JToken v) => entryText.Contains(Regex.Replace(v.ToString(), "\\s+", ""))))
                        {
                            jArray.Add(item);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                log.AddException(ex);
                log.Add("AssetTrackingEvents:FindDifference -> Error: " + ex.Message + ((ex.InnerException != null) ? ("\n\tinner message: " + ex.InnerException.Message) : "") + "\n\tstack trace: " + ex.StackTrace);
            }

            return jArray;
        }

        /// <summary>
        /// Posts only events added since the last call and then rewrites the results file with all
        /// collected events. Nothing is sent or written while collectedEvents is empty. Errors from
        /// posting a batch or writing the file are logged without stopping the rest of the method.
        /// </summary>
        private async Task SendData()
        {
            try
            {
                log.Add("AssetTrackingEvents:SendData -> Sending collected data...");
                if (collectedEvents.Count > 0)
                {
                    // Batch size for posting. For example, 250 unsent events split into batches of
                    // 100, 100 and 50, and the last partial batch is added after the loop.
                    int num = 100;
                    List<List<JObject>> list = new List<List<JObject>>();
                    List<JObject> list2 = new List<JObject>();
                    // Skip(sentEvents) starts at the first event this method has not yet batched,
                    // so earlier categories' events are not posted a second time.
                    foreach (JObject item in collectedEvents.Skip(sentEvents))
                    {
                        list2.Add(item);
                        if (list2.Count >= num)
                        {
                            list.Add(list2);
                            list2 = new List<JObject>();
                        }
                    }

                    if (list2.Count > 0)
                    {
                        list.Add(list2);
                    }
                    // The marker moves forward before any POST runs, so a batch that fails to post
                    // is logged but is not retried on a later call.
                    sentEvents = collectedEvents.Count;

                    // In agent mode each batch goes out as a separate request, and a failed batch
                    // does not stop the ones after it.
                    if (isAgent)
                    {
                        foreach (List<JObject> item2 in list)
                        {
                            try
                            {
                                JObject value = new JObject
                                {
                                    { "cmd", "send_data_asset_tracking_events_results" },
                                    {
                                        "entries",
                                        new JArray(item2)
                                    }
                                };
                                // Each request body wraps the batch in "entries" next to a fixed
                                // "cmd" value for the results endpoint.
                                await APIClient.POST(resultsUrl, value);
                                log.Add($"AssetTrackingEvents:SendData -> Sent entries: {item2.Count}");
                            }
                            catch (Exception ex)
                            {
                                log.AddException(ex);
                                log.Add("AssetTrackingEvents:SendData -> Error on sending data: " + ex.Message + ((ex.InnerException != null) ? ("\n\tinner message: " + ex.InnerException.Message) : "") + "\n\tstack trace: " + ex.StackTrace);
                            }

                            log.Add("AssetTrackingEvents:SendData -> Data sending completed");
                        }
                    }
                    else
                    {
                        // Outside agent mode nothing is posted; one completion line is logged per
                        // batch.
                        foreach (List<JObject> item3 in list)
                        {
                            log.Add("AssetTrackingEvents:SendData -> Data sending completed");
                        }
                    }

                    // The results file is written only when FileHelper.RYVN5mPWuQ returns false
                    // for resultsPath; otherwise the skip message below is logged.
                    if (!FileHelper.RYVN5mPWuQ(resultsPath))
                    {
                        log.Add("AssetTrackingEvents:SendData -> Saving entries...");
                        // An error while deleting the old file is ignored; WriteAllText below
                        // replaces the file's contents in any case.
                        if (File.Exists(resultsPath))
                        {
                            try
                            {
                                File.Delete(resultsPath);
                            }
                            catch
                            {
                            }
                        }

                        try
                        {
                            // Directory.Create makes any missing parent folders of resultsPath and
                            // does nothing if they already exist.
                            FileInfo fileInfo = new FileInfo(resultsPath);
                            fileInfo.Directory.Create();
                            // Writes every event collected so far, not just this call's batch, as
                            // one indented JSON array. Each save therefore replaces the previous
                            // file with a larger, complete set.
                            File.WriteAllText(resultsPath, new JArray(collectedEvents).ToString(Formatting.Indented));
                            log.Add($"AssetTrackingEvents:SendData -> Saved entries: {collectedEvents.Count}");
                        }
                        catch (Exception ex2)
                        {
                            log.AddException(ex2);
                            log.Add("AssetTrackingEvents:SendData -> Error on saving entries: " + ex2.Message + ((ex2.InnerException != null) ? ("\n\tinner message: " + ex2.InnerException.Message) : "") + "\n\tstack trace: " + ex2.StackTrace);
                        }
                    }
                    else
                    {
                        log.Add("AssetTrackingEvents:SendData -> Setting file_path_to_save not found. Data saving skipped.");
                    }
                }
            }
            catch (Exception ex3)
            {
                // Catches failures outside the per-batch and file handlers, such as an element of
                // collectedEvents that is not a JObject. Unlike the other handlers it does not
                // call log.AddException.
                log.Add("AssetTrackingEvents:SendData -> SendData error:");
                log.Add(ex3.Message + ((ex3.InnerException != null) ? ("\n\tinner message: " + ex3.InnerException.Message) : "") + "\n\tstack trace: " + ex3.StackTrace);
            }
        }
    }
}
