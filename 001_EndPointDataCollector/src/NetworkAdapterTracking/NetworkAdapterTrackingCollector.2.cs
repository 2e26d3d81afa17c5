/*
 * Runs one pass of network-adapter checks on a Windows host while holding a named mutex. It reads
 * the policy from the request and gathers WMI adapter and adapter-configuration records, pairing
 * them by InterfaceIndex into NetworkAdapter objects for enabled adapters. It backs up each
 * adapter's DNS list and the hosts file under ProgramData. Request flags then pick one path:
 * restore DNS and hosts, force the blocking DNS servers, or monitor the external IP, DNS servers
 * and sensitive adapter types, logging and blocking as policy says. Results are posted to
 * results_url and/or written to results_path, and the helpers rely on fields that RunAsync sets
 * first.
 */
using System.IO;
using System.Management;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Threading.Tasks;
using ForensicsCollector;
namespace NetworkAdapterTracking
{
	using ytembtSlnkMxxODUKG;
	using K0rqhdVoD62kRXNyNK9;
	using bjtcdt02bZJpad8acwI;
	using V4SVFCQwmc3inb9SVpG;
	using TZNK2g0EjSHYtq2OCVR;
	using fQsR9aG3if3N8BbJcCy;
	using EqXYo6FXPpmie2fgyHN;
	/// <summary>
	/// State lives in instance fields that RunAsync resets on each call, and the helper methods
	/// read those fields instead of taking them as parameters.
	/// </summary>
	internal class NetworkAdapterTrackingCollector : CollectorBase
	{
		/// <summary>
		/// Set by RunAsync and used by every helper, so a helper called before RunAsync would
		/// dereference null.
		/// </summary>
		private ActivityLogger log = null;
		private JObject requestData = null;
		private JObject policyConfig = null;
		/// <summary>
		/// Keyed by the adapter's ANtGrUXeOr() value, each value a JObject holding a
		/// "DNSServerSearchOrder" array. It is loaded from adapters_backup.json, and only missing
		/// keys are filled. unblockDNS removes entries, and saveAdaptorBackupSettings writes the
		/// whole dictionary back to disk.
		/// </summary>
		private Dictionary<string, JObject> adapterBackups = null;
		/// <summary>
		/// True only on the monitoring path; it takes part in deciding backend_set_device_blocked.
		/// </summary>
		private bool isMonitoringRun = false;
		/// <summary>
		/// Holds an IPv4 address only; it is null when detection failed or returned IPv6.
		/// isPermittedExternalIp and all three result payloads read it.
		/// </summary>
		private IPAddress externalIp = null;

