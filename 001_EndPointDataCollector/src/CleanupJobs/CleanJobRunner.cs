/*
 * Runs one cleanup job on a Windows host. The job's "job_type" prefix picks which steps run, and
 * its "props" object supplies the command line, file path, scheduled task, autorun path, registry
 * value or service to act on. The process whose command line matches is killed through WMI, and
 * the persistence item is removed through a one-off PowerShell script that reports how many items
 * are still found afterwards. Each helper writes its own outcome to the shared log and catches its
 * own exceptions, so a failed step never stops the steps after it.
 */
using System;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Management;
using System.Management.Automation.Language;
using System.IO;
using System.Linq;
using System.Diagnostics;

namespace CleanupJobs
{
	internal class CleanJobRunner : JobHandlerBase
	{
		/// <summary>
		/// Set at the start of each RunAsync call and used by every helper, so RunAsync must run
		/// before any helper is called.
		/// </summary>
		private EndPointDataCollector.Log log;

		/// <summary>
		/// Entry point for the job framework: passes the job and the logger built by JobLog on to
		/// RunAsync; configPath is not used.
		/// </summary>
		public override Task<object> VjkYVBqIJs(JObject config, string configPath) => RunAsync(config, JobLog(config));

		public async Task<object> RunAsync(JObject job, EndPointDataCollector.Log logger)
		{
			this.log = logger;
			this.log.Add("clean_job started");
			// This awaits a task that is already complete, so the rest of the job runs
			// synchronously on the caller's thread.
			await Task.FromResult(true);
			JObject props = VOloiNQB417ASNohEMo.U55QwVjx7h(job, "props");
			object result;
			// Without a "props" object the job ends with false and no "finished" line is logged.
			if (props == null)
			{
				result = false;
			}
			else
			{
				// Nothing changes this flag, so every job that has props returns true whatever the
				// steps logged; callers must read the log to learn the outcome.
				bool flag = true;
				string jobType = VOloiNQB417ASNohEMo.trqQlHo4b9(job, "job_type");
				// Branches test the prefix, and a "_file" suffix adds a file delete, so "process"
				// kills only while "process_file" also removes the binary. The process is killed
				// first because Windows usually locks a running executable, and the delete would
				// otherwise fail.
				if (jobType.StartsWith("process"))
				{
					this.KillProcessByCommandLine(VOloiNQB417ASNohEMo.trqQlHo4b9(props, "command_line"));
					if (jobType.Contains("_file"))
					{
						this.DeleteFile(VOloiNQB417ASNohEMo.trqQlHo4b9(props, "file_path"), false);
					}
				}
				else if (jobType.StartsWith("scheduled_task"))
				{
					this.KillProcessByCommandLine(VOloiNQB417ASNohEMo.trqQlHo4b9(props, "command_line"));
					this.DeleteScheduledTask(VOloiNQB417ASNohEMo.trqQlHo4b9(props, "entry"));
					if (jobType.Contains("_file"))
					{
						this.DeleteFile(VOloiNQB417ASNohEMo.trqQlHo4b9(props, "file_path"), false);
					}
				}
				else if (jobType.StartsWith("autorun"))
				{
					this.KillProcessByCommandLine(VOloiNQB417ASNohEMo.trqQlHo4b9(props, "command_line"));
					this.DeleteAutorunEntry(VOloiNQB417ASNohEMo.trqQlHo4b9(props, "entry_location"));
					if (jobType.Contains("_file"))
					{
						this.DeleteFile(VOloiNQB417ASNohEMo.trqQlHo4b9(props, "file_path"), false);
					}
				}
				else if (jobType.StartsWith("service"))
				{
					this.KillProcessByCommandLine(VOloiNQB417ASNohEMo.trqQlHo4b9(props, "command_line"));
					this.DeleteService(VOloiNQB417ASNohEMo.trqQlHo4b9(props, "entry"));
					if (jobType.Contains("_file"))
					{
						this.DeleteFile(VOloiNQB417ASNohEMo.trqQlHo4b9(props, "file_path"), false);
					}
				}
				else if (jobType.StartsWith("macro"))
				{
					// Macro and plain "file" jobs pass useRawPath true, so a path with no ".exe"
					// or ".dll" in it is still deleted as given.
					if (jobType.Contains("macro"))
					{
						this.DeleteFile(VOloiNQB417ASNohEMo.trqQlHo4b9(props, "file_path"), true);
					}
					this.DeleteRegistryValue(VOloiNQB417ASNohEMo.trqQlHo4b9(props, "file_reg_key"), VOloiNQB417ASNohEMo.trqQlHo4b9(props, "file_reg_name"));
				}
				else if (jobType.Equals("file"))
				{
					this.DeleteFile(VOloiNQB417ASNohEMo.trqQlHo4b9(props, "file_path"), true);
				}
				this.log.Add("clean_job finished" + Environment.NewLine + Environment.NewLine);
				result = flag;
			}
			return result;
		}

