/*
 * Collects the Windows ARP cache by running a PowerShell script embedded in the assembly, turning
 * its JSON output into entries, saving them to a file and posting them to a server. CollectAsync
 * does every step in order: find the script resource, run it in a new runspace, parse the first
 * output object as a JSON array, tag and deduplicate the rows, write them under the expanded
 * %programdata% path, and send them in chunks of 100 when a results_url is given. The name and
 * tableName set in the constructor drive the log prefixes, the resource name, the output file name
 * and the table field that is sent. Failures at each stage are logged rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;

namespace ArpCacheCollection
{
	class ArpCacheCollector : CollectorBase
	{
		/// <summary>
		/// Set at the start of each CollectAsync call, so it holds the logger from the latest call.
		/// </summary>
		private EndPointDataCollector.Log logger;
		protected string name,
			tableName;

		// The fields of a script row that its entry id is made of, after hostname and asset guid.
		protected string[] keyFields = { "if_index", "ip_address", "link_layer_address", "state", "policy_store" };


		public override async Task<object> CollectAsync(JObject jo, EndPointDataCollector.Log logger)
		{
			this.logger = logger;

			logger.Add($"[{name}] started");

			// True only when the config value, trimmed and lower-cased, equals "true"; a missing
			// key gives false. It picks the payload shape used when sending.
			bool from_agent = jo["from_agent"]?.ToString()?.ToLower()?.Trim() == "true";

			bool result = false;


			// try run function

			result = await Task.FromResult(true);

			try
			{

				// find and extract powershell script


				Assembly thisAssembly = Assembly.GetExecutingAssembly();

				string resourceName = $"v2.scripts.{tableName}.ps1";

				// Picks the first resource whose name ends with "v2.scripts.<tableName>.ps1",
				// ignoring case, so any namespace prefix before it matches; with no match this is
				// null and the script stays null.
				string manifestResource = thisAssembly.GetManifestResourceNames().FirstOrDefault(x => x.ToLower().EndsWith(resourceName.ToLower()));

				string psScript = null;

				if(!StringChecks.isEmpty(manifestResource))
				{
					using (Stream stream = thisAssembly.GetManifestResourceStream(manifestResource))
					using (StreamReader reader = new StreamReader(stream))
					{
						psScript = reader.ReadToEnd();
					}
				}


				// run powershell script

				if(StringChecks.isEmpty(psScript))
				{
					logger.Add($"[{name}] cannot extract powershell script. finished.");

					// Early exits like this return false, while a run that gets past these checks
					// returns result, which is true.
					return false;
				}


				PowerShell ps = PowerShell.Create(RunspaceMode.NewRunspace);

				ps.AddCommand("Invoke-Command");
				ps.AddParameter("ScriptBlock", ScriptBlock.Create(psScript));

				// Invoke runs the script block synchronously, blocking inside this async method
				// until the script ends.
				List<PSObject> output = ps.Invoke().Cast<PSObject>().ToList();

				string json = null;

				if(output.Count > 0)
				{
					// Only the first output object is read, so its string form must be the whole
					// JSON array; any further output objects are ignored.
					json = output[0].ToString();
				}

				// Script errors are only logged; any output that did come back is still used.
				if(ps.HadErrors)
				{
					foreach(ErrorRecord error in ps.Streams.Error)
					{
						logger.Add($"[{name}] powershell error: {error.Exception.Message}");

						logger.Add($"[{name}] {error.Exception.StackTrace}");
					}
				}

				if(StringChecks.isEmpty(json))
				{
					logger.Add($"[{name}] no data returned from powershell script. finished.");

					return false;
				}



				// parse powershell return json

				List<JObject> jos_raw = new List<JObject>();
				List<JObject> jos = new List<JObject>();

				try
				{
					// Array items that are not objects are dropped. If parsing fails, the error is
					// logged, jos_raw stays empty, and the run goes on to save an empty array.
					foreach (var item in JArray.Parse(json))
					{
						if (item is JObject jo_item)
							jos_raw.Add(jo_item);
					}
				}
				catch (Exception ex)
				{
					logger.Add($"[{name}] error: {ex.Message}" + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") + "\n\tstack trace: " + ex.StackTrace);
				}



				List<string> guids = new List<string>();

				foreach (JObject jo_item in jos_raw)
				{
					try
					{
						// Hostname comes from the config when present, else the machine name;
						// asset_guid copies device_guid as is, which may be null.
						jo_item["hostname"] = jo["hostname"]?.ToString() ?? Environment.MachineName;
						jo_item["asset_guid"] = jo["device_guid"];

						// The id is an MD5 over hostname, asset guid and the key fields (for the
						// ARP cache interface index, IP, MAC, state and policy store) joined by
						// "_", so identical rows from the same device collapse to one id and are
						// kept only once below.
						string entry_guid = EntryHasher.MakeMD5(
							jo_item["hostname"]?.ToString()
							+ "_" + jo_item["asset_guid"]?.ToString()
							+ string.Concat(keyFields.Select(k => "_" + jo_item[k]?.ToString()))
							);

						jo_item["entry_guid"] = entry_guid;


						// The first row with a given id is kept and later duplicates are skipped.
						if (!guids.Contains(entry_guid))
						{
							guids.Add(entry_guid);

							jos.Add(jo_item);
						}
					}
					catch (Exception ex)
					{
						logger.Add($"[{name}] error: {ex.Message}" + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") + "\n\tstack trace: " + ex.StackTrace);
					}
				}


				// log collected entries count
				logger.Add($"[{name}] collected entries: {jos.Count}");



				// save results

				string file = Path.Combine("%programdata%", "forensics", "tools", "data", tableName + ".json");

				logger.Add($"[{name}] saving results");

				try
				{
					// The %programdata% token is only expanded here. Directory.Create adds the
					// forensics\tools\data folders if they are missing, and WriteAllText
					// overwrites the previous run's file.
					file = Environment.ExpandEnvironmentVariables(file);
					new FileInfo(file).Directory.Create();

					var jArray = new JArray(jos);

					File.WriteAllText(file, jArray.ToString(Formatting.Indented));

					logger.Add($"[{name}] results saved to: {file}");
				}
				catch (Exception ex)
				{
					// A failed save is only logged, and sending still goes ahead.
					logger.Add($"[{name}] error: " + ex.Message + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") + "\n\tstack trace: " + ex.StackTrace);
				}

				// chunk size
				int limit = 100;



				// send powershell return json

				string results_url = jo["results_url"]?.ToString();

				if (StringChecks.isEmpty(results_url))
				{
					logger.Add($"[{name}] results_url not found, sending entries to server skipped");
				}
				else if (jos.Count > 0)
				{
					logger.Add($"[{name}] sending entries");

					// break entries into chunks
					List<List<JObject>> chunks = new List<List<JObject>>();
					// Entries are grouped in order into chunks of at most limit; for example 250
					// entries give chunks of 100, 100 and 50.
					List<JObject> chunk = new List<JObject>();

					foreach (JObject entry in jos)
					{
						chunk.Add(entry);

						if (chunk.Count == limit)
						{
							chunks.Add(chunk);

							chunk = new List<JObject>();
						}
					}

					if (chunk.Count > 0)
					{
						chunks.Add(chunk);
					}


					foreach (List<JObject> chunk_item in chunks)
					{
						try
						{
							JObject jo_result = null;

							// The agent payload carries a cmd plus the table; otherwise the
							// payload adds host, hostname and broker_callback_url taken from the
							// config.
							if (from_agent)
							{
								jo_result = new JObject();

								jo_result.Add("cmd", "send_data_windows_generic_artifacts");
								jo_result.Add("table", tableName);
								jo_result.Add("entries", new JArray(chunk_item));
							}
							else
							{
								jo_result = new JObject();

								jo_result.Add("entries", new JArray(chunk_item));
								jo_result.Add("table", tableName);
								jo_result.Add("host", jo["host"]);
								jo_result.Add("hostname", jo["hostname"] ?? Environment.MachineName);
								jo_result.Add("broker_callback_url", jo["broker_callback_url"]);
							}



							// Each chunk is posted and awaited in turn; if one fails, it is logged
							// and the next chunk is still sent.
							await ForensicsCollector.APIClient.POST(results_url, jo_result);

							logger.Add($"[{name}] sent entries: {chunk_item.Count}");
						}
						catch (Exception ex)
						{
							logger.Add($"[{name}] error: " + ex.Message + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") + "\n\tstack trace: " + ex.StackTrace);
						}
					}
				}
				else
				{
					logger.Add($"[{name}] sending skipped, no entries collected");
				}
			}
			catch (Exception ex)
			{
				logger.Add($"[{name}] error: " + ex.Message + (ex.InnerException != null ? "\n\tinner message: " + ex.InnerException.Message : "") + "\n\tstack trace: " + ex.StackTrace);
			}


			return result;
		}


		/// <summary>
		/// Runs CollectAsync with the config and the log returned by JobLog(config).
		/// </summary>
		public override Task<object> VjkYVBqIJs(JObject config, string configPath) => CollectAsync(config, JobLog(config));

		public ArpCacheCollector()
		{
			// name only prefixes log lines; tableName builds the resource name, the file
			// forensics_windows_arpcache.json and the table field in payloads.
			name = "Windows ARP Cache";
			tableName = "forensics_windows_arpcache";
		}
	}
}