		/// <summary>
		/// Returns false only on the early exits (mutex busy, no policy config, no enabled
		/// adapter), and those exits also skip sending and saving. Every other path returns true,
		/// because each step catches and logs its own exceptions.
		/// </summary>
		public async Task<object> RunAsync(JObject request, ActivityLogger logger)
		{
			log = logger;
			requestData = request;
			// Awaiting an already-completed task yields true at once, and that value is what the
			// method finally returns.
			bool result = await Task.FromResult(true);
			log.Add("NetworkAdapterTrackingCollector started");
			// Only the text "true", compared after lower-casing and trimming, selects the agent
			// payload shape used when sending.
			bool fromAgent = request?["from_agent"]?.ToString()?.ToLower()?.Trim() == "true";
			JObject output = null;
			JArray entries = null;
			output = new JObject();
			adapterBackups = new Dictionary<string, JObject>();
			// The reason strings are both the entry's "reason" field and the key into
			// adapter.logs, so an adapter holds at most one entry per reason and a later one
			// replaces an earlier one.
			string reasonExternalIp = "Different External IP";
			string reasonDns = "Different DNS";
			string reasonSensitiveType = "Sensitive Adaptor Type";
			HeldMutex instanceMutex = null;
			try
			{
				// Defaults are set first, so the payload still has both fields when a later step
				// throws.
				output["backend_set_device_blocked"] = false;
				output["logs"] = new JArray();
				string mutexName = "forensics_network_adapter_activity_analysis";
				instanceMutex = new HeldMutex(mutexName);
				// When the mutex is not obtained, another run holds it. This call then returns
				// without touching adapters or sending anything, and the finally block still
				// disposes the mutex object.
				bool acquired = instanceMutex.WaitOne(1);
				if (!acquired)
				{
					log.Add("canceled. another instance of NetworkAdapterTrackingCollector running.");
					return false;
				}
				// A config value that is not an object makes the cast throw. The outer catch logs
				// it, and the run goes on to send an empty entry list.
				policyConfig = (JObject)request?["policy"]?["config"];
				if (policyConfig == null)
				{
					log.Add("cannot find policy config");
					log.Add("finished");
					return false;
				}
				JArray blockingDnsTokens = policyConfig["dns_servers_when_blocked"].GgR08IjqDl();
				List<IPAddress> blockingDnsServers = new List<IPAddress>();
				foreach (JToken blockingDnsToken in blockingDnsTokens)
				{
					string blockingDnsText = blockingDnsToken?.ToString()?.Trim();
					IPAddress blockingDnsAddress = null;
					if (IPAddress.TryParse(blockingDnsText, out blockingDnsAddress))
					{
						if (blockingDnsAddress.AddressFamily == AddressFamily.InterNetwork)
						{
							if (!blockingDnsServers.Contains(blockingDnsAddress))
							{
								blockingDnsServers.Add(blockingDnsAddress);
							}
						}
					}
				}
				// Every blocking path checks this flag, so with no valid IPv4 blocking server no
				// adapter's DNS is changed.
				bool canBlockByDns = blockingDnsServers.Count > 0;
				// Live WMI objects are kept next to their JSON snapshots, so a matching object can
				// be handed to each adapter below.
				List<ManagementObject> adapterObjects = new List<ManagementObject>();
				List<JObject> adapterInfos = new List<JObject>();
						try
						{
							// If the query throws part way, the list keeps what was read so far.
							// Pairing may then find nothing, which ends the run at the "cannot
							// find network adapters" check.
							ManagementObjectSearcher adapterSearcher = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_NetworkAdapter");
				foreach (ManagementObject adapterObject in adapterSearcher.Get())
				{
					adapterObjects.Add(adapterObject);
					JObject adapterInfo = new JObject();
					foreach (PropertyData property in adapterObject.Properties)
					{
						object propertyValue = property.Value;
						JToken propertyToken = null;
						// Null property values are stored as null tokens, so every WMI property
						// name exists in the snapshot.
						if (propertyValue != null)
						{
							propertyToken = JToken.FromObject(propertyValue);
						}
						adapterInfo.Add(property.Name, propertyToken);
					}
					adapterInfos.Add(adapterInfo);
				}
						}
						catch (System.Exception ex)
						{
							log.RvOn0lpjB(ex);
							log.Add("error: " + ex.Message);
						}
				List<ManagementObject> configObjects = new List<ManagementObject>();
				List<JObject> configInfos = new List<JObject>();
						try
						{
							ManagementObjectSearcher configSearcher = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_NetworkAdapterConfiguration");
				foreach (ManagementObject configObject in configSearcher.Get())
				{
					configObjects.Add(configObject);
					JObject configInfo = new JObject();
					foreach (PropertyData property in configObject.Properties)
					{
						object propertyValue = property.Value;
						JToken propertyToken = null;
						if (propertyValue != null)
						{
							propertyToken = JToken.FromObject(propertyValue);
						}
						configInfo.Add(property.Name, propertyToken);
					}
					configInfos.Add(configInfo);
				}
						}
						catch (System.Exception ex)
						{
							log.RvOn0lpjB(ex);
							log.Add("error: " + ex.Message);
						}
				// Each configuration record is paired with the adapter record whose InterfaceIndex
				// text is equal, and only pairs whose NetEnabled reads "true" become adapters. For
				// example, config index 7 and adapter index 7 with NetEnabled True are kept, while
				// a config with no matching adapter is dropped.
				List<NetworkAdapter> adapters = new List<NetworkAdapter>();
				foreach (JObject configInfo in configInfos)
				{
					JObject adapterConfig = configInfo;
					JObject adapterInfo = adapterInfos.FirstOrDefault(x => x["InterfaceIndex"]?.ToString() == adapterConfig["InterfaceIndex"]?.ToString());
					if (adapterInfo != null)
					{
						if (adapterInfo["NetEnabled"]?.ToString()?.ToLower() == "true")
						{
							NetworkAdapter adapter = new NetworkAdapter();
							adapter.ib5GXJ9UvF(adapterInfo);
							adapter.config = adapterConfig;
							adapter.ljLGehX4Un(configObjects.FirstOrDefault(x => x.GetPropertyValue("InterfaceIndex")?.ToString() == adapterConfig["InterfaceIndex"]?.ToString()));
							adapter.dw3GpsjgsQ(adapterObjects.FirstOrDefault(x => x.GetPropertyValue("InterfaceIndex")?.ToString() == adapterInfo["InterfaceIndex"]?.ToString()));
							adapter.q1nGKPfYcj(adapterConfig.ToString(Newtonsoft.Json.Formatting.Indented));
							adapter.AaGGDjgvA2(adapterInfo.ToString(Newtonsoft.Json.Formatting.Indented));
							// Trim strips braces and hyphens only at the ends, so "{AB12-CD34}"
							// becomes "ab12-cd34" with its inner hyphen kept.
							adapter.hQJGSlVh8V(adapterInfo["GUID"]?.ToString()?.Trim(new char[] { '{', '}', '-' })?.ToLower());
							// Called here, after policyConfig has been set, because the rule check
							// reads the policy's sensitive_interface_types list.
							adapter.rFZGlTJrVT(isSensitiveAdaptorType(adapter));
							adapter.b5yGc69aI8(request);
							adapters.Add(adapter);
						}
					}
				}
				// Nothing can be backed up, monitored or blocked without an enabled adapter, so
				// the run ends here and sends nothing.
				if (adapters.Count < 1)
				{
					log.Add("cannot find network adapters with configuration");
					log.Add("finished");
					return false;
				}
				// Saved backups are loaded before new ones are taken, so a DNS list captured
				// before an earlier block survives later runs.
				JObject savedBackups = null;
						try
						{
							string backupPath = Environment.ExpandEnvironmentVariables("%programdata%\\forensics\\tools\\settings\\adapters_backup.json");
							if (File.Exists(backupPath))
							{
								string backupText = File.ReadAllText(backupPath);
								// An unparsable backup file is ignored silently, and the backups
								// are then rebuilt from the current configuration.
								savedBackups = null;
								try
								{
									savedBackups = JObject.Parse(backupText);
								}
								catch
								{
								}
								if (savedBackups != null)
								{
									foreach (var backupProperty in savedBackups.Properties())
									{
										JProperty savedBackup = backupProperty;
										// The cast throws for a non-object value, and the catch
										// below then abandons the remaining saved entries.
										adapterBackups[savedBackup.Name.ToString()] = (JObject)(savedBackup.Value);
									}
								}
							}
						}
						catch (System.Exception ex)
						{
							log.RvOn0lpjB(ex);
							log.Add("error: " + ex.Message);
						}
						// Only adapters without a backup get one taken from their current DNS
						// list. An adapter that was blocked earlier therefore keeps its older
						// saved list instead of the blocking servers now in place.
						try
						{
							foreach (NetworkAdapter adapter in adapters)
							{
								if (!adapterBackups.ContainsKey(adapter.ANtGrUXeOr()))
								{
									JObject backup = new JObject();
									JArray dnsServers = new JArray();
									JToken dnsToken = adapter.config["DNSServerSearchOrder"];
									// A null or non-array value gives an empty saved list, and
									// unblockDNS later applies that empty list.
									if (dnsToken.Type == JTokenType.Array)
									{
										dnsServers = (JArray)dnsToken;
									}
									backup.Add("DNSServerSearchOrder", dnsServers);
									adapterBackups.Add(adapter.ANtGrUXeOr(), backup);
								}
							}
						}
						catch (System.Exception ex)
						{
							log.RvOn0lpjB(ex);
							log.Add("error: " + ex.Message);
						}
				// Both backups are written before any DNS or hosts change, so a failure later in
				// the run still leaves something to restore. saveHostsFileBackup writes only when
				// no backup exists.
				saveAdaptorBackupSettings();
				saveHostsFileBackup();
				// Cleared so that a value from an earlier call on this instance is never reused
				// when detection fails.
				externalIp = null;
				try
				{
					log.Add("detecting external ip");
					// The reply of a public IP echo service is trimmed and parsed. Anything that
					// is not IPv4 leaves externalIp null, and the external-IP check is then
					// skipped.
					string externalIpText = APIClient.DownloadString("https://api.ipify.org/")?.Trim();
					externalIp = null;
					IPAddress.TryParse(externalIpText, out externalIp);
					if (externalIp == null || externalIp.AddressFamily != AddressFamily.InterNetwork)
					{
						externalIp = null;
					}
				}
				catch (System.Exception ex)
				{
					log.RvOn0lpjB(ex);
					log.Add("error: " + ex.Message);
				}
				// force_unblock wins over force_block, and monitoring runs only when neither flag
				// reads "true".
				if (request["force_unblock"]?.ToString()?.Trim()?.ToLower() == "true")
				{
					try
					{
						log.Add("executing forced unblocking (from permitted_devices)");
						foreach (NetworkAdapter adapter in adapters)
						{
							// unblockDNS removes each restored adapter's backup entry. The save
							// after the hosts reset writes that smaller dictionary to disk, so the
							// next run takes fresh backups.
							unblockDNS(adapter);
						}
					}
					catch (System.Exception ex)
					{
						log.RvOn0lpjB(ex);
						log.Add("error: " + ex.Message);
					}
					resetHostsFileChanges();
					saveAdaptorBackupSettings();
				}
				else if (request["force_block"]?.ToString()?.Trim()?.ToLower() == "true")
				{
					try
					{
						// Forced blocking leaves backend_set_device_blocked false and adds no log
						// entries, because both are set only on the monitoring path.
						log.Add("executing forced blocking (from blocked_devices)");
						if (canBlockByDns)
						{
							foreach (NetworkAdapter adapter in adapters)
							{
								blockDNS(adapter, blockingDnsServers.Select(x => x.ToString()).ToArray());
							}
						}
						else
						{
							log.Add("cannot block by setting dns list. dns list does not contain valid ipv4 address");
						}
					}
					catch (System.Exception ex)
					{
						log.RvOn0lpjB(ex);
						log.Add("error: " + ex.Message);
					}
					// After blocking, the hosts file is rebuilt from its backup plus the exclusion
					// lines. With no exclusions it is left as it is.
					try
					{
							List<string> exclusions = new List<string>();
							foreach (JToken exclusionToken in policyConfig["dns_server_exclusions"].GgR08IjqDl())
							{
								string exclusion = exclusionToken?.ToString();
								if (!exclusion.plx0pMUtQC())
								{
									exclusions.Add(exclusion);
								}
							}
							if (exclusions.Count > 0)
							{
								resetHostsFileChanges(exclusions);
							}
					}
					catch (System.Exception ex)
					{
						log.RvOn0lpjB(ex);
						log.Add("error: " + ex.Message);
					}
				}
				else
				{
					// Marks this as a monitoring run, so a block made below is reported to the
					// backend.
					isMonitoringRun = true;
					try
					{
						if (externalIp != null)
						{
							log.Add("detected external ipv4 address: " + externalIp.ToString());
							JArray permittedExternalIps = policyConfig["permitted_external_ips"].GgR08IjqDl();
							// An empty permitted list skips the check, instead of treating every
							// address as foreign.
							if (permittedExternalIps.Count > 0)
							{
								// The address counts as permitted when any single policy entry
								// matches it under isPermittedExternalIp.
								if (!permittedExternalIps.Any(isPermittedExternalIp))
								{
									log.Add("different external ip detected");
									if (policyConfig["monitor_external_ip"]?.ToString()?.ToLower() == "true")
									{
										foreach (NetworkAdapter adapter in adapters)
										{
											// createLogEntry returns null when building an entry
											// fails, and such adapters simply get no entry for
											// this reason.
											JObject entry = createLogEntry(adapter, reasonExternalIp);
											if (entry != null)
											{
												adapter.logs[reasonExternalIp] = entry;
											}
										}
									}
									else
									{
										log.Add("external ip monitoring disabled");
									}
									if (policyConfig["block_by_other_external_ip"]?.ToString()?.ToLower() == "true")
									{
										if (canBlockByDns)
										{
											foreach (NetworkAdapter adapter in adapters)
											{
												blockDNS(adapter, blockingDnsServers.Select(x => x.ToString()).ToArray());
											}
										}
										else
										{
											log.Add("cannot block by setting dns list. blocking dns list does not contain valid ipv4 address");
										}
									}
									else
									{
										log.Add("blocking by external ip disabled");
									}
								}
							}
							else
							{
								if (policyConfig["monitor_external_ip"]?.ToString()?.ToLower() == "true")
								{
									log.Add("cannot find permitted ipv4 addresses in policy but monitor_external_ip = true");
								}
								log.Add("external ip monitoring skipped");
							}
						}
						else
						{
							log.Add("external ip address (v4) not detected");
						}
					}
					catch (System.Exception ex)
					{
						log.RvOn0lpjB(ex);
						log.Add("error: " + ex.Message);
					}
					try
					{
						// Unlike the other policy lists, a non-array value here silently becomes
						// an empty list.
						JArray permittedDnsTokens = policyConfig["permitted_dns_servers"] as JArray;
						if (permittedDnsTokens == null)
						{
							permittedDnsTokens = new JArray();
						}
						List<string> permittedDnsRanges = new List<string>();
						foreach (JToken permittedDnsToken in permittedDnsTokens)
						{
							string permittedDns = permittedDnsToken?.ToString()?.Trim();
							if (permittedDns.Contains("/"))
							{
								string[] rangeParts = permittedDns.Split(new string[] { "/" }, System.StringSplitOptions.RemoveEmptyEntries);
								if (rangeParts != null && rangeParts.Length > 1)
								{
									int prefixLength = 0;
									string rangeAddressText = rangeParts[0];
									string prefixText = rangeParts[1];
									IPAddress rangeAddress = null;
									if (IPAddress.TryParse(rangeAddressText, out rangeAddress))
									{
										if (rangeAddress.AddressFamily == AddressFamily.InterNetwork)
										{
											if (int.TryParse(prefixText, out prefixLength))
											{
												if (prefixLength > 0 && prefixLength <= 32)
												{
													if (!permittedDnsRanges.Contains(permittedDns))
													{
														permittedDnsRanges.Add(permittedDns);
													}
												}
											}
										}
									}
								}
							}
							else
							{
								IPAddress permittedAddress = null;
								if (IPAddress.TryParse(permittedDns, out permittedAddress))
								{
									if (permittedAddress.AddressFamily == AddressFamily.InterNetwork)
									{
										if (!permittedDnsRanges.Contains(permittedDns))
										{
											permittedDnsRanges.Add(permittedDns);
										}
									}
								}
							}
						}
						if (permittedDnsRanges.Count > 0)
						{
							// Each adapter has its own try block, so an exception on one adapter
							// does not stop the check of the others.
							foreach (NetworkAdapter adapter in adapters)
							{
								try
								{
									// Only distinct IPv4 servers are compared. An adapter whose
									// DNS list holds only IPv6 or empty entries is therefore never
									// flagged.
									JArray adapterDnsTokens = adapter.config["DNSServerSearchOrder"].GgR08IjqDl();
									List<IPAddress> adapterDnsServers = new List<IPAddress>();
									foreach (JToken adapterDnsToken in adapterDnsTokens)
									{
										string adapterDnsText = adapterDnsToken?.ToString()?.Trim();
										IPAddress adapterDnsAddress = null;
										if (!adapterDnsText.plx0pMUtQC())
										{
											if (IPAddress.TryParse(adapterDnsText, out adapterDnsAddress))
											{
												if (adapterDnsAddress.AddressFamily == AddressFamily.InterNetwork)
												{
													if (!adapterDnsServers.Contains(adapterDnsAddress))
													{
														adapterDnsServers.Add(adapterDnsAddress);
													}
												}
											}
										}
									}
									// The adapter is flagged as soon as one of its servers matches
									// none of the permitted entries under
									// IpAddressMatcher.XE7QjayTGv, and the loop stops there.
									bool hasUnpermittedDns = false;
									foreach (IPAddress adapterDnsServer in adapterDnsServers)
									{
										if (!permittedDnsRanges.Any(range => IpAddressMatcher.XE7QjayTGv(adapterDnsServer, range.Trim())))
										{
											hasUnpermittedDns = true;
											break;
										}
									}
									if (hasUnpermittedDns)
									{
										log.Add("not permitted dns detected. adapter: \"" + adapter.ho1GNm9vH3()["Name"]?.ToString() + "\"");
										if (policyConfig["monitor_dns_server_ip_address"]?.ToString()?.ToLower() == "true")
										{
											JObject entry = createLogEntry(adapter, reasonDns);
											if (entry != null)
											{
												adapter.logs[reasonDns] = entry;
											}
										}
										else
										{
											log.Add("dns ip address monitoring disabled");
										}
										if (policyConfig["block_by_other_dns_server"]?.ToString()?.ToLower() == "true")
										{
											if (canBlockByDns)
											{
												// blockDNS skips an adapter already blocked in this
												// run, for example one blocked above for a foreign
												// external IP.
												blockDNS(adapter, blockingDnsServers.Select(x => x.ToString()).ToArray());
											}
											else
											{
												log.Add("cannot block by setting dns list. dns list does not contain valid ipv4 address");
											}
										}
										else
										{
											log.Add("blocking by external ip disabled");
										}
									}
								}
								catch (System.Exception ex)
								{
									log.RvOn0lpjB(ex);
									log.Add("error: " + ex.Message);
								}
							}
						}
						else
						{
							log.Add("permitted dns list is empty or does not contain valid values (ipv4)");
							log.Add("dns ip address monitoring skipped");
						}
					}
					catch (System.Exception ex)
					{
						log.RvOn0lpjB(ex);
						log.Add("error: " + ex.Message);
					}
					try
					{
						// An entry is made only when the policy flag is on and the adapter's
						// BRFGLXghSE() is true.
						bool logSensitiveTypes = policyConfig["log_activity_for_sensitive_interface_types"]?.ToString()?.ToLower() == "true";
						foreach (NetworkAdapter adapter in adapters)
						{
							try
							{
								if (adapter.BRFGLXghSE() && logSensitiveTypes)
								{
									JObject entry = createLogEntry(adapter, reasonSensitiveType);
									if (entry != null)
									{
										adapter.logs[reasonSensitiveType] = entry;
									}
								}
							}
							catch (System.Exception ex)
							{
								log.RvOn0lpjB(ex);
								log.Add("error: " + ex.Message);
							}
						}
					}
					catch (System.Exception ex)
					{
						log.RvOn0lpjB(ex);
						log.Add("error: " + ex.Message);
					}
					// When any adapter reports D1PGmJr5Tw(), the hosts file is rebuilt from its
					// backup plus the policy's exclusion lines.
					if (adapters.Any(x => x.D1PGmJr5Tw()))
					{
						List<string> exclusions = new List<string>();
						foreach (JToken exclusionToken in policyConfig["dns_server_exclusions"].GgR08IjqDl())
						{
							string exclusion = exclusionToken?.ToString();
							if (!exclusion.plx0pMUtQC())
							{
								exclusions.Add(exclusion);
							}
						}
						if (exclusions.Count > 0)
						{
							resetHostsFileChanges(exclusions);
						}
					}
					// isMonitoringRun is always true on this path, so the flag here depends only
					// on whether some adapter reports D1PGmJr5Tw().
					bool deviceBlocked = adapters.Any(x => x.D1PGmJr5Tw()) && isMonitoringRun;
					if (deviceBlocked)
					{
						output["backend_set_device_blocked"] = deviceBlocked;
					}
					// Flattens every adapter's entries into one array. Each adapter contributes at
					// most one entry per reason.
					JArray logEntries = new JArray();
					foreach (NetworkAdapter adapter in adapters)
					{
						foreach (KeyValuePair<string, JObject> logEntry in adapter.logs)
						{
							logEntries.Add(logEntry.Value);
						}
					}
					output["logs"] = logEntries;
				}
			}
			catch (System.Exception ex)
			{
				log.RvOn0lpjB(ex);
				log.Add("error: " + ex.Message);
			}
			finally
			{
				// Disposed in finally, so the early returns release it too. This happens before
				// the upload and file save below.
				instanceMutex?.Dispose();
			}
			string osSerial = null;
			try
			{
				// Reads the singleton operating-system instance. A failure leaves osSerial null,
				// and null is then sent and saved.
				ManagementObject operatingSystem = new ManagementObject("Win32_OperatingSystem=@");
				osSerial = (string)operatingSystem["SerialNumber"];
			}
			catch (System.Exception ex)
			{
				log.RvOn0lpjB(ex);
				log.Add("error: " + ex.Message);
			}
			// Yields either the monitoring entries or the empty array set at the start. The empty
			// array applies to forced runs and to monitoring that failed before the logs were
			// assigned.
			entries = output["logs"].GgR08IjqDl();
			try
			{
				string resultsUrl = request["results_url"]?.ToString();
				if (!resultsUrl.plx0pMUtQC())
				{
					log.Add("sending data");
					// The agent payload adds a "cmd" field, while the direct payload adds
					// broker_callback_url. Both fall back to the request's host when no external
					// IP was detected.
					if (fromAgent)
					{
						JObject agentPayload = new JObject();
						agentPayload.Add("cmd", "send_data_network_adapters_tracking_results");
						agentPayload.Add("entries", entries);
						agentPayload.Add("host", request["host"]);
						agentPayload.Add("hostname", request["hostname"]?.ToString() ?? Environment.MachineName);
						agentPayload.Add("backend_set_device_blocked", output["backend_set_device_blocked"]);
						agentPayload.Add("device_guid", request["device_guid"]);
						agentPayload.Add("external_ip", externalIp != null ? (JToken)externalIp.ToString() : request["host"]);
						agentPayload.Add("mac_address", request["mac_address"]);
						agentPayload.Add("os_serial", osSerial);
						// A non-null response is only logged; the payload is not resent on
						// failure.
						var agentResponse = await APIClient.POST(resultsUrl, agentPayload);
						if (agentResponse != null)
						{
							log.Add(String.Format("data was sent including entries: {0}", entries.Count));
						}
					}
					else
					{
						JObject payload = new JObject();
						payload.Add("entries", entries);
						payload.Add("host", request["host"]);
						payload.Add("hostname", request["hostname"]?.ToString() ?? Environment.MachineName);
						payload.Add("backend_set_device_blocked", output["backend_set_device_blocked"]);
						payload.Add("device_guid", request["device_guid"]);
						payload.Add("external_ip", externalIp != null ? (JToken)externalIp.ToString() : request["host"]);
						payload.Add("mac_address", request["mac_address"]);
						payload.Add("os_serial", osSerial);
						payload.Add("broker_callback_url", request["broker_callback_url"]);
						var response = await APIClient.POST(resultsUrl, payload);
						if (response != null)
						{
							log.Add(String.Format("data was sent including entries: {0}", entries.Count));
						}
					}
				}
				else
				{
					log.Add("setting results_url not found. data sending skipped");
				}
			}
			catch (System.Exception ex)
			{
				log.RvOn0lpjB(ex);
				log.Add("error: " + ex.Message);
			}
			try
			{
				// The saved file holds the same fields as the direct payload, without
				// broker_callback_url. Its directory is created first.
				string resultsPath = request["results_path"]?.ToString();
				if (!resultsPath.plx0pMUtQC())
				{
					log.Add("saving entries...");
					try
					{
						FileInfo resultsFile = new FileInfo(resultsPath);
						resultsFile.Directory.Create();
						JObject results = new JObject();
						results.Add("entries", entries);
						results.Add("host", request["host"]);
						results.Add("hostname", request["hostname"]?.ToString() ?? Environment.MachineName);
						results.Add("backend_set_device_blocked", output["backend_set_device_blocked"]);
						results.Add("device_guid", request["device_guid"]);
						results.Add("external_ip", externalIp != null ? (JToken)externalIp.ToString() : request["host"]);
						results.Add("mac_address", request["mac_address"]);
						results.Add("os_serial", osSerial);
						File.WriteAllText(resultsPath, results.ToString(Newtonsoft.Json.Formatting.Indented));
						log.Add(String.Format("data saved including entries: {0}", entries.Count));
					}
					catch (System.Exception ex)
					{
						log.RvOn0lpjB(ex);
						log.Add("error: " + ex.Message);
					}
				}
				else
				{
					log.Add("setting results_path not found. data saving skipped");
				}
			}
			catch (System.Exception ex)
			{
				log.RvOn0lpjB(ex);
				log.Add("error: " + ex.Message);
			}
			log.Add("finished");
			return result;
		}