		/// <summary>
		/// Returns null for null. Otherwise the result can sit inside a PowerShell single-quoted
		/// literal without ending it, e.g. a'b becomes a''b, so the names built into the scripts
		/// below stay literal text.
		/// </summary>
		private static string EscapeForSingleQuotes(string value)
		{
			if (value == null)
			{
				return null;
			}
			return CodeGeneration.EscapeSingleQuotedStringContent(value);
		}

		private void KillProcessByCommandLine(string commandLine)
		{
			this.log.Add("trying to kill process with command line: ");
			this.log.Add(commandLine);
			bool flag = false;
			try
			{
				List<ManagementObject> list = null;
				// Lists every process through WMI. If the query throws, the finally block leaves
				// an empty list, and the method logs that no process was found instead of failing.
				ManagementObjectSearcher managementObjectSearcher = new ManagementObjectSearcher("root\\CIMV2", "SELECT * from Win32_Process");
				try
				{
					list = (from ManagementObject x in managementObjectSearcher.Get()
					select x).ToList<ManagementObject>() ?? new List<ManagementObject>();
				}
				catch (Exception ex)
				{
					this.log.AddException(ex);
					this.log.Add(string.Concat(new string[]
					{
						"error: ",
						ex.Message,
						(ex.InnerException != null) ? ("\n\tinner message: " + ex.InnerException.Message) : "",
						"\n\tstack trace: ",
						ex.StackTrace
					}));
				}
				finally
				{
					list = list ?? new List<ManagementObject>();
				}
				ManagementObject managementObject = null;
				string text = commandLine;
				if (!text.PknQur8RUW())
				{
					// The loop has no break, so when several processes share the command line, the
					// last one in the list is the one killed.
					foreach (ManagementObject process in list)
					{
						string text2 = null;
						try
						{
							// Both sides lose double quotes, are lower-cased and trimmed, e.g.
							// "\"C:\\A\\x.exe\" -r " and "c:\\a\\x.exe -r" compare equal. A
							// process whose command line cannot be read is skipped.
							text2 = process.WlrQcuZhuQ("CommandLine").Replace("\"", "").ToLower().Trim();
						}
						catch
						{
						}
						if (!text2.PknQur8RUW())
						{
							if (text2 == text.Replace("\"", "").ToLower().Trim())
							{
								managementObject = process;
							}
						}
					}
				}
				if (managementObject != null)
				{
					// If the process exited after the query, GetProcessById throws. The outer
					// catch logs it, and the kill is reported as failed.
					Process.GetProcessById(int.Parse(managementObject.WlrQcuZhuQ("ProcessId")))?.Kill();
					flag = true;
				}
				else
				{
					this.log.Add("cannot find process by command line");
				}
			}
			catch (Exception ex2)
			{
				this.log.AddException(ex2);
				this.log.Add(string.Concat(new string[]
				{
					"error: ",
					ex2.Message,
					(ex2.InnerException != null) ? ("\n\tinner message: " + ex2.InnerException.Message) : "",
					"\n\tstack trace: ",
					ex2.StackTrace
				}));
			}
			if (flag)
			{
				this.log.Add("process was killed");
				return;
			}
			this.log.Add("process was not killed");
		}

		private void DeleteFile(string filePath, bool useRawPath = false)
		{
			try
			{
				this.log.Add("trying to delete file: ");
				this.log.Add(filePath);
				string text = null;
				if (!filePath.PknQur8RUW())
				{
					// Cuts the path just after the first ".exe" (case-insensitive) and strips
					// quotes, so "\"C:\\T\\a.exe\" /s" becomes C:\T\a.exe. ".dll" is tried only
					// when no ".exe" is found.
					int num = filePath.ToLower().IndexOf(".exe");
					if (num != -1)
					{
						text = filePath.Substring(0, num).Replace("\"", "") + ".exe";
					}
					if (text.PknQur8RUW())
					{
						int num2 = filePath.ToLower().IndexOf(".dll");
						if (num2 != -1)
						{
							text = filePath.Substring(0, num2).Replace("\"", "") + ".dll";
						}
					}
					// A raw path is used only as a last resort. Without useRawPath, a path holding
					// neither extension is reported as "cannot find file".
					if (text.PknQur8RUW() && useRawPath)
					{
						text = filePath;
					}
					if (!text.PknQur8RUW() && File.Exists(text))
					{
						try
						{
							File.Delete(text);
							// Success is logged only after checking that the file is gone; if it
							// still exists, nothing more is logged for this step.
							if (!File.Exists(text))
							{
								this.log.Add("file was deleted");
							}
						}
						catch (Exception ex)
						{
							this.log.AddException(ex);
							this.log.Add(string.Concat(new string[]
							{
								"error: ",
								ex.Message,
								(ex.InnerException != null) ? ("\n\tinner message: " + ex.InnerException.Message) : "",
								"\n\tstack trace: ",
								ex.StackTrace
							}));
						}
					}
					else
					{
						this.log.Add("cannot find file");
					}
				}
			}
			catch (Exception ex2)
			{
				this.log.AddException(ex2);
				this.log.Add(string.Concat(new string[]
				{
					"error: ",
					ex2.Message,
					(ex2.InnerException != null) ? ("\n\tinner message: " + ex2.InnerException.Message) : "",
					"\n\tstack trace: ",
					ex2.StackTrace
				}));
			}
		}

