/*
 * Runs a security control benchmark on the local machine and reports the outcome as JSON entries.
 * Execute is the single entry point. While holding a named HeldMutex, it either tests one custom
 * control or runs the hardening module. A custom control is tested by running an external
 * executable that sends a web request, then checking what it prints. The hardening path writes the
 * requested controls to a CSV list and calls Invoke-HardeningKitty in a PowerShell runspace, in
 * audit or apply mode. The parse and build helpers turn report CSVs into entries using the
 * controls and request that Execute stores on the instance. SendResultsAsync then posts those
 * entries to results_url and writes them to results_path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualBasic.FileIO;
using Newtonsoft.Json.Linq;

namespace SecurityControls
{
	internal class ControlCheckRunner : ArtifactCollector
	{
		/// <summary>
		/// Entry point for the collector framework. configPath is not used, and the log sink comes
		/// from JobLog for this config.
		/// </summary>
		public override Task<object> VjkYVBqIJs(JObject config, string configPath) => Execute(config, JobLog(config));

		/// <summary>
		/// Returns true only when a branch runs to its end. Every validation failure logs a reason
		/// plus "finished" and returns false. Any exception that escapes the branches is logged by
		/// the outer catch and also yields false.
		/// </summary>
		public async Task<object> Execute(JObject request, ILogSink log)
		{
			try
			{
				// logger and request are kept on the instance because the CSV parsing and the
				// entry builders read them later instead of taking them as parameters.
				this.logger = log;
				this.request = request;
				await Task.FromResult<bool>(false);
				this.logger.Add("SecurityControlChecks started");
				string name = "forensics_security_control_benchmark";
				using HeldMutex mutex = new HeldMutex(name);
				// Waits at most 100 ms for the named HeldMutex. If it is not obtained, nothing
				// else runs and false is returned. The using declaration disposes it when Execute
				// exits on any path.
				if (!mutex.WaitOne(100))
				{
					this.logger.Add("canceled. another instance of SecurityControlChecks running.");
					return false;
				}
				// Any value other than the text true, after lowering and trimming, means false. A
				// missing from_agent therefore selects the non-agent path, with its system filter
				// and payload layout.
				string fromAgentValue = request?["from_agent"]?.ToString()?.ToLower()?.Trim();
				bool fromAgent = fromAgentValue == "true";
				if (request?["is_custom_control"]?.ToString()?.ToLower()?.Trim() == "true")
				{
					this.logger.Add("Running custom security control check...");
					// The exe path is read without a null check, so a request with no
					// external_request_exe_path throws here and ends in the outer catch, returning
					// false.
					string exePath = request["external_request_exe_path"].ToString();
					if (StringHelpers.JurtW9LunK(exePath))
					{
						this.logger.Add("cannot find external_request_exe_path");
						this.logger.Add("finished");
						return false;
					}
					// A control_list that is not a JSON object falls back to an empty object. In
					// that case control["method"] is null, and its ToString throws into the outer
					// catch.
					JObject control = request["control_list"] as JObject ?? new JObject();
					string method = control["method"].ToString();
					string methodArgumentText = control["method_argument"].ToString();
					if (StringHelpers.JurtW9LunK(methodArgumentText))
					{
						this.logger.Add("cannot find method_argument");
						this.logger.Add("finished");
						return false;
					}
					JObject methodArgument = null;
					// method_argument arrives as JSON text. A parse failure is swallowed and
					// leaves methodArgument null, which the destination check below then rejects.
					try
					{
						methodArgument = JObject.Parse(methodArgumentText);
					}
					catch
					{
					}
					string destination = methodArgument?["destination"]?.ToString();
					if (StringHelpers.JurtW9LunK(destination))
					{
						this.logger.Add("cannot find destination");
						this.logger.Add("finished");
						return false;
					}
					// content must be a non-empty JSON array, for example [{"a":1}]. An object, a
					// missing value or an empty array stops the run.
					JArray content = methodArgument?["content"] as JArray;
					if (content == null || content.Count == 0)
					{
						this.logger.Add("content is null or empty");
						this.logger.Add("finished");
						return false;
					}
					// The body is written next to the executable as compact JSON, replacing any
					// earlier file. Only its path is passed to the executable, not the body
					// itself.
					string bodyPath = Path.Combine(new FileInfo(exePath).Directory.FullName, "body_content.json");
					if (File.Exists(bodyPath))
					{
						File.Delete(bodyPath);
					}
					File.WriteAllText(bodyPath, content.ToString(Newtonsoft.Json.Formatting.None, new Newtonsoft.Json.JsonConverter[0]));
					this.logger.Add("body content is saved to file: " + bodyPath);
					// commandLine is only written to the log. The actual call below passes each
					// option as a separate argument, and there the body path is not wrapped in
					// quotes.
					string commandLine = string.Concat(new string[]
					{
						"\"",
						exePath,
						"\" --type=webrequest --method=",
						method,
						" --uri=",
						destination,
						" --content_type=application/json --body_path=\"",
						bodyPath,
						"\""
					});
					this.logger.Add("script to get response: " + commandLine);
					// The executable is invoked through a PowerShell instance, and every line it
					// prints comes back as one PSObject in output.
					PowerShell requestShell = PowerShell.Create();
					requestShell.AddCommand(exePath);
					requestShell.AddArgument("--type=webrequest");
					requestShell.AddArgument("--method=" + method);
					requestShell.AddArgument("--uri=" + destination);
					requestShell.AddArgument("--content_type=application/json");
					requestShell.AddArgument("--body_path=" + bodyPath);
					List<PSObject> output = requestShell.Invoke()?.ToList();
					this.logger.Add("complete response: \"" + string.Join(" - ", output) + "\"");
					bool requestSucceeded = false;
					string response = null;
					JObject responseJson = null;
					// When the shell reports errors, the error messages alone make up the response
					// and the output lines are not examined, so requestSucceeded stays false.
					if (requestShell.HadErrors)
					{
						this.logger.Add("script executed with errors.");
						foreach (ErrorRecord errorRecord in requestShell.Streams.Error.ToList<ErrorRecord>())
						{
							this.logger.luFd6tj8R(errorRecord.Exception);
							this.logger.Add("script error: " + errorRecord.Exception.Message);
							response = response + errorRecord.Exception.Message + "\n";
						}
					}
					else if (output.Count > 0)
					{
						this.logger.Add("script executed successfuly.");
						foreach (PSObject item in output)
						{
							// Success needs an exact line "status code: 200" followed by a line
							// containing "doc". The doc line only counts once the status line has
							// set requestSucceeded.
							if (item.ToString().Equals("status code: 200"))
							{
								requestSucceeded = true;
								response = item.ToString() + " - ";
							}
							else if (requestSucceeded && item.ToString().Contains("\"doc\""))
							{
								response += item.ToString();
								try
								{
									responseJson = JObject.Parse(item.ToString());
								}
								catch
								{
								}
								// Once a doc line parses, requestSucceeded becomes true whenever
								// doc.body exists and false when it is absent. Example: "status
								// code: 200" followed by {"doc":{"body":[{"a":1}]}} gives true.
								if (responseJson != null)
								{
									string body = responseJson?["doc"]?["body"]?.ToString(Newtonsoft.Json.Formatting.None, new Newtonsoft.Json.JsonConverter[0]);
									bool? bodyMatches;
									if (body == null)
									{
										bodyMatches = null;
									}
									else
									{
										bodyMatches = new bool?(body.Equals(content.ToString(Newtonsoft.Json.Formatting.None, new Newtonsoft.Json.JsonConverter[0])));
									}
									requestSucceeded = (bodyMatches != null);
								}
							}
						}
						// Without a success, the lines after the last line containing "status
						// code:" become the response. Example: output x, "status code: 404", "not
						// found" sets statusIndex to 1 and the response to "not found" plus a
						// newline.
						if (!requestSucceeded)
						{
							int statusIndex = 0;
							for (int i = 0; i < output.Count; i++)
							{
								if (output[i].ToString().Contains("status code:"))
								{
									statusIndex = i;
								}
								if (statusIndex > 0 && i > statusIndex)
								{
									response = response + output[i].ToString() + "\n";
								}
							}
						}
					}
					this.logger.Add(string.Format("response success check result: \"{0}\"", requestSucceeded));
					this.logger.Add("response: \"" + response + "\"");
					JObject resultEntry = new JObject();
					resultEntry["control_benchmark"] = control["control_benchmark"]?.ToString();
					resultEntry["category"] = control["category"]?.ToString();
					resultEntry["name"] = control["name"]?.ToString();
					resultEntry["method"] = method;
					resultEntry["method_argument"] = methodArgument;
					resultEntry["hostname"] = request["hostname"]?.ToString() ?? Environment.MachineName;
					resultEntry["asset_guid"] = request["device_guid"];
					// The result is inverted against the request. A request that returned status
					// 200 and a doc body marks the control Failed; any other outcome marks it
					// Passed. Severity is fixed at High for custom controls.
					resultEntry["test_result"] = (requestSucceeded ? "Failed" : "Passed");
					resultEntry["result"] = response;
					resultEntry["severity"] = "High";
					resultEntry["severity_finding"] = "High";
					resultEntry["entry_guid"] = control["entry_guid"];
					// The hardening-only columns are set to empty or null so the custom entry has
					// the same keys as entries built from report rows.
					resultEntry["system"] = "";
					resultEntry["control_id"] = null;
					resultEntry["version"] = null;
					resultEntry["registry_path"] = null;
					resultEntry["registry_item"] = null;
					resultEntry["class_name"] = null;
					resultEntry["namespace"] = null;
					resultEntry["property"] = null;
					resultEntry["default_value"] = null;
					resultEntry["operator"] = null;
					resultEntry["recommended_value"] = null;
					JArray resultEntries = new JArray();
					resultEntries.Add(resultEntry);
					this.logger.Add(string.Format("result entry created: {0}", resultEntry));
					// The custom path sends a single-entry array, with isBackup false.
					await this.SendResultsAsync(request, resultEntries, fromAgent, false);
				}
				else
				{
					this.logger.Add("Running hardening module...");
					// Only the text true selects apply mode, which takes a backup and then runs
					// the HailMary mode. Anything else runs Audit mode.
					string applyValuesText = request["hardening_apply_values"]?.ToString()?.ToLower()?.Trim();
					bool applyValues = applyValuesText == "true";
					string modulePath = request["hardening_module_path"].ToString();
					if (StringHelpers.JurtW9LunK(modulePath))
					{
						this.logger.Add("cannot find hardening_module_path");
						this.logger.Add("finished");
						return false;
					}
					// A path whose directory cannot be resolved is logged and left null, which the
					// next check turns into a false result.
					string moduleDirectory = null;
					try
					{
						moduleDirectory = new FileInfo(modulePath).Directory.FullName;
					}
					catch (Exception ex)
					{
						this.logger.luFd6tj8R(ex);
						this.logger.Add("error: " + ex.Message);
					}
					if (StringHelpers.JurtW9LunK(moduleDirectory))
					{
						this.logger.Add("cannot detect hardening module directory path");
						this.logger.Add("finished");
						return false;
					}
					Guid guid = Guid.NewGuid();
					// The run folder name is the first 16 hex digits of a new GUID, lowercased
					// with dashes removed. Example: 3f2a9c0e-1b7d-4a55-9e21-0c8d7f6b5a43 becomes
					// 3f2a9c0e1b7d4a55. This keeps the list and report files of separate runs
					// apart.
					string runId = guid.ToString().ToLower().Replace("-", "").Substring(0, 16);
					string outputDirectory = Path.Combine(moduleDirectory, "output", runId);
					// A failure to create the folder is only logged. The list write below creates
					// the directory again before using it.
					try
					{
						new DirectoryInfo(outputDirectory).Create();
					}
					catch (Exception ex2)
					{
						this.logger.luFd6tj8R(ex2);
						this.logger.Add("error: " + ex2.Message);
					}
					// File names carry the current local date as eight digits, year first, inside
					// the run folder.
					string listPath = Path.Combine(moduleDirectory, "output", runId, string.Format("list_{0:yyyyMMdd}.csv", DateTime.Now));
					string reportPath = Path.Combine(moduleDirectory, "output", runId, string.Format("output_{0:yyyyMMdd}.csv", DateTime.Now));
					// Agent requests take every object in control_list. Other requests keep only
					// objects whose system value equals, ignoring case, the string
					// SystemInfo.IobVHJRTn returns. Items that are not objects are skipped either
					// way.
					if (fromAgent)
					{
						JArray controlList = request["control_list"] as JArray ?? new JArray();
						if (controlList.Count > 0)
						{
							// controls is replaced only when the request list has items. An empty
							// list keeps whatever list the instance already held.
							this.controls = new List<JObject>();
							foreach (JToken token in controlList)
							{
								JObject controlEntry = token as JObject;
								if (controlEntry != null)
								{
									this.controls.Add(controlEntry);
								}
							}
						}
					}
					else
					{
						SystemInfo.oLwhpZKL7();
						string system = (await SystemInfo.IobVHJRTn())?.ToLower();
						JArray controlList = request["control_list"] as JArray ?? new JArray();
						if (controlList.Count > 0)
						{
							this.controls = new List<JObject>();
							foreach (JToken token in controlList)
							{
								JObject controlEntry = token as JObject;
								if (controlEntry != null && controlEntry["system"]?.ToString()?.ToLower() == system)
								{
									this.controls.Add(controlEntry);
								}
							}
						}
					}
					// Stops when no control remains, because every report row must be matched back
					// to a control by control_id.
					if (this.controls == null || this.controls.Count < 1)
					{
						this.logger.Add("cannot get security controls");
						this.logger.Add("finished");
						return false;
					}
					StringBuilder stringBuilder = new StringBuilder();
					// The columns follow the order in which BuildBackupEntry reads fields. The
					// keys below are the control field names for each column.
					stringBuilder.AppendLine("ID,Category,Name,Method,MethodArgument,RegistryPath,RegistryItem,ClassName,Namespace,Property,DefaultValue,RecommendedValue,Operator,Severity");
					foreach (JObject controlEntry in this.controls)
					{
						// Each value is quoted with inner quotes doubled, so He said "x" becomes
						// "He said ""x""". A missing key becomes an empty quoted field.
						stringBuilder.AppendLine(string.Join(",", new string[] { "control_id", "category", "name", "method", "method_argument", "registry_path", "registry_item", "class_name", "namespace", "property", "default_value", "recommended_value", "operator", "severity" }.Select(key => "\"" + controlEntry[key]?.ToString().Replace("\"", "\"\"") + "\"")));
					}
					new FileInfo(listPath).Directory.Create();
					File.WriteAllText(listPath, stringBuilder.ToString());
					this.logger.Add("starting hardening module");
					// Process scope limits the policy to the current process, and the following
					// module import runs in this process. The policy shell's output is discarded.
					string script = "Set-ExecutionPolicy -ExecutionPolicy RemoteSigned -Scope Process";
					PowerShell policyShell = PowerShell.Create();
					policyShell.AddCommand("Invoke-Command");
					policyShell.AddParameter("ScriptBlock", ScriptBlock.Create(script));
					policyShell.Invoke()?.ToList();
					this.logger.Add("completed policy execution script");
					// The module is imported once into a runspace that every later
					// Invoke-HardeningKitty call here shares.
					InitialSessionState initialSessionState = InitialSessionState.CreateDefault();
					initialSessionState.ImportPSModule(new string[]
					{
						modulePath
					});
					Runspace runspace = RunspaceFactory.CreateRunspace(initialSessionState);
					runspace.Open();
					this.logger.Add("imported hardening module");
					// Order matters in apply mode. The backup is taken and sent with isBackup true
					// before the HailMary run starts, so the earlier values are reported first.
					if (applyValues)
					{
						string backupPath = Path.Combine(moduleDirectory, "output", runId, string.Format("backup_{0:yyyyMMdd}.csv", DateTime.Now));
						PowerShell backupShell = PowerShell.Create();
						backupShell.Runspace = runspace;
						backupShell.AddCommand("Invoke-HardeningKitty");
						backupShell.AddParameter("Mode", "Config");
						backupShell.AddParameter("Backup");
						backupShell.AddParameter("FileFindingList", listPath);
						backupShell.AddParameter("BackupFile", backupPath);
						backupShell.Invoke()?.ToList();
						this.logger.Add("completed hardening backup script");
						// The backup file is parsed with forBackup true, so each row must carry
						// the 14 list columns in list order to become an entry.
						List<JObject> backupEntries = this.ParseSemicolonCsv(backupPath, true);
						JArray backupArray = new JArray();
						foreach (JObject backupEntry in backupEntries)
						{
							backupArray.Add(backupEntry);
						}
						await this.SendResultsAsync(request, backupArray, fromAgent, true);
						PowerShell remediationShell = PowerShell.Create();
						remediationShell.Runspace = runspace;
						remediationShell.AddCommand("Invoke-HardeningKitty");
						remediationShell.AddParameter("Mode", "HailMary");
						remediationShell.AddParameter("Log");
						remediationShell.AddParameter("FileFindingList", listPath);
						remediationShell.AddParameter("Report");
						remediationShell.AddParameter("ReportFile", reportPath);
						remediationShell.AddParameter("SkipRestorePoint");
						remediationShell.Invoke()?.ToList();
						this.logger.Add("completed hardening remediation script");
						// remediationError gathers every exception message. It stays null when the
						// run had no errors, which later reports the remediation as result 3.
						string remediationError = null;
						try
						{
							if (remediationShell.HadErrors)
							{
								this.logger.Add("hardening remediation executed with errors.");
								foreach (ErrorRecord errorRecord in remediationShell.Streams.Error.ToList<ErrorRecord>())
								{
									this.logger.luFd6tj8R(errorRecord.Exception);
									this.logger.Add("command error: " + errorRecord.Exception.Message);
									remediationError = remediationError + errorRecord.Exception.Message + "\n";
								}
								// If the error stream yielded no message text, host messages that
								// start with [!] from the information stream are used as the error
								// text.
								if (StringHelpers.JurtW9LunK(remediationError))
								{
									foreach (InformationRecord informationRecord in remediationShell.Streams.Information.ToList<InformationRecord>())
									{
										string message = (informationRecord.MessageData as HostInformationMessage)?.Message;
										if (message != null && message.StartsWith("[!]"))
										{
											this.logger.Add("command error: " + message);
											remediationError = remediationError + message + "\n";
										}
									}
								}
							}
							else
							{
								this.logger.Add("command executed successfuly.");
							}
						}
						catch (Exception ex3)
						{
							this.logger.Add("exception occured while executing command: " + ex3.Message);
							remediationError = ex3.Message;
						}
						// The remediation log is posted only for agent requests. Without
						// from_agent, nothing is posted here even when results_url is set.
						try
						{
							string resultsUrl = request["results_url"]?.ToString();
							if (!StringHelpers.JurtW9LunK(resultsUrl))
							{
								this.logger.Add("sending remediation log");
								if (fromAgent)
								{
									JObject remediationLog = new JObject();
									remediationLog.Add("cmd", "send_remediation_jobs_result");
									remediationLog.Add("hostname", request["hostname"]?.ToString() ?? Environment.MachineName);
									remediationLog.Add("asset_guid", request["device_guid"]);
									remediationLog.Add("remediation_jobs_id", request["remediation_jobs_id"]);
									remediationLog.Add("remediation_type", request["remediation_function"]?["remediation_type"]?.ToString());
									remediationLog.Add("command", "");
									remediationLog.Add("script_content", "");
									// 3 when no error text was gathered, 2 when any was.
									remediationLog.Add("remediation_result", StringHelpers.JurtW9LunK(remediationError) ? 3 : 2);
									remediationLog.Add("remediation_exception", remediationError);
									// A null reply from POST only means the success line is not
									// logged; no retry is made.
									if (await ForensicsCollector.APIClient.POST(resultsUrl, remediationLog) != null)
									{
										this.logger.Add("remediation log was sent.");
									}
								}
							}
							else
							{
								this.logger.Add("setting results_url not found. remediation log sending skipped");
							}
						}
						catch (Exception ex4)
						{
							this.logger.luFd6tj8R(ex4);
							this.logger.Add("error: " + ex4.Message);
						}
					}
					else
					{
						// Audit mode takes no backup and sends its report entries with isBackup
						// false.
						PowerShell auditShell = PowerShell.Create();
						auditShell.Runspace = runspace;
						auditShell.AddCommand("Invoke-HardeningKitty");
						auditShell.AddParameter("Mode", "Audit");
						auditShell.AddParameter("Log");
						auditShell.AddParameter("FileFindingList", listPath);
						auditShell.AddParameter("Report");
						auditShell.AddParameter("ReportFile", reportPath);
						auditShell.Invoke()?.ToList();
						this.logger.Add("completed hardening script");
						List<JObject> results = new List<JObject>();
						// Agent runs parse the report with ParseSemicolonCsv. Other runs first
						// strip commas inside fields so that ParseCommaCsv splits only on
						// separators.
						if (fromAgent)
						{
							results = this.ParseSemicolonCsv(reportPath, false);
						}
						else
						{
							this.RemoveCommasFromFields(reportPath);
							results = this.ParseCommaCsv(reportPath);
						}
						JArray resultArray = new JArray();
						foreach (JObject result in results)
						{
							resultArray.Add(result);
						}
						await this.SendResultsAsync(request, resultArray, fromAgent, false);
					}
					// The run folder, holding the list, backup and report, is deleted only after
					// the results were sent. An exception earlier in the hardening path skips this
					// cleanup, and deletion errors are only logged.
					try
					{
						new DirectoryInfo(outputDirectory).Delete(true);
					}
					catch (Exception ex5)
					{
						this.logger.luFd6tj8R(ex5);
						this.logger.Add("error: " + ex5.Message);
					}
				}
				this.logger.Add("finished");
				return true;
			}
			catch (Exception ex6)
			{
				this.logger.luFd6tj8R(ex6);
				this.logger.Add("error: " + ex6.Message);
			}
			return false;
		}

		/// <summary>
		/// Rewrites the file in place. Each line is split on the quote-comma-quote sequence, and
		/// commas inside each piece are deleted. Example: "1","Name, long","x" becomes "1","Name
		/// long","x". Errors are only logged, and the caller then parses whatever the file holds.
		/// </summary>
		private void RemoveCommasFromFields(string path)
		{
			try
			{
				string[] lines = File.ReadAllLines(path);
				StringBuilder stringBuilder = new StringBuilder();
				foreach (string line in lines)
				{
					string[] fields = line.Split(new string[]
					{
						"\",\""
					}, StringSplitOptions.None);
					List<string> cleanedFields = new List<string>();
					foreach (string field in fields)
					{
						string cleanedField = field.Replace(",", "");
						cleanedFields.Add(cleanedField);
					}
					string cleanedLine = string.Join("\",\"", cleanedFields);
					stringBuilder.AppendLine(cleanedLine);
				}
				File.WriteAllText(path, stringBuilder.ToString());
			}
			catch (Exception ex)
			{
				this.logger.luFd6tj8R(ex);
				this.logger.Add("error: " + ex.Message);
			}
		}

		/// <summary>
		/// Posting and saving sit in separate try blocks, so a failed POST does not stop the file
		/// from being written, and no error reaches the caller.
		/// </summary>
		private async Task SendResultsAsync(JObject request, JArray entries, bool fromAgent, bool isBackup)
		{
			try
			{
				try
				{
					string resultsUrl = request["results_url"]?.ToString();
					if (!StringHelpers.JurtW9LunK(resultsUrl))
					{
						// An empty array is not posted, but it is still written to results_path
						// below.
						if (entries.Count <= 0)
						{
							this.logger.Add("nothing to send. entries count: 0");
						}
						else
						{
							this.logger.Add("sending data");
							// Agent payloads carry cmd and is_backup; other payloads carry
							// broker_callback_url instead. Both copy host and device_guid from the
							// request, and hostname falls back to the machine name.
							if (fromAgent)
							{
								JObject payload = new JObject();
								payload.Add("cmd", "send_data_security_control_benchmark");
								payload.Add("entries", entries);
								payload.Add("host", request["host"]);
								payload.Add("hostname", request["hostname"]?.ToString() ?? Environment.MachineName);
								payload.Add("device_guid", request["device_guid"]);
								payload.Add("is_backup", isBackup);
								if (await ForensicsCollector.APIClient.POST(resultsUrl, payload) != null)
								{
									this.logger.Add(string.Format("data was sent including entries: {0}", entries.Count));
								}
							}
							else
							{
								JObject payload = new JObject();
								payload.Add("entries", entries);
								payload.Add("host", request["host"]);
								payload.Add("hostname", request["hostname"]?.ToString() ?? Environment.MachineName);
								payload.Add("device_guid", request["device_guid"]);
								payload.Add("broker_callback_url", request["broker_callback_url"]);
								if (await ForensicsCollector.APIClient.POST(resultsUrl, payload) != null)
								{
									this.logger.Add(string.Format("data was sent including entries: {0}", entries.Count));
								}
							}
						}
					}
					else
					{
						this.logger.Add("setting results_url not found. data sending skipped");
					}
				}
				catch (Exception ex)
				{
					this.logger.luFd6tj8R(ex);
					this.logger.Add("error: " + ex.Message);
				}
				try
				{
					string resultsPath = request["results_path"]?.ToString();
					if (!StringHelpers.JurtW9LunK(resultsPath))
					{
						this.logger.Add("saving entries...");
						try
						{
							// The parent directory is created first, and the file is overwritten
							// on each call. In apply mode, the saved file therefore holds the
							// backup entries, the only entries sent through here.
							FileInfo fileInfo = new FileInfo(resultsPath);
							fileInfo.Directory.Create();
							JObject data = new JObject();
							data.Add("entries", entries);
							data.Add("host", request["host"]);
							data.Add("hostname", request["hostname"]?.ToString() ?? Environment.MachineName);
							data.Add("device_guid", request["device_guid"]);
							File.WriteAllText(resultsPath, data.ToString(Newtonsoft.Json.Formatting.Indented, new Newtonsoft.Json.JsonConverter[0]));
							this.logger.Add(string.Format("data saved including entries: {0}", entries.Count));
						}
						catch (Exception ex2)
						{
							this.logger.luFd6tj8R(ex2);
							this.logger.Add("error: " + ex2.Message);
						}
					}
					else
					{
						this.logger.Add("setting results_path not found. data saving skipped");
					}
				}
				catch (Exception ex3)
				{
					this.logger.luFd6tj8R(ex3);
					this.logger.Add("error: " + ex3.Message);
				}
			}
			catch (Exception ex4)
			{
				this.logger.luFd6tj8R(ex4);
				this.logger.Add("error: " + ex4.Message);
			}
		}

		/// <summary>
		/// Reads a report or backup CSV into entries. Rows that build to null are dropped, as is
		/// any later row whose entry_guid was already seen. An empty file or a header without a
		/// comma returns an empty list.
		/// </summary>
		private List<JObject> ParseSemicolonCsv(string path, bool forBackup)
		{
			List<JObject> list = new List<JObject>();
			List<string> addedEntryIds = new List<string>();
			try
			{
				string[] lines = File.ReadAllLines(path);
				if (lines == null || lines.Length == 0)
				{
					this.logger.Add("cannot find columns in csv file");
					return list;
				}
				string header = lines[0];
				if (!header.Contains(","))
				{
					this.logger.Add("cannot find columns in control list file");
					return list;
				}
				string[] headerParts = header.Split(new string[]
				{
					","
				}, StringSplitOptions.None);
				List<string> headerList = (headerParts != null) ? headerParts.ToList<string>() : null;
				List<string> columns = headerList ?? new List<string>();
				if (columns.Count == 0)
				{
					this.logger.Add("cannot find columns in control list file");
					return list;
				}
				// TextFieldParser keeps quoted fields that contain commas whole.
				using (TextFieldParser textFieldParser = new TextFieldParser(path))
				{
					textFieldParser.TextFieldType = FieldType.Delimited;
					textFieldParser.SetDelimiters(new string[]
					{
						","
					});
					while (!textFieldParser.EndOfData)
					{
						string[] fields = textFieldParser.ReadFields();
						// After a read, LineNumber already points at the next line, so it is 2
						// after the header and the header is skipped. The last row reports -1 and
						// is kept.
						if (textFieldParser.LineNumber != 1L && textFieldParser.LineNumber != 2L)
						{
							JObject entry = null;
							if (forBackup)
							{
								this.logger.Add("parsing results for backup...");
								entry = this.BuildBackupEntry(fields);
							}
							else
							{
								this.logger.Add("parsing results...");
								entry = this.BuildResultEntry(fields);
							}
							string entryGuid = entry?["entry_guid"]?.ToString();
							// Duplicates are judged by the derived entry_guid, so two rows with
							// the same control_id collapse to the first one.
							if (entry != null && !StringHelpers.JurtW9LunK(entryGuid) && !addedEntryIds.Contains(entryGuid))
							{
								addedEntryIds.Add(entryGuid);
								list.Add(entry);
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				this.logger.luFd6tj8R(ex);
				this.logger.Add("error: " + ex.Message);
			}
			return list;
		}

		/// <summary>
		/// Uses the same row loop as ParseSemicolonCsv, without the header check, and always builds
		/// result entries.
		/// </summary>
		private List<JObject> ParseCommaCsv(string path)
		{
			List<JObject> list = new List<JObject>();
			List<string> addedEntryIds = new List<string>();
			try
			{
				string[] lines = File.ReadAllLines(path);
				if (lines == null || lines.Length == 0)
				{
					this.logger.Add("cannot find columns in csv file");
					return list;
				}
				using (TextFieldParser textFieldParser = new TextFieldParser(path))
				{
					textFieldParser.TextFieldType = FieldType.Delimited;
					textFieldParser.SetDelimiters(new string[]
					{
						","
					});
					while (!textFieldParser.EndOfData)
					{
						string[] fields = textFieldParser.ReadFields();
						if (textFieldParser.LineNumber != 1L && textFieldParser.LineNumber != 2L)
						{
							JObject entry = this.BuildResultEntry(fields);
							string entryGuid = entry?["entry_guid"]?.ToString();
							if (entry != null && !StringHelpers.JurtW9LunK(entryGuid) && !addedEntryIds.Contains(entryGuid))
							{
								addedEntryIds.Add(entryGuid);
								list.Add(entry);
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				this.logger.luFd6tj8R(ex);
				this.logger.Add("error: " + ex.Message);
			}
			return list;
		}

		/// <summary>
		/// Builds an entry from a backup row of at least 14 fields in list column order. It returns
		/// null for shorter rows, for a control_id not found in controls, or after logging an
		/// exception.
		/// </summary>
		private JObject BuildBackupEntry(string[] fields)
		{
			try
			{
				JObject entry = new JObject();
				if (fields != null && fields.Length >= 14)
				{
					string severity = fields[13]?.Trim(new char[]
					{
						'"'
					});
					entry["control_id"] = StringHelpers.g73t9qdCpo(fields[0])?.Trim(new char[]
					{
						'"'
					});
					entry["category"] = StringHelpers.g73t9qdCpo(fields[1])?.Trim(new char[]
					{
						'"'
					});
					entry["name"] = StringHelpers.g73t9qdCpo(fields[2])?.Trim(new char[]
					{
						'"'
					});
					entry["method"] = StringHelpers.g73t9qdCpo(fields[3])?.Trim(new char[]
					{
						'"'
					});
					entry["method_argument"] = StringHelpers.g73t9qdCpo(fields[4])?.Trim(new char[]
					{
						'"'
					});
					entry["registry_path"] = StringHelpers.g73t9qdCpo(fields[5])?.Trim(new char[]
					{
						'"'
					});
					entry["registry_item"] = StringHelpers.g73t9qdCpo(fields[6])?.Trim(new char[]
					{
						'"'
					});
					entry["class_name"] = StringHelpers.g73t9qdCpo(fields[7])?.Trim(new char[]
					{
						'"'
					});
					entry["namespace"] = StringHelpers.g73t9qdCpo(fields[8])?.Trim(new char[]
					{
						'"'
					});
					entry["property"] = StringHelpers.g73t9qdCpo(fields[9])?.Trim(new char[]
					{
						'"'
					});
					entry["default_value"] = StringHelpers.g73t9qdCpo(fields[10])?.Trim(new char[]
					{
						'"'
					});
					entry["recommended_value"] = StringHelpers.g73t9qdCpo(fields[11])?.Trim(new char[]
					{
						'"'
					});
					entry["operator"] = StringHelpers.g73t9qdCpo(fields[12])?.Trim(new char[]
					{
						'"'
					});
					// Severity is kept whenever it contains Low, Medium or High as a substring, so
					// Highest stays Highest. Critical or an empty field becomes Low.
					entry["severity"] = (new string[]
					{
						"Low",
						"Medium",
						"High"
					}.Any(new Func<string, bool>(severity.Contains)) ? severity : "Low");
					// Rows are matched to controls by the text of control_id, and the first match
					// wins. A control without control_id can never match.
					JObject control = this.controls.FirstOrDefault(x => x["control_id"] != null && x["control_id"].ToString() == entry["control_id"].ToString());
					if (control == null)
					{
						return null;
					}
					// The input to Hashing.wo4sDxclnH is the control's entry_guid and the host
					// name joined by an underscore. Example: abc and HOST1 give abc_HOST1.
					entry["entry_guid"] = Hashing.wo4sDxclnH(control["entry_guid"].ToString() + "_" + (this.request["hostname"]?.ToString() ?? Environment.MachineName));
					entry["hostname"] = this.request["hostname"]?.ToString() ?? Environment.MachineName;
					entry["asset_guid"] = this.request["device_guid"];
					entry["control_benchmark"] = control["control_benchmark"];
					entry["system"] = control["system"];
					entry["version"] = control["version"];
					// The control's stored values overwrite the method and lookup columns read
					// from the row. control_id, category, name, recommended_value and severity
					// keep the row's values.
					entry["method"] = control["method"];
					entry["method_argument"] = control["method_argument"];
					entry["registry_path"] = control["registry_path"];
					entry["registry_item"] = control["registry_item"];
					entry["class_name"] = control["class_name"];
					entry["namespace"] = control["namespace"];
					entry["property"] = control["property"];
					entry["default_value"] = control["default_value"];
					entry["operator"] = control["operator"];
					return entry;
				}
			}
			catch (Exception ex)
			{
				this.logger.luFd6tj8R(ex);
				this.logger.Add("error: " + ex.Message);
			}
			return null;
		}

		/// <summary>
		/// Builds an entry from a report row of at least 8 fields, read in this order: id,
		/// category, name, severity, result, recommended value, test result and finding severity.
		/// Shorter rows or unmatched controls give null.
		/// </summary>
		private JObject BuildResultEntry(string[] fields)
		{
			try
			{
				JObject entry = new JObject();
				if (fields != null && fields.Length >= 8)
				{
					string severity = fields[3]?.Trim(new char[]
					{
						'"'
					});
					string severityFinding = fields[7]?.Trim(new char[]
					{
						'"'
					});
					entry["control_id"] = StringHelpers.g73t9qdCpo(fields[0])?.Trim(new char[]
					{
						'"'
					});
					entry["category"] = StringHelpers.g73t9qdCpo(fields[1])?.Trim(new char[]
					{
						'"'
					});
					entry["name"] = StringHelpers.g73t9qdCpo(fields[2])?.Trim(new char[]
					{
						'"'
					});
					// Unrecognized severity defaults to Medium here, while an unrecognized finding
					// severity below defaults to Low.
					entry["severity"] = (new string[]
					{
						"Low",
						"Medium",
						"High"
					}.Any(new Func<string, bool>(severity.Contains)) ? severity : "Medium");
					entry["result"] = StringHelpers.g73t9qdCpo(fields[4])?.Trim(new char[]
					{
						'"'
					});
					entry["recommended_value"] = StringHelpers.g73t9qdCpo(fields[5])?.Trim(new char[]
					{
						'"'
					});
					entry["test_result"] = StringHelpers.g73t9qdCpo(fields[6])?.Trim(new char[]
					{
						'"'
					});
					entry["severity_finding"] = (new string[]
					{
						"Low",
						"Medium",
						"High"
					}.Any(new Func<string, bool>(severityFinding.Contains)) ? severityFinding : "Low");
					JObject control = this.controls.FirstOrDefault(x => x["control_id"] != null && x["control_id"].ToString() == entry["control_id"].ToString());
					if (control == null)
					{
						return null;
					}
					// This uses the same entry_guid derivation as BuildBackupEntry, so report and
					// backup entries for one control and host share one id.
					entry["entry_guid"] = Hashing.wo4sDxclnH(control["entry_guid"].ToString() + "_" + (this.request["hostname"]?.ToString() ?? Environment.MachineName));
					entry["hostname"] = this.request["hostname"]?.ToString() ?? Environment.MachineName;
					entry["asset_guid"] = this.request["device_guid"];
					entry["control_benchmark"] = control["control_benchmark"];
					entry["system"] = control["system"];
					entry["version"] = control["version"];
					entry["method"] = control["method"];
					entry["method_argument"] = control["method_argument"];
					entry["registry_path"] = control["registry_path"];
					entry["registry_item"] = control["registry_item"];
					entry["class_name"] = control["class_name"];
					entry["namespace"] = control["namespace"];
					entry["property"] = control["property"];
					entry["default_value"] = control["default_value"];
					entry["operator"] = control["operator"];
					return entry;
				}
			}
			catch (Exception ex)
			{
				this.logger.luFd6tj8R(ex);
				this.logger.Add("error: " + ex.Message);
			}
			return null;
		}

		/// <summary>
		/// controls starts as an empty list, so Execute's count check and the builders' lookups do
		/// not meet null before a request fills it.
		/// </summary>
		public ControlCheckRunner()
		{
			this.controls = new List<JObject>();
		}

		/// <summary>
		/// Set by each Execute call and used by every helper for logging.
		/// </summary>
		private ILogSink logger;

		/// <summary>
		/// The current request. The builders read hostname and device_guid from it.
		/// </summary>
		private JObject request;

		/// <summary>
		/// The controls selected for the current run. Report rows are looked up here by control_id.
		/// </summary>
		private List<JObject> controls;
	}
}