		/// <summary>
		/// Restores the saved DNS list through SetDNSServerSearchOrder and then drops the backup
		/// entry. If InvokeMethod throws, the entry stays, so a later unblock can retry with the
		/// same list.
		/// </summary>
		private void unblockDNS(NetworkAdapter dv)
		{
			try
			{
				log.Add("trying to unblock adapter: \"" + dv.ho1GNm9vH3()["Name"]?.ToString() + "\"");
				ManagementBaseObject parameters = dv.NwsGqE6ZNp().GetMethodParameters("SetDNSServerSearchOrder");
				List<string> dnsServers = new List<string>();
				if (adapterBackups.ContainsKey(dv.ANtGrUXeOr()))
				{
					JObject backup = adapterBackups[dv.ANtGrUXeOr()];
					if (backup != null)
					{
						foreach (JToken dnsServer in backup["DNSServerSearchOrder"].GgR08IjqDl())
						{
							dnsServers.Add(dnsServer.ToString());
						}
						// An empty saved list is passed as an empty array.
						parameters["DNSServerSearchOrder"] = dnsServers.ToArray();
						dv.NwsGqE6ZNp().InvokeMethod("SetDNSServerSearchOrder", parameters, null);
						log.Add("adapter: \"" + dv.ho1GNm9vH3()["Name"]?.ToString() + "\" was unblocked");
						adapterBackups.Remove(dv.ANtGrUXeOr());
					}
				}
				else
				{
					log.Add("cannot find backup settings for adapter: \"" + dv.ho1GNm9vH3()["Name"]?.ToString() + "\"");
				}
			}
			catch (System.Exception ex)
			{
				log.RvOn0lpjB(ex);
				log.Add("error: " + ex.Message);
			}
		}