		private void DeleteScheduledTask(string taskName)
		{
			try
			{
				this.log.Add("trying to delete scheduled task: '" + taskName + "'");
				string text = taskName;
				if (!text.PknQur8RUW())
				{
					string escaped = EscapeForSingleQuotes(text);
					// The result of Unregister goes into a variable so that the script's only
					// output is the count of tasks still found. The [object[]] cast makes one
					// found task count as 1 rather than exposing its own Length.
					string text2 = string.Concat(new string[]
					{
						"$_result = $(Unregister-ScheduledTask -TaskName '",
						escaped,
						"' -Confirm: $false);",
						"$tasks =[object[]] $((Get-ScheduledTask -TaskName '",
						escaped,
						"')); $tasks.Length;"
					});
					// Each call uses a new runspace and runs the text through Invoke-Command as a
					// script block.
					System.Management.Automation.PowerShell instance = System.Management.Automation.PowerShell.Create(System.Management.Automation.RunspaceMode.NewRunspace);
					instance.AddCommand("Invoke-Command");
					instance.AddParameter("ScriptBlock", System.Management.Automation.ScriptBlock.Create(text2));
					List<System.Management.Automation.PSObject> list = instance.Invoke().ToList<System.Management.Automation.PSObject>();
					// Only the first output is read, and "0" means nothing with that name is left.
					// Errors are logged only in the failure branch, so an expected "not found"
					// error from the check after a successful delete is not reported.
					if (list != null && list.Count > 0 && list[0].ToString() == "0")
					{
						this.log.Add("scheduled task was deleted");
					}
					else
					{
						this.log.Add("scheduled task was not deleted");
						if (instance.HadErrors)
						{
							foreach (System.Management.Automation.ErrorRecord errorRecord in instance.Streams.Error.ToList<System.Management.Automation.ErrorRecord>())
							{
								this.log.AddException(errorRecord.Exception);
								this.log.Add("error: " + errorRecord.Exception.Message);
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				this.log.AddException(ex);
				this.log.Add(string.Concat(new string[]
				{
					"error: ",
					ex.Message,
					(ex.InnerException != null) ? ("\n\tinner message: " + ex.InnerException.Message) : "",
					"\n\tstack trace: ",
					ex.StackTrace
				}));
			}
		}

		private void DeleteAutorunEntry(string entryLocation)
		{
			try
			{
				this.log.Add("trying to delete autorun entry:");
				this.log.Add(entryLocation);
				string text = entryLocation;
				if (!text.PknQur8RUW())
				{
					string escaped = EscapeForSingleQuotes(text);
					// Removes the item at the given provider path, then counts what Get-Item still
					// finds there, with the same output and count rules as the scheduled-task
					// script.
					string text2 = "$_result = $(Remove-Item -Path '" + escaped + "'); $items = [object[]]$(Get-Item -Path '" + escaped + "'); $items.Length;";
					System.Management.Automation.PowerShell instance = System.Management.Automation.PowerShell.Create(System.Management.Automation.RunspaceMode.NewRunspace);
					instance.AddCommand("Invoke-Command");
					instance.AddParameter("ScriptBlock", System.Management.Automation.ScriptBlock.Create(text2));
					List<System.Management.Automation.PSObject> list = instance.Invoke().ToList<System.Management.Automation.PSObject>();
					if (list != null && list.Count > 0 && list[0].ToString() == "0")
					{
						this.log.Add("autorun entry was deleted");
					}
					else
					{
						this.log.Add("autorun entry was not deleted");
						if (instance.HadErrors)
						{
							foreach (System.Management.Automation.ErrorRecord errorRecord in instance.Streams.Error.ToList<System.Management.Automation.ErrorRecord>())
							{
								this.log.AddException(errorRecord.Exception);
								this.log.Add("error: " + errorRecord.Exception.Message);
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				this.log.AddException(ex);
				this.log.Add(string.Concat(new string[]
				{
					"error: ",
					ex.Message,
					(ex.InnerException != null) ? ("\n\tinner message: " + ex.InnerException.Message) : "",
					"\n\tstack trace: ",
					ex.StackTrace
				}));
			}
		}

		private void DeleteRegistryValue(string keyPath, string valueName)
		{
			try
			{
				this.log.Add("trying to delete registry key:");
				this.log.Add(keyPath);
				string text = keyPath;
				if (!text.PknQur8RUW())
				{
					string escapedKey = EscapeForSingleQuotes(text);
					string escapedName = EscapeForSingleQuotes(valueName);
					// The REGISTRY:: prefix lets a full hive path be used without a mapped drive.
					// Only the named value is removed, not the key; a null valueName is joined as
					// an empty string.
					string text2 = string.Concat(new string[]
					{
						"$_result = $(Remove-ItemProperty -Path 'REGISTRY::",
						escapedKey,
						"' -Name '",
						escapedName,
						"'); $items = [object[]]$(Get-ItemProperty -Path 'REGISTRY::",
						escapedKey,
						"' -Name '",
						escapedName,
						"'); $items.Length;"
					});
					System.Management.Automation.PowerShell instance = System.Management.Automation.PowerShell.Create(System.Management.Automation.RunspaceMode.NewRunspace);
					instance.AddCommand("Invoke-Command");
					instance.AddParameter("ScriptBlock", System.Management.Automation.ScriptBlock.Create(text2));
					List<System.Management.Automation.PSObject> list = instance.Invoke().ToList<System.Management.Automation.PSObject>();
					if (list != null && list.Count > 0 && list[0].ToString() == "0")
					{
						this.log.Add("registry key was deleted");
					}
					else
					{
						this.log.Add("registry key was not deleted");
						if (instance.HadErrors)
						{
							foreach (System.Management.Automation.ErrorRecord errorRecord in instance.Streams.Error.ToList<System.Management.Automation.ErrorRecord>())
							{
								this.log.AddException(errorRecord.Exception);
								this.log.Add("error: " + errorRecord.Exception.Message);
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				this.log.AddException(ex);
				this.log.Add(string.Concat(new string[]
				{
					"error: ",
					ex.Message,
					(ex.InnerException != null) ? ("\n\tinner message: " + ex.InnerException.Message) : "",
					"\n\tstack trace: ",
					ex.StackTrace
				}));
			}
		}

		private void DeleteService(string serviceName)
		{
			try
			{
				this.log.Add("trying to delete service: '" + serviceName + "'");
				string text = serviceName;
				if (!text.PknQur8RUW())
				{
					string escaped = EscapeForSingleQuotes(text);
					// The output of sc.exe goes into $xx so that it does not come before the
					// count. The step counts as done only when Get-Service no longer finds the
					// name.
					string text2 = string.Concat(new string[]
					{
						"$xx = $(sc.exe delete '",
						escaped,
						"'); $items = [object[]]$(Get-Service '",
						escaped,
						"'); $items.Length;"
					});
					System.Management.Automation.PowerShell instance = System.Management.Automation.PowerShell.Create(System.Management.Automation.RunspaceMode.NewRunspace);
					instance.AddCommand("Invoke-Command");
					instance.AddParameter("ScriptBlock", System.Management.Automation.ScriptBlock.Create(text2));
					List<System.Management.Automation.PSObject> list = instance.Invoke().ToList<System.Management.Automation.PSObject>();
					if (list != null && list.Count > 0 && list[0].ToString() == "0")
					{
						this.log.Add("service was deleted");
					}
					else
					{
						this.log.Add("service was not deleted");
						if (instance.HadErrors)
						{
							foreach (System.Management.Automation.ErrorRecord errorRecord in instance.Streams.Error.ToList<System.Management.Automation.ErrorRecord>())
							{
								this.log.AddException(errorRecord.Exception);
								this.log.Add("error: " + errorRecord.Exception.Message);
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				this.log.AddException(ex);
				this.log.Add(string.Concat(new string[]
				{
					"error: ",
					ex.Message,
					(ex.InnerException != null) ? ("\n\tinner message: " + ex.InnerException.Message) : "",
					"\n\tstack trace: ",
					ex.StackTrace
				}));
			}
		}
	}
}
