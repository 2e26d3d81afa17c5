/*
 * Builds an inventory of installed applications from the machine-wide Uninstall registry keys,
 * reading the native view and then the WOW6432Node view, under a named mutex that guards against
 * overlapping runs. Each qualifying subkey becomes an entry keyed by asset_guid and lowercased
 * display name, and repeats across the two views are dropped. If a results file from an earlier
 * run exists, its entries become the baseline that AssetTrackingEvents compares with the new list,
 * and that file is then deleted. The new list is then written to results_path and sent to
 * results_url, either by direct POST or, when from_agent is true, wrapped in a
 * send_data_win_inventory command.
 */
using EndPointDataCollector;
using EndPointDataCollector.Collectors;
using ForensicsCollector;
using Lf4YAj6WvXtfkUSBhvW;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace AppsInstalledInventory
{
	internal class AppsInstalledCollector : CollectorBase
	{
		/// <summary>
		/// Ignores configPath and delegates to Collect; the boxed result is true for a completed
		/// run and false when the mutex is busy.
		/// </summary>
		public override Task<object> VjkYVBqIJs(JObject config, string configPath) => Collect(config);

		public async Task<object> Collect(JObject jo)
		{
			Logger.fqqPKUOnu2("inventory_apps_installed started");
			List<InventoryAppsInstalledEntry> internetInstalledEntry = new List<InventoryAppsInstalledEntry>();
			string text = "forensics_inventory_apps_installed";
			// The named mutex is held until the run ends; a second call meanwhile waits 1 ms and
			// returns false instead of the usual true.
			using HeldMutex mutex = new HeldMutex(text);
			if (!mutex.WaitOne(1))
			{
				Logger.fqqPKUOnu2("Canceled. Another instance of inventory_apps_installed running.");
				return false;
			}
			bool result2;
			// A missing key or non-boolean text leaves result2 false, which selects plain POST
			// sending and the plain entries file format.
			bool.TryParse(jo["from_agent"]?.ToString(), out result2);
			JArray jarray = new JArray();
			try
			{
				// A missing or non-array value yields an empty array, so AssetTrackingEvents never
				// receives a null exclusion list.
				jarray = (jo["activity_tracking_excluded_values"] as JArray);
				if (jarray == null)
				{
					jarray = new JArray();
				}
			}
			catch
			{
			}
			Logger.fqqPKUOnu2("Started collecting");
			bool flag = true;
			// Holds the entry_guid values already taken, so an app listed in both registry views,
			// or under names differing only in case, is kept once, with the native view winning.
			List<string> existingAppKeys = new List<string>();
			string[] array = new string[]
			{
				"SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall",
				"SOFTWARE\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall"
			};
			foreach (string regKey in array)
			{
				// OpenSubKey gives null when a key is absent, such as WOW6432Node on a 32-bit
				// system, and that view is then skipped.
				using (RegistryKey uninstallKey = Registry.LocalMachine.OpenSubKey(regKey))
				{
					if (uninstallKey == null)
					{
						continue;
					}
					foreach (string subKeyName in uninstallKey.GetSubKeyNames())
					{
						using (RegistryKey subKey = uninstallKey.OpenSubKey(subKeyName))
						{
							object value = subKey.GetValue("DisplayName");
							if (!StringHelper.vActCufVvw((value != null) ? value.ToString() : null))
							{
								InventoryAppsInstalledEntry entry = new InventoryAppsInstalledEntry();
								entry.device = Environment.MachineName;
								entry.hostname = Environment.MachineName;
								value = subKey.GetValue("DisplayName");
								entry.displayname = ((value != null) ? value.ToString() : null);
								value = subKey.GetValue("Publisher");
								entry.publisher = ((value != null) ? value.ToString() : null);
								value = subKey.GetValue("DisplayVersion");
								entry.displayversion = ((value != null) ? value.ToString().Trim() : null);
								// The result is indexed 0 to 3, so the parser must return at least
								// four elements, including for a null or unparsable
								// displayversion.
								int?[] version = VersionParser.LLstZLJHGX(entry.displayversion);
								entry.version_level1 = version[0];
								entry.version_level2 = version[1];
								entry.version_level3 = version[2];
								entry.version_level4 = version[3];
								value = subKey.GetValue("VersionMajor");
								entry.versionmajor = ((value != null) ? value.ToString().Trim() : null);
								value = subKey.GetValue("VersionMinor");
								entry.versionminor = ((value != null) ? value.ToString().Trim() : null);
								value = subKey.GetValue("InstallLocation");
								entry.install_location = ((value != null) ? value.ToString().Trim() : null);
								// A whitespace-only path becomes empty after Trim and is stored as
								// null, so the fallback below sees one empty form.
								if (string.IsNullOrEmpty(entry.install_location))
								{
									entry.install_location = null;
								}
								value = subKey.GetValue("InstallDate");
								string text2 = (value != null) ? value.ToString().Trim() : null;
								DateTime value2;
								// Only an exact eight-digit yyyyMMdd string parses; a value with
								// separators or a time part, or no value at all, leaves
								// install_date null.
								if (DateTime.TryParseExact(text2, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out value2))
								{
									entry.install_date = new DateTime?(value2);
								}
								// The executable creation time is looked up only when no install
								// date was recorded.
								if (!entry.install_date.HasValue)
								{
									entry.executable_creation_date = this.GetExecutableCreationDate(entry.install_location);
								}
								// entry_guid is built from asset_guid and the lowercased name
								// only, so it stays the same across version changes;
								// modified_entry_guid adds displayversion, versionmajor and
								// versionminor to its input.
								entry.entry_guid = HashHelper.KUFPSnpb8S(string.Format("{0}¦¦{1}", jo["asset_guid"], entry.displayname.ToLower()));
								entry.modified_entry_guid = HashHelper.KUFPSnpb8S(string.Concat(new string[]
								{
									entry.entry_guid,
									"¦¦",
									entry.displayversion,
									"¦¦",
									entry.versionmajor,
									"¦¦",
									entry.versionminor
								}));
								entry.device_guid = jo["asset_guid"].ToString();
								// An entry is kept only when device_guid passes the check and its
								// entry_guid is new in this run.
								if (!StringHelper.vActCufVvw(entry.device_guid) && !existingAppKeys.Contains(entry.entry_guid))
								{
									existingAppKeys.Add(entry.entry_guid);
									internetInstalledEntry.Add(entry);
								}
							}
						}
					}
				}
			}
			Logger.fqqPKUOnu2(string.Format("Collected entries: {0}", internetInstalledEntry.Count));
			// A missing results_path becomes an empty string, for which File.Exists is false, so
			// no baseline is read.
			string path2 = Environment.ExpandEnvironmentVariables(ConfigReader.chg1xNZRfp(jo, "results_path") ?? "");
			string resultsUrl = ConfigReader.chg1xNZRfp(jo, "results_url");
			// This one compact JSON string feeds change analysis, the saved file and the sent
			// payload.
			string text3 = JsonConvert.SerializeObject(internetInstalledEntry, Formatting.None);
			if (File.Exists(path2))
			{
				JArray source = new JArray();
				try
				{
					JObject jobject = JObject.Parse(File.ReadAllText(path2));
					// The stored "value" is Base64 of UTF-8 JSON, matching how text4 is built
					// below; a run without from_agent stored the plain "entries" array instead.
					// Any parse failure leaves source as an empty array.
					source = ((jobject["value"] == null) ? ((JArray)jobject["entries"]) : JArray.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(jobject["value"]?.ToString()))));
				}
				catch (Exception ex)
				{
					Logger.fqqPKUOnu2(string.Concat(new string[]
					{
						"Error occurred while parsing old app info results: ",
						ex.Message,
						(ex.InnerException != null) ? ("\n\tinner message: " + ex.InnerException.Message) : "",
						"\n\tstack trace: ",
						ex.StackTrace
					}));
				}
				// source is still null when the old file has neither value nor entries, because
				// the indexer then yields null; analysis is skipped but the file is still deleted.
				if (source != null)
				{
					// Tracking output goes to Inventory_Apps_Installed_Tracking.txt in the results
					// file's directory, and the run is marked as agent.
					JObject jobject = new JObject();
					jobject.Add("asset_guid", ConfigReader.chg1xNZRfp(jo, "asset_guid"));
					jobject.Add("hostname", ConfigReader.chg1xNZRfp(jo, "hostname"));
					jobject.Add("ip_address", ConfigReader.chg1xNZRfp(jo, "ip_address"));
					jobject.Add("results_url", resultsUrl);
					jobject.Add("results_path", Path.Combine(Directory.GetParent(path2).FullName, "Inventory_Apps_Installed_Tracking.txt"));
					jobject.Add("agent", true);
					JArray activeResults = null;
					// activeResults stays null if the serialized list cannot be parsed.
					try
					{
						activeResults = JArray.Parse(text3);
					}
					catch
					{
					}
					await new AssetTracking.AssetTrackingEvents(JobLog(jo), jobject, jarray).AnalyzeChangeAsync(InventoryModel.InventoryCategory.Application, source, activeResults);
				}
				// Deletion follows the awaited analysis, and a failed delete is ignored because
				// the file is overwritten below anyway.
				try
				{
					File.Delete(path2);
				}
				catch
				{
				}
			}
			// The envelope carries the entries as Base64 of UTF-8 JSON plus device, host and
			// callback details; it serves as both the agent-mode file content and the payload for
			// either sending path.
			string text4 = Convert.ToBase64String(Encoding.UTF8.GetBytes(text3));
			JObject jobject2 = new JObject();
			jobject2.Add("value", text4);
			jobject2.Add("device_id", jo["asset_guid"].ToString());
			JObject jobject3 = jobject2;
			JToken jtoken = jo["ip_address"];
			jobject3.Add("host", ((jtoken != null) ? jtoken.ToString() : null));
			jobject2.Add("inventory", "apps_installed");
			jobject2.Add("broker_callback_url", ConfigReader.chg1xNZRfp(jo, "broker_callback_url"));
			if (!StringHelper.vActCufVvw(path2))
			{
				Logger.fqqPKUOnu2("Saving results");
				try
				{
					string text5 = Environment.ExpandEnvironmentVariables(path2);
					// Creates the parent directory when needed so WriteAllText does not fail on a
					// new path.
					new FileInfo(text5).Directory.Create();
					JObject jobject4 = new JObject();
					// If parsing fails the entries key is never added, and non-agent mode then
					// writes an empty object.
					try
					{
						jobject4.Add("entries", JArray.Parse(text3));
					}
					catch (Exception ex2)
					{
						Logger.fqqPKUOnu2(string.Concat(new string[]
						{
							"Saving error: ",
							ex2.Message,
							(ex2.InnerException != null) ? ("\n\tinner message: " + ex2.InnerException.Message) : "",
							"\n\tstack trace: ",
							ex2.StackTrace
						}));
					}
					// In agent mode the file holds the Base64 envelope; otherwise it holds plain
					// entries. The baseline read takes either form next run.
					if (result2)
					{
						jobject4 = jobject2;
					}
					File.WriteAllText(text5, jobject4.ToString(Formatting.Indented, Array.Empty<JsonConverter>()));
				}
				catch (Exception ex3)
				{
					Logger.fqqPKUOnu2(string.Concat(new string[]
					{
						"Saving error: ",
						ex3.Message,
						(ex3.InnerException != null) ? ("\n\tinner message: " + ex3.InnerException.Message) : "",
						"\n\tstack trace: ",
						ex3.StackTrace
					}));
				}
			}
			if (!StringHelper.vActCufVvw(resultsUrl))
			{
				// Nothing is sent when the scan found no entries, although the file was still
				// written.
				if (internetInstalledEntry.Count > 0)
				{
					Logger.fqqPKUOnu2("Sending data");
					try
					{
						// Non-agent mode posts the envelope as is; agent mode wraps it as content
						// of a command and checks ApiResult.Success.
						if (!result2)
						{
							// A null response gives neither a success log nor an error log.
							JToken jtoken2 = await APIClient.POST(resultsUrl, jobject2);
							if (jtoken2 != null)
							{
								Logger.fqqPKUOnu2(string.Format("Data was sent including entries: {0}", internetInstalledEntry.Count));
							}
						}
						else
						{
							JObject jobject5 = new JObject();
							jobject5.Add("cmd", "send_data_win_inventory");
							jobject5.Add("content", jobject2);
							ApiResult apiResult = new APIClient(resultsUrl).Call(jobject5);
							if (!apiResult.Success)
							{
								Logger.fqqPKUOnu2("Data sending error:");
								// The error text falls back from Result to Raw to an empty string,
								// so the logged value is never null.
								string text6 = apiResult.Result;
								if (text6 == null)
								{
									text6 = apiResult.Raw;
								}
								string value3 = text6;
								if (value3 == null)
								{
									value3 = "";
								}
								Logger.fqqPKUOnu2(value3);
							}
							else
							{
								Logger.fqqPKUOnu2(string.Format("Data was sent including entries: {0}", internetInstalledEntry.Count));
							}
						}
					}
					catch (Exception ex4)
					{
						Logger.fqqPKUOnu2(string.Concat(new string[]
						{
							"Data sending error: ",
							ex4.Message,
							(ex4.InnerException != null) ? ("\n\tinner message: " + ex4.InnerException.Message) : "",
							"\n\tstack trace: ",
							ex4.StackTrace
						}));
					}
				}
				else
				{
					Logger.fqqPKUOnu2("There is no logs found to be sent. Data sending skipped.");
				}
			}
			else
			{
				Logger.fqqPKUOnu2("Setting results_url not found. Data sending skipped");
			}
			Logger.fqqPKUOnu2("inventory_apps_installed finished");
			// flag is never changed, so every run past the mutex returns true, even after save or
			// send errors.
			return flag;
		}

		/// <summary>
		/// Returns the creation time of the .exe the path names, or, for a directory, of the first
		/// *.exe in its top level in the order GetFiles returns; a null, empty or missing path, a
		/// directory with no executables, or any exception gives null.
		/// </summary>
		private DateTime? GetExecutableCreationDate(string path)
		{
			if (string.IsNullOrEmpty(path))
			{
				return null;
			}
			DateTime? result;
			try
			{
				if (Path.GetExtension(path).Equals(".exe", StringComparison.OrdinalIgnoreCase))
				{
					result = (File.Exists(path) ? new DateTime?(File.GetCreationTime(path)) : null);
				}
				else if (Directory.Exists(path))
				{
					string[] files = Directory.GetFiles(path, "*.exe", SearchOption.TopDirectoryOnly);
					result = ((files.Length != 0) ? new DateTime?(File.GetCreationTime(files[0])) : null);
				}
				else
				{
					result = null;
				}
			}
			catch (Exception)
			{
				result = null;
			}
			return result;
		}
	}
}