		/// <summary>
		/// Copies the hosts file only when no backup exists yet, so the backup keeps the content
		/// from before the first change. resetHostsFileChanges() deletes it, which lets a fresh
		/// copy be taken afterwards.
		/// </summary>
		private void saveHostsFileBackup()
		{
			try
			{
				string backupPath = Environment.ExpandEnvironmentVariables("%programdata%\\forensics\\tools\\settings\\hosts_backup.txt");
				if (!File.Exists(backupPath))
				{
					string hostsText = File.ReadAllText(Environment.ExpandEnvironmentVariables("%windir%\\System32\\drivers\\etc\\hosts"));
					File.WriteAllText(backupPath, hostsText);
				}
			}
			catch (System.Exception ex)
			{
				log.RvOn0lpjB(ex);
				log.Add("error: " + ex.Message);
			}
		}

		/// <summary>
		/// Writes the backup back over the hosts file and then deletes the backup.
		/// </summary>
		private void resetHostsFileChanges()
		{
			try
			{
				string backupPath = Environment.ExpandEnvironmentVariables("%programdata%\\forensics\\tools\\settings\\hosts_backup.txt");
				if (File.Exists(backupPath))
				{
					string hostsPath = Environment.ExpandEnvironmentVariables("%windir%\\System32\\drivers\\etc\\hosts");
					string backupText = File.ReadAllText(backupPath);
					File.WriteAllText(hostsPath, backupText);
					try
					{
						// A failed delete is logged on its own, so the restore that already
						// happened is not reported as failed.
						File.Delete(backupPath);
					}
					catch (System.Exception ex)
					{
						log.RvOn0lpjB(ex);
						log.Add("error: " + ex.Message);
					}
				}
			}
			catch (System.Exception ex)
			{
				log.RvOn0lpjB(ex);
				log.Add("error: " + ex.Message);
			}
		}

