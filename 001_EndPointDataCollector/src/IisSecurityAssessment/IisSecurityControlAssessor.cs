/*
 * Runs an IIS security benchmark on the local Windows host and reports or saves a pass/fail entry
 * for each control. RunSecurityControlAssessment first takes a named mutex and reads the host
 * identity from the job JObject. It then confirms that the w3svc service exists, lists the sites
 * with their bindings, and reads the IIS version from the registry. A backup request only copies
 * configuration files; otherwise each control whose benchmark name contains "IIS" goes through
 * IISApplyControl, IISAnalyzeControlResult and CheckSecControlResult. All entries are sent and
 * saved together by SendData, and the cached site list, version and IIS flag must be filled before
 * any control runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Language;
using System.Threading;
using System.Threading.Tasks;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ForensicsCollector;
using System.Text.RegularExpressions;
using System.Security;
using System.Security.Principal;


namespace IisSecurityAssessment
{
    /// <summary>
    /// Collector that runs each control's audit command through PowerShell or cmd.exe and compares
    /// the text output with the expected value in the control definition.
    /// </summary>
    internal class IisSecurityControlAssessor : CollectorBase
    {
        /// <summary>
        /// Assigned at the start of every run and used by every helper, so no helper may be called
        /// before RunSecurityControlAssessment sets it.
        /// </summary>
        private EndPointDataCollector.Log logger;
        private JObject jo;
        /// <summary>
        /// Host identity from the job, copied into every entry and into the entry id; a missing
        /// value is only logged, so these may hold null.
        /// </summary>
        private string hostname;
        private string device_guid;
        private string ipaddress;
        /// <summary>
        /// Cached across runs: once true, later runs on the same instance skip the w3svc check.
        /// </summary>
        private bool is_windows = false;
        /// <summary>
        /// Raw SetupString text from the registry; IISApplyControl matches each control's
        /// application_version against it as a substring.
        /// </summary>
        private string iis_version;
        /// <summary>
        /// Site objects from IISGetWebSites, each extended with a bindingInformation array.
        /// Placeholder expansion, the special checks, the backups and the property-values field all
        /// read it. It is filled once and reused while it is non-empty.
        /// </summary>
        private JArray websites;

        /// <summary>
        /// Collector entry point: passes the job config and the logger from JobLog to the
        /// assessment; the task's result is the false, null or true value described on the main
        /// method.
        /// </summary>
        public override Task<object> VjkYVBqIJs(JObject config, string configPath) => RunSecurityControlAssessment(config, JobLog(config));

        /// <summary>
        /// Returns false when another run holds the mutex or an exception is caught, null when IIS,
        /// sites or the version are missing, and true after a backup or after the results are
        /// handed to SendData.
        /// </summary>
        public async Task<object> RunSecurityControlAssessment(JObject jo, EndPointDataCollector.Log logger)
        {
            this.logger = logger;
            this.jo = jo;

            // Create mutex to avoid running same process multiple times
            string mutexName = "forensics_security_control_assesment";
            HeldMutex mutex = null;

            try
            {
                // Awaits an already completed task, which doesn't yield, so everything up to
                // SendData runs synchronously on the caller's thread.
                await Task.FromResult(false);

                logger.Add("SecurityControlAssesment started");

                mutex = new HeldMutex(mutexName);

                // Waits only briefly for ownership; a false result means another run holds this
                // name, so this run stops instead of queuing behind it.
                bool hasOwnership = mutex.WaitOne(100);
                if (!hasOwnership)
                {
                    logger.Add("canceled. another instance of SecurityControlAssesment running.");
                    return false;
                }

                bool from_agent, is_backup;
                // Missing or unparsable flags leave the out values false, so such a job runs the
                // full assessment and posts in the non-agent format.
                bool.TryParse(jo["from_agent"]?.ToString(), out from_agent);
                bool.TryParse(jo["is_backup"]?.ToString(), out is_backup);



                // Save hostname
                this.hostname = jo?["hostname"]?.ToString();


                // Missing identity values are only logged; the run continues and the entries carry
                // null for them.
                if (StringChecks.IsEmpty(hostname))
                    logger.Add("hostname info is null or empty.");

                // Save device guid
                device_guid = jo?["device_guid"]?.ToString();


                if (StringChecks.IsEmpty(device_guid))
                    logger.Add("device_guid info is null or empty.");

                // Save device ipaddress
                ipaddress = jo?["host"]?.ToString();


                if (StringChecks.IsEmpty(ipaddress))
                    logger.Add("ipaddress info is null or empty.");

                JObject output = new JObject();

                // Check IIS is installed
                if (!is_windows)
                {
                    // Only the Name property is requested; any error, such as the service not
                    // existing, is taken to mean IIS is absent, while an empty result without an
                    // error still counts as installed.
                    output = (RunPowershellCommand(true, "get-service w3svc", "Name"));
                    is_windows = !output.ContainsKey("error");

                    if (!is_windows)
                    {
                        logger.Add("IIS is not installed on this asset.");
                        return null;
                    }
                }


                // Get websites
                if (websites == null || websites.Count == 0)
                {
                    // IISGetWebSites gives null or an empty array on every failure path, and both
                    // end the run here.
                    websites = IISGetWebSites();

                    if (websites == null || websites.Count == 0)
                    {
                        logger.Add("No web site is found on IIS.");
                        return null;
                    }
                }



                // Get IIS version
                if (StringChecks.IsEmpty(iis_version))
                {
                    // PowerShell's HKLM: drive exists only on Windows: the value is read from the registry itself.
                    iis_version = Microsoft.Win32.Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\InetStp", "SetupString", null)?.ToString();

                    // No control can be matched without a version, so a missing or unreadable
                    // SetupString stops the run before any audit command is executed.
                    if (StringChecks.IsEmpty(iis_version))
                    {
                        logger.Add("IIS version could not be taken.");
                        return null;
                    }


                }

                // Backup request: only back up the configuration files
                if (is_backup)
                {
                    // Backups run only after IIS, the sites and the version are confirmed, because
                    // the web.config paths come from the site list; no entries are produced or
                    // sent on this path.
                    BackupAllConfigFiles();

                    logger.Add("finished");
                    return true;
                }

                // Get control list
                JArray control_list = jo["control_list"] as JArray ?? new JArray();


                // Collects entries from all controls; a control that returns null adds nothing.
                JArray j_entries = new JArray();

                // Iterating over control list 
                foreach (JObject control_list_item in control_list)
                {
                    string benchmark_name = control_list_item["security_control_benchmark_name"]?.ToString();

                    logger.Add($"Running control for benchmark and control name: \"{benchmark_name}-{control_list_item["name"]}\"");

                    // Only benchmarks whose name contains "IIS" (case-sensitive) are run; other
                    // controls are logged and skipped.
                    if (!StringChecks.IsEmpty(benchmark_name) && benchmark_name.Contains("IIS"))
                    {
                        // Merge appends the array's items, so a per-site control adds one entry
                        // per site to the flat list.
                        JArray results = IISApplyControl(control_list_item);
                        if (results != null)
                            j_entries.Merge(results);
                    }
                }

                // Send all results at once, not one by one
                await SendData(jo, j_entries, from_agent);


                logger.Add("finished");
                return true;
            }
            catch (Exception ex)
            {
                // Any exception reaching here is logged, the finally block releases the mutex, and
                // the method returns false.
                logger.AddException(ex);
                logger.Add($"SecurityControlAssesment: error: {ex.Message}" + (ex.InnerException != null ? $"\n\tinner message: {ex.InnerException.Message}" : "") + $"\n\tstack trace: {ex.StackTrace}");
            }
            finally
            {
                // Runs on every exit path, including the early return when ownership wasn't
                // obtained.
                if (mutex != null)
                {
                    mutex.Dispose();
                    mutex = null;
                }

            }

            return false;
        }

        //----------------------------------------------------------
        // Function: IISApplyControl
        //----------------------------------------------------------
        private JArray IISApplyControl(JObject control_list_item)
        {
            JArray entries = new JArray();
            try
            {
                // Control list item properties
                var application_version = control_list_item["application_version"]?.ToString();

                // Substring test: an iis_version of "IIS 10.0" accepts application_version "10" or
                // "10.0". A mismatch returns null, so the control contributes no entry.
                if (!iis_version.Contains(application_version))
                {
                    logger.Add("IIS version not compatible. Found IIS version: " + iis_version + " and control app version: " + application_version + " !");

                    return null;
                }

                // Type1 wins when it is non-empty, otherwise type2 is used; the method and the
                // command are each chosen this way independently.
                string audit_command_type = !StringChecks.IsEmpty(control_list_item["audit_command_type1_method"]?.ToString())
                    ? control_list_item["audit_command_type1_method"]?.ToString()
                    : control_list_item["audit_command_type2_method"]?.ToString();

                string command = !StringChecks.IsEmpty(control_list_item["audit_command_type1"]?.ToString())
                    ? control_list_item["audit_command_type1"].ToString()
                    : control_list_item["audit_command_type2"].ToString();

                // A command containing the "<website name>" placeholder is run once per cached
                // site with that site's name, giving one entry per site; any other command runs
                // once with an empty item name.
                if (command.Contains("<website name>"))
                {
                    foreach (JObject website in websites)
                    {
                        JObject entry = IISAnalyzeControlResult(audit_command_type, command, control_list_item, "" + website["name"].ToString());
                        entries.Add(entry);
                    }
                }
                else
                {
                    JObject entry = IISAnalyzeControlResult(audit_command_type, command, control_list_item);
                    entries.Add(entry);
                }
            }
            catch (Exception ex)
            {
                // A failure discards the entries already built for this control, so the caller
                // merges nothing for it.
                entries = null;
                logger.AddException(ex);
                logger.Add($"IISApplyControl: error: {ex.Message}" + (ex.InnerException != null ? $"\n\tinner message: {ex.InnerException.Message}" : "") + $"\n\tstack trace: {ex.StackTrace}");
            }

            return entries;
        }



        //----------------------------------------------------------
        // Function: IISAnalyzeControlResult
        //----------------------------------------------------------
        private JObject IISAnalyzeControlResult(String audit_command_type, String command, JObject control_list_item, string item_name = "")
        {
            JObject entry = null;
            try
            {
                JObject output = new JObject();
                // A method containing "PowerShell" runs the command as a script with Out-String
                // appended; any other method goes to cmd.exe /c. The placeholder is replaced by
                // item_name, which is empty for site-independent controls.
                output = RunPowershellCommand(audit_command_type.Contains("PowerShell"), command.Replace("<website name>", item_name), null, true);

                bool isPassed = false;
                // When the command reported an error, the control is marked Failed without any
                // comparison.
                if (!output.ContainsKey("error"))
                {
                    isPassed = CheckSecControlResult(control_list_item["name"]?.ToString(), control_list_item["special_processing_identifier"]?.ToString(),
                    control_list_item["matching_type"]?.ToString(), control_list_item["return_value"]?.ToString(), output["result"]?.ToString());
                }

                entry = new JObject();

                entry.Add("asset_guid", device_guid);
                entry.Add("hostname", hostname);
                entry.Add("ipaddress", ipaddress);
                entry.Add("security_control_controls_guid", control_list_item["entry_guid"]);
                entry.Add("security_control_controls_name", control_list_item["name"]);
                entry.Add("severity", control_list_item["severity"]);
                entry.Add("result_status", isPassed ? "Passed" : "Failed");
                // Takes the command's text output when there is one, otherwise the error text; if
                // the command produced neither, the field is null.
                entry.Add("result_output", output["result"] ?? output["error"]);
                entry.Add("restart_required", control_list_item["restart_required"]);
                entry.Add("automatic_remediation", control_list_item["automatic_remediation"]);
                entry.Add("recommended_remediation_level", control_list_item["recommended_remediation_level"]);
                // Every entry carries the whole cached site list, bindings included, serialized to
                // a JSON string.
                entry.Add("security_control_benchmark_property_values", JsonConvert.SerializeObject(websites));
                // A fixed map of placeholder names, all with null values, serialized to a JSON
                // string.
                entry.Add("security_control_benchmark_property_expected_values", JsonConvert.SerializeObject(
                    new JObject {
                { "<website name>", null},
                { "<apppool name>", null},
                { "<host header>", null},
                { "<host header value>", null}
                }
                ));

                // Example: hostname "web01", control guid "g1", site "Default Web Site" and device
                // "d1" give "web01_g1_Default Web Site_d1". A site-independent control gives
                // "web01_g1__d1", and MachineName is used when hostname is null.
                string working_entry_guid = $"{hostname?.ToString() ?? System.Environment.MachineName}_{String.Format("{0}_", entry["security_control_controls_guid"])}{item_name}_{device_guid?.ToString()}";
                // The composed string goes to EntryIdGenerator.CreateEntryId, so the same host,
                // control, site and device yield the same input on every run.
                entry.Add("entry_guid", EntryIdGenerator.CreateEntryId(working_entry_guid));
            }
            catch (Exception ex)
            {
                entry = null;
                logger.AddException(ex);
                logger.Add($"IISAnalyzeControlResult: error: {ex.Message}" + (ex.InnerException != null ? $"\n\tinner message: {ex.InnerException.Message}" : "") + $"\n\tstack trace: {ex.StackTrace}");
            }

            return entry;
        }
        //----------------------------------------------------------
        // Function: IISGetWebSites
        //----------------------------------------------------------
        private JArray IISGetWebSites()
        {
            JArray jarr = null;

            try
            {

                // Loads WebAdministration, lists the IIS:\Sites drive and converts the selected
                // fields to JSON, all in one script run.
                JObject output = RunPowershellCommand(true, "Import-Module WebAdministration \n Get-ChildItem -Path IIS:\\Sites | Select Name,ID,State,PhysicalPath,ApplicationPool | ConvertTo-Json");

                if (output.ContainsKey("error"))
                {
                    logger.Add($"IISGetWebSites error on getting web sites script result: {output["error"]}");
                    return null;
                }

                try
                {
                    jarr = new JArray();

                    try
                    {
                        // Several sites serialize as a JSON array; a single site doesn't, so a
                        // parse failure here is expected and swallowed, leaving jarr as the empty
                        // array created above.
                        jarr = JArray.Parse(output["result"]?.ToString());
                    }
                    catch
                    {
                        // ignored
                    }


                    // The single-site case comes back as one JSON object and is wrapped in a
                    // one-item array. If both parses fail, jarr stays empty and the caller reports
                    // that no site was found.
                    if (jarr == null || jarr.Count == 0)
                    {
                        JObject obj = null;

                        try
                        {
                            obj = JObject.Parse(output["result"]?.ToString());

                            jarr = new JArray();
                            jarr.Add(obj);
                        }
                        catch
                        {
                            // ignored
                        }

                    }
                }
                catch (Exception)
                {
                    logger.Add($"IISGetWebSites error on parsing web sites result: {output["error"]}");
                    return null;
                }

                foreach (JObject item in jarr)
                {
                    // EscapeSingleQuotedStringContent doubles single quotes, so a site named Bob's
                    // becomes Bob''s and stays inside the quoted argument instead of ending it.
                    string siteName = CodeGeneration.EscapeSingleQuotedStringContent(item["name"]?.ToString() ?? string.Empty);
                    output = RunPowershellCommand(true, $"Get-IISSiteBinding '{siteName}' | ConvertTo-Json");

                    // A site whose binding query fails is kept without a bindingInformation
                    // property, and the loop moves on to the next site.
                    if (output.ContainsKey("error"))
                    {
                        logger.Add($"IISGetWebSites error on getting \"{item["name"]}\" web site bindings: {output["error"]}");
                        continue;
                    }

                    try
                    {
                        // ConvertTo-Json writes a site's only binding as an object, not as a list.
                        JToken parsedBindings = JToken.Parse(output["result"]?.ToString());
                        // Wraps a lone binding object in a one-element array, so the loop below
                        // handles one and many bindings alike.
                        JArray parsedBindingInformation = parsedBindings as JArray ?? new JArray(parsedBindings);
                        JArray bindingInformation = new JArray();

                        foreach (JObject binding in parsedBindingInformation)
                        {
                            JObject bindingInf = new JObject();

                            // Only four binding properties are copied, under the lower-case names
                            // that CheckSecControlResult reads, such as "host".
                            bindingInf.Add("binding", binding["BindingInformation"]);
                            bindingInf.Add("host", binding["Host"]);
                            bindingInf.Add("sslFlags", binding["SslFlags"]);
                            bindingInf.Add("protocol", binding["Protocol"]);

                            bindingInformation.Add(bindingInf);
                        }

                        item.Add("bindingInformation", bindingInformation);

                    }
                    catch (Exception)
                    {
                        logger.Add($"IISGetWebSites error on getting \"{item["name"]}\" web site web site bindings: {output["error"]}");
                        // A binding parse failure abandons the whole site list, which makes the
                        // caller end the run.
                        return null;
                    }
                }
            }
            catch (Exception ex)
            {
                jarr.Clear();

                logger.AddException(ex);
                logger.Add($"IISGetWebSites: error: {ex.Message}" + (ex.InnerException != null ? $"\n\tinner message: {ex.InnerException.Message}" : "") + $"\n\tstack trace: {ex.StackTrace}");
            }

            return jarr;
        }


        //----------------------------------------------------------
        // Function: CheckSecControlResult
        //----------------------------------------------------------
        private bool CheckSecControlResult(string name, string special_processing_identifier, string matching_type, string return_value, string control_result_value)
        {
            // Starts false and becomes true only when a branch below proves a pass; empty output,
            // missing parameters, unknown identifiers or matching types, and exceptions all leave
            // it false.
            bool isPassed = false;

            try
            {

                if (StringChecks.IsEmpty(control_result_value))
                {
                    logger.Add($"control_result_value is null or empty for control: \"{name}\". Terminating...");
                    return false;
                }

                // Stops only when all three are empty; any one of them being set is enough to
                // continue.
                if (StringChecks.IsEmpty(special_processing_identifier) && StringChecks.IsEmpty(matching_type) && StringChecks.IsEmpty(return_value))
                {
                    logger.Add($"Some parameters are null or empty for control: \"{name}\". Terminating...");
                    return false;
                }

                string[] splittedAndSign = null;
                string[] splittedOrSign = null;

                // '&' takes priority: "a&b" fills splittedAndSign, where every part must match,
                // while anything else, such as "a|b" or a plain "a", fills splittedOrSign, where
                // one part is enough.
                if (return_value?.Contains('&') == true)
                    splittedAndSign = return_value.Split('&');
                else splittedOrSign = return_value?.Split('|');

                string d;
                long result1, result2; // To keep numbers in order to compare them

                // Special identifiers inspect the cached site data or the raw output directly; for
                // any other identifier, matching_type decides how the output is compared with the
                // split return_value.
                switch (special_processing_identifier)
                {
                    case "HOSTHEADERSONALLSITES":
                        isPassed = true;
                        // Any binding with an empty or missing host sets false; break leaves only
                        // the inner binding loop, and no later site sets the result back to true.
                        foreach (JObject website in websites)
                        {
                            foreach (JObject binding in website["bindingInformation"])
                            {
                                if (StringChecks.IsEmpty(binding["host"]?.ToString())) // There should not be empty string
                                {
                                    isPassed = false;
                                    break;
                                }
                            }
                        }
                        break;

                    case "UNIQUEAPPLICATIONPOOL":
                        bool hasDuplicate = false;
                        // Compares every pair of sites once; pools "A", "B", "A" find the
                        // duplicate at i=0, j=2 and fail the control. Sites without a pool never
                        // count as duplicates.
                        for (int i = 0; i < websites.Count; i++)
                        {
                            for (int j = i + 1; j < websites.Count; j++)
                            {
                                string applicationPool1 = websites[i]["applicationPool"]?.ToString();
                                string applicationPool2 = websites[j]["applicationPool"]?.ToString();

                                if (applicationPool1 != null && applicationPool2 != null && applicationPool1.Equals(applicationPool2))
                                {
                                    hasDuplicate = true;
                                    break;
                                }
                            }

                            if (hasDuplicate)
                                break;
                        }

                        isPassed = !hasDuplicate; // If there is duplicate apppool name meaning not unique, if not that means passed
                        break;

                    case "GLOBALAUTHORIZATIONRULE":
                        // <authorization>    </authorization> means there is not any autorizaiton rule applied to the website
                        isPassed = control_result_value.Contains("<authorization>    </authorization>") || !control_result_value.Contains("roles=\"administrators\"");
                        break;

                    case "MAXALLOWEDCONTENTLENGTH":
                        // The first regex keeps text such as "Value : 500" and the second extracts
                        // its digits. With return_value "100" this gives 500 > 100, a pass.
                        // Several matches are joined into one digit string, and unparsable text
                        // leaves 0.
                        d = string.Join(string.Empty, Regex.Matches(control_result_value, @"\bValue\s*:\s*(\d+)\b").OfType<Match>().Select(m => m.Value));
                        long.TryParse(string.Join(string.Empty, Regex.Matches(d, @"\d+").OfType<Match>().Select(m => m.Value)), out result1);
                        long.TryParse(return_value, out result2);

                        if (result1 > result2)
                            isPassed = true;

                        break;

                    case "MAXURL":
                        // Passes for any positive value; when no "Value : n" text is present,
                        // result1 stays 0 and the control fails.
                        d = string.Join(string.Empty, Regex.Matches(control_result_value, @"\bValue\s*:\s*(\d+)\b").OfType<Match>().Select(m => m.Value));
                        long.TryParse(string.Join(string.Empty, Regex.Matches(d, @"\d+").OfType<Match>().Select(m => m.Value)), out result1);

                        if (result1 > 0)
                            isPassed = true;

                        break;

                    case "MAXQUERYSTRING":
                        // Same extraction as MAXURL: any positive value passes, and a missing
                        // value leaves 0 and fails.
                        d = string.Join(string.Empty, Regex.Matches(control_result_value, @"\bValue\s*:\s*(\d+)\b").OfType<Match>().Select(m => m.Value));
                        long.TryParse(string.Join(string.Empty, Regex.Matches(d, @"\d+").OfType<Match>().Select(m => m.Value)), out result1);

                        if (result1 > 0)
                            isPassed = true;

                        break;

                    default:
                        switch (matching_type)
                        {
                            case "Contains":
                                // Both sides are lower-cased, so matching is case-insensitive.
                                // With '|' any part found passes, and with '&' all parts must be
                                // found; "ssl|tls" against "SslFlags : Ssl" passes.
                                isPassed = splittedOrSign != null
                                    ? splittedOrSign.Any(v => control_result_value.ToLower().Contains(v.ToLower()))
                                    : splittedAndSign.All(v => control_result_value.ToLower().Contains(v.ToLower()));
                                break;

                            case "Not Contains":
                                // With '|' the output must contain none of the parts; with '&' it
                                // passes when at least one part is missing.
                                isPassed = splittedOrSign != null
                                    ? splittedOrSign.All(v => !control_result_value.ToLower().Contains(v.ToLower()))
                                    : splittedAndSign.Any(v => !control_result_value.ToLower().Contains(v.ToLower()));

                                break;

                            case "Equals":
                                // Compares the whole trimmed output; "true|1" passes for output
                                // "True". With '&' every part must equal the output.
                                isPassed = splittedOrSign != null
                                    ? splittedOrSign.Any(v => control_result_value.ToLower().Equals(v.ToLower()))
                                    : splittedAndSign.All(v => control_result_value.ToLower().Equals(v.ToLower()));

                                break;

                            case "Not Equals":
                                // With '|' the output must differ from every part; with '&' a
                                // single differing part is enough.
                                isPassed = splittedOrSign != null
                                    ? splittedOrSign.All(v => !control_result_value.ToLower().Equals(v.ToLower()))
                                    : splittedAndSign.Any(v => !control_result_value.ToLower().Equals(v.ToLower()));
                                break;

                            // An unrecognised matching type leaves the result false.
                            default:
                                break;
                        }
                        break;
                }


            }
            catch (Exception ex)
            {
                isPassed = false;
                logger.AddException(ex);
                logger.Add($"IISAnalyzeControlResult: error: {ex.Message}" + (ex.InnerException != null ? $"\n\tinner message: {ex.InnerException.Message}" : "") + $"\n\tstack trace: {ex.StackTrace}");
            }

            return isPassed;
        }



        //----------------------------------------------------------
        // Function: RunPowershellCommand
        //----------------------------------------------------------
        private JObject RunPowershellCommand(bool usePowershell, string command, string filter_property = null, bool skip_filter = false)
        {
            // Returns a JObject holding "error" with the failure text, or "result" with the output
            // text, or no key at all when the command succeeded without output or no object
            // carried the filter property.
            JObject outputJO = new JObject();

            try
            {
                if (StringChecks.IsEmpty(command))
                {
                    logger.Add("script is null or empty!");

                    outputJO.Add("error", "script is null or empty!");

                    return outputJO;
                }

                logger.Add("script to run: \"" + command + "\"");


                using PowerShell powerShell = PowerShell.Create(RunspaceMode.NewRunspace);

                if (usePowershell)
                {
                    // Out-String renders the objects as text the way the console shows them,
                    // producing the "Value : n" and XML text that CheckSecControlResult searches.
                    if (skip_filter)
                        command += " | Out-String";     //filter_property is stating the command out put property that will be taken, considering only one property will be stated.
                                                        // If skip_filter=true, results will include everything

                    powerShell.AddScript(command);
                }
                else
                {
                    // cmd.exe receives "/c" and the whole command as a single argument;
                    // skip_filter has no effect on this path.
                    powerShell.AddCommand("cmd.exe").AddArgument("/c").AddArgument(command);
                }

                var results = powerShell.Invoke().ToList();
                string error = null;

                // HadErrors takes precedence over any results, so output that came with a
                // non-terminating error is reported only as an error; the messages are joined with
                // newlines.
                if (powerShell.HadErrors)
                {
                    logger.Add($"script executed with errors.");

                    var errors = powerShell.Streams.Error.ToList();
                    foreach (var err in errors)
                    {
                        logger.AddException(err.Exception);
                        logger.Add($"RunPowershellCommand: error: {err.Exception.Message}" + (err.Exception.InnerException != null ? $"\n\tinner message: {err.Exception.InnerException.Message}" : "") + $"\n\tstack trace: {err.Exception.StackTrace}");
                        error += err.Exception.Message + "\n";

                    }

                    outputJO.Add("error", error);
                }
                else if (results.Count > 0)
                {
                    logger.Add($"script executed successfuly.");

                    // Without a filter property, the string forms of all returned objects are
                    // concatenated and trimmed.
                    if (StringChecks.IsEmpty(filter_property))
                    {
                        StringBuilder webSL = new StringBuilder();
                        foreach (var psObject in results)
                        {
                            webSL.Append(psObject.ToString());
                        }

                        outputJO.Add("result", webSL.ToString().Trim());
                    }
                    else
                    {
                        // With a filter property, only the first non-empty value of that property
                        // is kept; if no object has one, no "result" key is added.
                        foreach (var psObject in results)
                        {
                            string value = PowerShellPropertyReader.GetValueFromProperty(psObject, filter_property);
                            if (!StringChecks.IsEmpty(value))
                            {
                                outputJO.Add("result", value);
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A thrown exception becomes the "error" key, so callers handle it the same way as
                // script errors.
                outputJO.Add("error", ex.Message);

                logger.AddException(ex);
                logger.Add($"RunPowershellCommand: error: {ex.Message}" + (ex.InnerException != null ? $"\n\tinner message: {ex.InnerException.Message}" : "") + $"\n\tstack trace: {ex.StackTrace}");
            }

            return outputJO;
        }
        //----------------------------------------------------------
        // Function: SendData
        //----------------------------------------------------------
        private async Task SendData(JObject jo, JArray j_entries, bool agent)
        {
            // Sending and saving are separate try blocks: a skipped or failed send doesn't prevent
            // the file from being written.
            try
            {
                string results_url = jo["results_url"]?.ToString();

                if (!StringChecks.IsEmpty(results_url))
                {
                    if (j_entries.Count > 0)
                    {
                        logger.Add("sending data");

                        // The agent format adds a cmd name, and the other format adds
                        // broker_callback_url instead; both carry the same entries and host
                        // identity.
                        if (agent)
                        {
                            JObject data_source_GET = new JObject();
                            data_source_GET.Add("cmd", "send_security_control_assesment_data");
                            data_source_GET.Add("entries", j_entries);
                            data_source_GET.Add("host", jo["host"]);
                            data_source_GET.Add("hostname", jo["hostname"]?.ToString() ?? System.Environment.MachineName);
                            data_source_GET.Add("device_guid", jo["device_guid"]);

                            // Success is logged only when POST returns a non-null value.
                            if (await ForensicsCollector.APIClient.POST(results_url, data_source_GET) != null)
                                logger.Add($"data was sent including entries: {j_entries.Count}");
                        }
                        else
                        {
                            JObject data_source_POST = new JObject();
                            data_source_POST.Add("entries", j_entries);
                            data_source_POST.Add("host", jo["host"]);
                            data_source_POST.Add("hostname", jo["hostname"]?.ToString() ?? System.Environment.MachineName);
                            data_source_POST.Add("device_guid", jo["device_guid"]);
                            data_source_POST.Add("broker_callback_url", jo["broker_callback_url"]);

                            if (await ForensicsCollector.APIClient.POST(results_url, data_source_POST) != null)
                                logger.Add($"data was sent including entries: {j_entries.Count}");
                        }
                    }
                    else
                    {
                        logger.Add("nothing to send. entries count: 0");
                    }
                }
                else
                {
                    logger.Add("setting results_url not found. data sending skipped");
                }
            }
            catch (Exception ex)
            {
                logger.AddException(ex);
                logger.Add($"SendData: error: {ex.Message}" + (ex.InnerException != null ? $"\n\tinner message: {ex.InnerException.Message}" : "") + $"\n\tstack trace: {ex.StackTrace}");
            }

            //saving
            try
            {
                string results_path = jo["results_path"]?.ToString();

                // Saving runs whenever a path is set, even with zero entries.
                if (!StringChecks.IsEmpty(results_path))
                {
                    logger.Add("saving entries...");

                    try
                    {
                        FileInfo file = new FileInfo(results_path);
                        // Creates the parent folder if it is missing; WriteAllText then replaces
                        // any earlier file at the same path.
                        file.Directory.Create();


                        JObject obj = new JObject();
                        obj.Add("entries", j_entries);
                        obj.Add("host", jo["host"]);
                        obj.Add("hostname", jo["hostname"]?.ToString() ?? System.Environment.MachineName);
                        obj.Add("device_guid", jo["device_guid"]);

                        System.IO.File.WriteAllText(results_path, obj.ToString(Newtonsoft.Json.Formatting.Indented));

                        logger.Add($"data saved including entries: {j_entries.Count}");
                    }
                    catch (Exception ex)
                    {
                        logger.AddException(ex);
                        logger.Add($"SendData: error while saving results: {ex.Message}" + (ex.InnerException != null ? $"\n\tinner message: {ex.InnerException.Message}" : "") + $"\n\tstack trace: {ex.StackTrace}");
                    }
                }
                else
                {
                    logger.Add("setting results_path not found. data saving skipped");
                }
            }
            catch (Exception ex)
            {
                logger.AddException(ex);
                logger.Add($"SendData: error while saving results: {ex.Message}" + (ex.InnerException != null ? $"\n\tinner message: {ex.InnerException.Message}" : "") + $"\n\tstack trace: {ex.StackTrace}");
            }
        }

        private void BackupAllConfigFiles()
        {
            try
            {
                // Backups go to a fixed folder under %programdata%, which is created on first use.
                var backupDirectory = Path.Combine(Environment.ExpandEnvironmentVariables("%programdata%"), "forensics", "tools", "settings", "IIS_Config_Backup");

                if (!Directory.Exists(backupDirectory))
                {
                    Directory.CreateDirectory(backupDirectory);
                }

                // The three IIS server configs from inetsrv\config under the system folder, plus
                // machine.config from the running runtime's Config folder.
                var files = new List<string>
                {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),"inetsrv","config","administration.config"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),"inetsrv","config","applicationHost.config"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),"inetsrv","config","redirection.config"),
                Path.Combine(System.Runtime.InteropServices.RuntimeEnvironment.GetRuntimeDirectory(),"Config","machine.config")
                };

                foreach (var site in websites)
                {
                    // Physical paths may contain variables such as %SystemDrive%, which are
                    // expanded before web.config is appended.
                    files.Add(Path.Combine(Environment.ExpandEnvironmentVariables(site["physicalPath"]?.ToString()), "web.config"));
                }

                foreach (var file in files)
                {
                    // Files that don't exist are skipped without logging.
                    if (File.Exists(file))
                    {
                        BackupConfigFile(file, backupDirectory);
                    }
                }

            }
            catch (Exception ex)
            {
                logger.AddException(ex);
                logger.Add($"BackupAllConfigFiles: error: {ex.Message}" + (ex.InnerException != null ? $"\n\tinner message: {ex.InnerException.Message}" : "") + $"\n\tstack trace: {ex.StackTrace}");
            }
        }

        private void BackupConfigFile(string path, string backupFolderPath)
        {
            try
            {
                // For applicationHost.config the search pattern is "applicationHost_*.backup", and
                // the new copy is named applicationHost_ followed by a ddMMyyyy_HHmm timestamp.
                var backupFileName = Path.GetFileNameWithoutExtension(path) + "_*.backup";
                var backupFileNamee = Path.GetFileNameWithoutExtension(path) + "_" + DateTime.Now.ToString("ddMMyyyy_HHmm") + ".backup";
                var backupFilePath = Path.Combine(backupFolderPath, backupFileNamee);
                if (Path.GetFileName(path).Equals("web.config"))
                {
                    // A web.config is prefixed with its parent folder's name, so a site under
                    // ...\wwwroot uses "wwwroot_web_*.backup" and web.config files from
                    // differently named folders stay apart.
                    backupFileName = Directory.GetParent(path).Name + "_" + Path.GetFileNameWithoutExtension(path) + "_*.backup";
                    backupFileNamee = Directory.GetParent(path).Name + "_" + Path.GetFileNameWithoutExtension(path) + "_" + DateTime.Now.ToString("ddMMyyyy_HHmm") + ".backup";
                    backupFilePath = Path.Combine(backupFolderPath, backupFileNamee);
                }

                // The current file's hash is compared with every earlier backup that matches the
                // pattern; an identical hash means nothing has changed, so no new copy is made.
                var content = FileHashing.ComputeFileHash(path);

                foreach (var item in Directory.GetFiles(backupFolderPath, backupFileName))
                {
                    var a = FileHashing.ComputeFileHash(item);

                    if (content == a)
                    {
                        return;
                    }
                }

                // Overwriting is allowed, so a second changed copy taken within the same minute
                // replaces the first.
                File.Copy(path, backupFilePath, true);
            }
            catch (Exception ex)
            {
                logger.AddException(ex);
                logger.Add($"BackupConfigFile: error: {ex.Message}" + (ex.InnerException != null ? $"\n\tinner message: {ex.InnerException.Message}" : "") + $"\n\tstack trace: {ex.StackTrace}");
            }
        }
    }
}