		private void resetHostsFileChanges(List<string> exclusions)
		{
			try
			{
				string backupPath = Environment.ExpandEnvironmentVariables("%programdata%\\forensics\\tools\\settings\\hosts_backup.txt");
				string backupText = "";
				if (File.Exists(backupPath))
				{
					backupText = File.ReadAllText(backupPath);
				}
				else
				{
					// Without a backup the hosts file is left as it is, since writing would drop its content.
					return;
				}
				StringBuilder hostsBuilder = new StringBuilder();
				hostsBuilder.AppendLine(backupText);
				hostsBuilder.AppendLine();
				foreach (string exclusion in exclusions)
				{
					hostsBuilder.AppendLine(exclusion);
				}
				File.WriteAllText(Environment.ExpandEnvironmentVariables("%windir%\\System32\\drivers\\etc\\hosts"), hostsBuilder.ToString());
			}
			catch (System.Exception ex)
			{
				log.RvOn0lpjB(ex);
				log.Add("error: " + ex.Message);
			}
		}

		/// <summary>
		/// Overwrites adapters_backup.json with the whole dictionary. Keys removed by unblockDNS
		/// therefore disappear from disk too.
		/// </summary>
		private void saveAdaptorBackupSettings()
		{
			try
			{
				log.Add("saving network adapters backup");
				string backupPath = Environment.ExpandEnvironmentVariables("%programdata%\\forensics\\tools\\settings\\adapters_backup.json");
				JObject backups = new JObject();
				foreach (KeyValuePair<string, JObject> backup in adapterBackups)
				{
					backups.Add(backup.Key, backup.Value);
				}
				File.WriteAllText(backupPath, backups.ToString(Newtonsoft.Json.Formatting.Indented));
				log.Add("network adapters backup saved");
			}
			catch (System.Exception ex)
			{
				log.RvOn0lpjB(ex);
				log.Add("error: " + ex.Message);
			}
		}

		/// <summary>
		/// Replaces the adapter's DNS list with the blocking servers and sets the adapter's flag
		/// through hZSGRrrjRf(true). The flag is set only after InvokeMethod returns without
		/// throwing. An adapter that already reports D1PGmJr5Tw() is left untouched, so several
		/// triggers in one run apply the change once.
		/// </summary>
		private void blockDNS(NetworkAdapter dv, string[] dnsServers)
		{
			try
			{
				log.Add("trying to block adapter: \"" + dv.ho1GNm9vH3()["Name"]?.ToString() + "\"");
				if (!dv.D1PGmJr5Tw())
				{
					ManagementBaseObject parameters = dv.NwsGqE6ZNp().GetMethodParameters("SetDNSServerSearchOrder");
					parameters["DNSServerSearchOrder"] = dnsServers;
					dv.NwsGqE6ZNp().InvokeMethod("SetDNSServerSearchOrder", parameters, null);
					dv.hZSGRrrjRf(true);
					log.Add("adapter: \"" + dv.ho1GNm9vH3()["Name"]?.ToString() + "\" was blocked");
				}
				else
				{
					log.Add("adapter: \"" + dv.ho1GNm9vH3()["Name"]?.ToString() + "\" already blocked");
				}
			}
			catch (System.Exception ex)
			{
				log.RvOn0lpjB(ex);
				log.Add("error: " + ex.Message);
			}
		}

		/// <summary>
		/// Each rule is written as property*=value (contains), property^=value (starts with),
		/// property$=value (ends with) or property=value (equals). The operators are tested in that
		/// order, so "Name*=x" is not read as an equals rule. Property names match
		/// case-insensitively, values are lower-cased and stripped of quotes, and the first
		/// matching rule ends the scan.
		/// </summary>
		private bool isSensitiveAdaptorType(NetworkAdapter dv)
		{
			bool isSensitive = false;
			try
			{
				foreach (JToken ruleToken in policyConfig["sensitive_interface_types"].GgR08IjqDl())
				{
					string rule = ruleToken?.ToString()?.Trim();
					if (!rule.plx0pMUtQC())
					{
						if (rule.Contains("*="))
						{
							string[] ruleParts = rule.Split(new List<string>() { "*=" }.ToArray(), System.StringSplitOptions.RemoveEmptyEntries);
							if (ruleParts != null && ruleParts.Length > 1)
							{
								string propertyName = ruleParts[0].Trim().ToLower();
								// For example, the rule Name^="Intel" gives expected "intel", and
								// an adapter named "Intel(R) Ethernet" then matches because
								// "intel(r) ethernet" starts with it.
								string expected = ruleParts[1].Trim().Trim(new char[] { '"', '\'' }).ToLower();
								string matchedName = dv.ho1GNm9vH3().Properties().FirstOrDefault(prop => prop.Name.ToLower() == propertyName).Name;
								string actual = dv.ho1GNm9vH3()[matchedName]?.ToString()?.ToLower();
								// An empty or missing property value never matches, whatever the
								// rule.
								if (!actual.plx0pMUtQC() && actual.Contains(expected))
								{
									isSensitive = true;
									break;
								}
							}
						}
						else if (rule.Contains("^="))
						{
							string[] ruleParts = rule.Split(new List<string>() { "^=" }.ToArray(), System.StringSplitOptions.RemoveEmptyEntries);
							if (ruleParts != null && ruleParts.Length > 1)
							{
								string propertyName = ruleParts[0].Trim().ToLower();
								string expected = ruleParts[1].Trim().Trim(new char[] { '"', '\'' }).ToLower();
								string matchedName = dv.ho1GNm9vH3().Properties().FirstOrDefault(prop => prop.Name.ToLower() == propertyName).Name;
								string actual = dv.ho1GNm9vH3()[matchedName]?.ToString()?.ToLower();
								if (!actual.plx0pMUtQC() && actual.StartsWith(expected))
								{
									isSensitive = true;
									break;
								}
							}
						}
						else if (rule.Contains("$="))
						{
							string[] ruleParts = rule.Split(new List<string>() { "$=" }.ToArray(), System.StringSplitOptions.RemoveEmptyEntries);
							if (ruleParts != null && ruleParts.Length > 1)
							{
								string propertyName = ruleParts[0].Trim().ToLower();
								string expected = ruleParts[1].Trim().Trim(new char[] { '"', '\'' }).ToLower();
								string matchedName = dv.ho1GNm9vH3().Properties().FirstOrDefault(prop => prop.Name.ToLower() == propertyName).Name;
								string actual = dv.ho1GNm9vH3()[matchedName]?.ToString()?.ToLower();
								if (!actual.plx0pMUtQC() && actual.EndsWith(expected))
								{
									isSensitive = true;
									break;
								}
							}
						}
						else if (rule.Contains("="))
						{
							string[] ruleParts = rule.Split(new List<string>() { "=" }.ToArray(), System.StringSplitOptions.RemoveEmptyEntries);
							if (ruleParts != null && ruleParts.Length > 1)
							{
								string propertyName = ruleParts[0].Trim().ToLower();
								string expected = ruleParts[1].Trim().Trim(new char[] { '"', '\'' }).ToLower();
								string matchedName = dv.ho1GNm9vH3().Properties().FirstOrDefault(prop => prop.Name.ToLower() == propertyName).Name;
								string actual = dv.ho1GNm9vH3()[matchedName]?.ToString()?.ToLower();
								if (!actual.plx0pMUtQC() && actual == expected)
								{
									isSensitive = true;
									break;
								}
							}
						}
					}
				}
			}
			catch (System.Exception ex)
			{
				log.RvOn0lpjB(ex);
				log.Add("error: " + ex.Message);
			}
			return isSensitive;
		}

		/// <summary>
		/// Builds one entry from the adapter's ho1GNm9vH3() fields and its config. Boolean fields
		/// become 1 or 0, and list fields become comma-joined text or null. Returns null if any
		/// step throws, and every caller skips a null entry.
		/// </summary>
		private JObject createLogEntry(NetworkAdapter dv, string reason)
		{
			JObject result = null;
			try
			{
				JObject entry = new JObject();
				entry.Add("hostname", requestData["hostname"]?.ToString() ?? Environment.MachineName);
				entry.Add("caption", dv.ho1GNm9vH3()["Caption"]);
				entry.Add("description", dv.ho1GNm9vH3()["Description"]);
				entry.Add("mac_address", dv.ho1GNm9vH3()["MACAddress"]);
				entry.Add("manufacturer", dv.ho1GNm9vH3()["Manufacturer"]);
				entry.Add("name", dv.ho1GNm9vH3()["Name"]);
				entry.Add("physical_adaptor", dv.ho1GNm9vH3()["PhysicalAdapter"]?.ToString()?.Trim()?.ToLower() == "true" ? 1 : 0);
				entry.Add("pnpdeviceid", dv.ho1GNm9vH3()["PNPDeviceID"]);
				entry.Add("product_name", dv.ho1GNm9vH3()["ProductName"]);
				entry.Add("service_name", dv.ho1GNm9vH3()["ServiceName"]);
				entry.Add("speed", dv.ho1GNm9vH3()["Speed"]);
				entry.Add("dhcp_enabled", dv.config["DHCPEnabled"]?.ToString()?.Trim()?.ToLower() == "true" ? 1 : 0);
				entry.Add("dhcp_server", dv.config["DHCPServer"]);
				entry.Add("dns_domain", dv.config["DNSDomain"]);
				entry.Add("device_guid", requestData["device_guid"]);
				JArray ipAddresses = dv.config["IPAddress"].GgR08IjqDl();
				entry.Add("ip_address", joinValues(ipAddresses, log));
				JArray dnsServers = dv.config["DNSServerSearchOrder"].GgR08IjqDl();
				entry.Add("dns_server", joinValues(dnsServers, log));
				JArray gateways = dv.config["DefaultIPGateway"].GgR08IjqDl();
				entry.Add("default_gateway", joinValues(gateways, log));
				entry.Add("reason", reason);
				// The key joins hostname, adapter fields, the joined IP addresses and the reason.
				// The same adapter state and reason therefore give the same key text for
				// GuidHelper.zxjVtDmjxu.
				string entryKey = (requestData["hostname"]?.ToString() ?? Environment.MachineName) + "_" + dv.ho1GNm9vH3()["Caption"]?.ToString() + "_" + dv.ho1GNm9vH3()["Description"]?.ToString() + "_" + dv.ho1GNm9vH3()["MACAddress"]?.ToString() + "_" + dv.ho1GNm9vH3()["Manufacturer"]?.ToString() + "_" + dv.ho1GNm9vH3()["Name"]?.ToString() + "_" + dv.ho1GNm9vH3()["PNPDeviceID"]?.ToString() + "_" + dv.ho1GNm9vH3()["DHCPEnabled"]?.ToString() + "_" + dv.ho1GNm9vH3()["DHCPServer"]?.ToString() + "_" + dv.ho1GNm9vH3()["DNSDomain"]?.ToString() + "_" + joinValues(ipAddresses, log) + "_" + reason;
				entry.Add("entry_guid", GuidHelper.zxjVtDmjxu(entryKey));
				result = entry;
			}
			catch (System.Exception ex)
			{
				log.RvOn0lpjB(ex);
				log.Add("error: " + ex.Message);
			}
			return result;
		}

		private string joinValues(JArray values, ActivityLogger logger)
		{
			List<string> items = new List<string>();
			try
			{
				foreach (JToken value in values)
				{
					string item = value?.ToString()?.Trim();
					if (!item.plx0pMUtQC())
					{
						items.Add(item);
					}
				}
			}
			catch (System.Exception ex)
			{
				logger.RvOn0lpjB(ex);
				logger.Add("error: " + ex.Message);
			}
			if (items.Count > 0) { return string.Join(", ", items.ToArray()); } else { return null; }
		}

		/// <summary>
		/// Serves as the Any predicate over the permitted list and reads the externalIp field, so
		/// it is meaningful only after detection. A null token passes null to the matcher.
		/// </summary>
		private bool isPermittedExternalIp(JToken permittedRange)
		{
			return IpAddressMatcher.XE7QjayTGv(externalIp, permittedRange != null ? permittedRange.ToString()?.Trim() : null);
		}

	}

}
