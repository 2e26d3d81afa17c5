/*
 * Runs the THOR scanner on this machine, turns its JSON-lines output into normalized finding
 * records and posts them in batches to a results URL, keeping unsent ones on disk for the next
 * run. RunAsync takes one job config. It validates the settings, deploys the scanner and its
 * license when not driven by the agent, and builds the command line from the policy. It then
 * starts the scanner or attaches to one already running, waits, and parses, filters and
 * deduplicates the output. SendEntriesAsync is called twice: first to retry entries left in
 * failed_entries.json by an earlier run, then for this run's findings. Both methods share the
 * logger, the output folder path and the agent flag through fields, so RunAsync sets them before
 * any send, and a named mutex keeps two runs on one machine from overlapping.
 */
namespace ThorCollection {
    using EndPointDataCollector.Helpers;
    using ForensicsCollector.Helpers;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.IO.Compression;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// The fields hold the state of one run, so overlapping calls on one instance would overwrite
    /// each other's logger, output folder and agent flag.
    /// </summary>
    internal class ThorCollectorJob : CollectorBase
    {
        /// <summary>
        /// Log of the current run, set first in RunAsync and also written by SendEntriesAsync,
        /// which therefore can only run after RunAsync has assigned it.
        /// </summary>
        private EndPointDataCollector.Log logger;
        /// <summary>
        /// Output folder of the current scan. SendEntriesAsync puts failed_entries.json in its
        /// parent directory, so it must hold a path (not necessarily an existing folder) before the
        /// retry send. RunAsync later replaces it with the folder of an already running scanner
        /// when one is found.
        /// </summary>
        private string temp_output_folder = null;
        /// <summary>
        /// True only when the config's from_agent reads "true" after lowercasing and trimming, so "
        /// True " counts. It selects the agent layout: paths come from the config, there is no
        /// download or license write, sigcheck enrichment is possible, and payloads carry a cmd
        /// field instead of broker_callback_url.
        /// </summary>
        private bool from_agent = false;

        /// <summary>
        /// Hands the config and the log obtained from JobLog(config) to RunAsync and returns its
        /// task unchanged.
        /// </summary>
        public override Task<object> VjkYVBqIJs(JObject config, string configPath) => RunAsync(config, JobLog(config));

        /// <summary>
        /// Returns a boxed bool: false from every early exit (lock held, missing setting,
        /// executable, policy or results file, unparsable running command line), otherwise the
        /// value set at the start of the work. Most other failures are only logged, and the run
        /// continues with the next step.
        /// </summary>
        public async Task<object> RunAsync(JObject jo, EndPointDataCollector.Log logger) {
            this.logger = logger;
            this.logger.Add("thorcollector started");


            // LogSession is begun with this run's log; its End call sits at the end of the outer
            // try block.
            ForensicsHelpers.LogSession.Begin(this.logger);

            var isFinished = false;

            var mutexId = "forensics_thor_analysis";
            // The HeldMutex named "forensics_thor_analysis" serializes runs; the finally block
            // disposes it on every exit path, including the early returns below.
            var mutex = new HeldMutex(mutexId);
            try {
                // When WaitOne(1000, false) reports failure, another run holds the name, and this
                // one gives up with false instead of queuing behind it.
                if (!mutex.WaitOne(1000, false)) {
                    this.logger.Add("canceled. another instance of thorcollector running.");
                    return false;
                }

                this.from_agent = jo["from_agent"]?.ToString()?.ToLower()?.Trim() == "true";

                // Allow-list for the module filter applied to parsed findings. An entry whose
                // module field is not one of these exact, case-sensitive names is dropped,
                // whichever modules the scanner actually ran.
                var selected_modules = new List<string>();
                selected_modules.Add("WMIStartup");
                selected_modules.Add("ScheduledTasks");
                selected_modules.Add("SHIMCache");
                selected_modules.Add("Rootkit");
                selected_modules.Add("RegistryChecks");
                selected_modules.Add("NetworkShares");
                selected_modules.Add("NetworkSessions");
                selected_modules.Add("Mutex");
                selected_modules.Add("MFT");
                selected_modules.Add("LSASessions");
                selected_modules.Add("HotfixCheck");
                selected_modules.Add("Eventlog");
                selected_modules.Add("DNSCache");
                selected_modules.Add("AtJobs");
                selected_modules.Add("Users");
                selected_modules.Add("ServiceCheck");
                selected_modules.Add("UserDir");
                selected_modules.Add("ProcessCheck");
                selected_modules.Add("ProcessConnections");
                selected_modules.Add("OpenFiles");
                selected_modules.Add("LoggedIn");
                selected_modules.Add("Hosts");
                selected_modules.Add("Firewall");
                selected_modules.Add("Filescan");
                selected_modules.Add("EnvCheck");
                selected_modules.Add("Dropzone");
                selected_modules.Add("DeepDive");
                selected_modules.Add("Autoruns");

                // Maps a finding's textual level to a number compared with min_collection_level. A
                // level missing from this map makes the lookup throw, so that finding is logged
                // with its raw data and skipped.
                var severityMap = new Dictionary<string, int>();

                severityMap.Add("Info", 1);
                severityMap.Add("Notice", 2);
                severityMap.Add("Warning", 3);
                severityMap.Add("Alert", 4);

                // Set before any work is done, so a run that gets past all early returns reports
                // true even when later steps only logged exceptions.
                isFinished = await Task.FromResult(true);


                try {
                    // Hashes of findings already queued in this run; a later finding with the same
                    // hash is dropped.
                    var parsed_entries = new List<string>();

                    var thor_type = jo["thor_type"]?.ToString();
                    var app_folder = jo["app_folder"]?.ToString();
                    // Outside agent mode both app_folder and thor_type are required, but thor_type
                    // is only checked for presence. app_folder may contain environment variables
                    // such as %programdata%.
                    if (!from_agent) {
                        if (TextValidator.IsEmpty(app_folder)) {
                            this.logger.Add("cannot find app_folder setting");
                            this.logger.Add("finished");
                            return false;
                        }

                        if (TextValidator.IsEmpty(thor_type)) {
                            this.logger.Add("cannot find thor_type setting");
                            this.logger.Add("finished");
                            return false;
                        }

                        app_folder = Environment.ExpandEnvironmentVariables(app_folder);
                    }

                    var thor_file_url = jo["thor_file_url"]?.ToString();
                    // The download URL is needed only when this collector deploys the executable
                    // itself, so agent mode skips the check.
                    if (!from_agent && TextValidator.IsEmpty(thor_file_url)) {
                        this.logger.Add("cannot find thor_file_url setting");
                        this.logger.Add("finished");
                        return false;
                    }


                    var thor_path = (string)null;
                    var thor_folder_path = (string)null;


                    // Non-agent layout: the scanner lives at app_folder\thor\thor64-lite.exe, and
                    // the folder is created up front so the download, license and config writes
                    // have a target. Agent layout: the given exe path is used and its directory
                    // becomes the scanner folder.
                    if (!from_agent) {
                        thor_folder_path = Path.Combine(app_folder, "thor");
                        var thor_folder = new DirectoryInfo(thor_folder_path);
                        thor_folder.Create();
                        thor_path = Path.Combine(thor_folder_path, "thor64-lite.exe");
                    }
                    else {
                        // Agent mode must name the executable, and environment variables in that
                        // path are expanded.
                        if (TextValidator.IsEmpty(jo["thor_exe_path"]?.ToString())) {
                            this.logger.Add("cannot find thor_exe_path setting");
                            this.logger.Add("finished");
                            return false;
                        }

                        thor_path = Environment.ExpandEnvironmentVariables(jo["thor_exe_path"].ToString());
                        // FileInfo only parses the path here; a missing file is caught later by
                        // the File.Exists check.
                        thor_folder_path = new FileInfo(thor_path).Directory.FullName;
                    }

                    if (TextValidator.IsEmpty(thor_path)) {
                        this.logger.Add("cannot find thor exe path");
                        this.logger.Add("finished");
                        return false;
                    }

                    thor_path = Environment.ExpandEnvironmentVariables(thor_path);


                    // Only agent mode can supply a sigcheck path. In the other mode this stays
                    // null, the "cannot find" line is logged, and signature fields are never
                    // added; a missing sigcheck is not fatal.
                    var sigcheck_exe_path = (string)null;
                    if (from_agent) {
                        var tmp_sigcheck_exe_path = jo["sigcheck_exe_path"]?.ToString();
                        sigcheck_exe_path = tmp_sigcheck_exe_path;
                    }
                    if (TextValidator.IsEmpty(sigcheck_exe_path)) {
                        this.logger.Add("cannot find sigcheck exe path");
                    }
                    else {
                        sigcheck_exe_path = Environment.ExpandEnvironmentVariables(sigcheck_exe_path);
                    }



                    // Deployment runs only when the executable is absent. The server answers with
                    // the archive as Base64 text, which is written to
                    // %programdata%\forensics\temp\thor.zip, extracted into the scanner folder and
                    // then removed. Any failure is only logged; the File.Exists check further down
                    // decides whether the run goes on.
                    if (!from_agent && !File.Exists(thor_path)) {
                        try {
                            this.logger.Add("thor was not detected");
                            this.logger.Add("starting thor deployment");
                            this.logger.Add("downloading thor content");


                            var apiBody = new JObject();
                            // The config's download_url travels as the request body, and
                            // thor_file_url is the endpoint it is posted to.
                            apiBody.Add("download_url", jo["download_url"]);

                            var thor_content_base64 = await ForensicsCollector.APIClient.POSTDownloadFile(thor_file_url, apiBody);

                            if (!TextValidator.IsEmpty(thor_content_base64)) {

                                var download_path = Path.Combine(Environment.ExpandEnvironmentVariables("%programdata%"), "forensics", "temp", "thor.zip");
                                new FileInfo(download_path).Directory.Create();


                                // Malformed Base64 makes Convert.FromBase64String throw
                                // FormatException, which lands in the deployment catch below.
                                var fileBytes = Convert.FromBase64String(thor_content_base64);

                                this.logger.Add(string.Format("downloaded {0} bytes", fileBytes.Length));


                                File.WriteAllBytes(download_path, fileBytes);
                                this.logger.Add(string.Concat("extracting files to ", thor_folder_path));


                                ZipFile.ExtractToDirectory(download_path, thor_folder_path);
                                this.logger.Add("files extracted");

                                // A failed delete of the archive is logged on its own so it does
                                // not count as a failed deployment.
                                try {
                                    this.logger.Add("removing temp file");
                                    File.Delete(download_path);
                                    this.logger.Add("temp file removed");
                                }
                                catch (Exception ex) {
                                    this.logger.AddException(ex);
                                    this.logger.Add("error: " + ex.Message + (ex.InnerException == null ? "" : "\n\tinner message: " + ex.InnerException.Message) + "\n\tstack trace: " + ex.StackTrace);
                                }

                            }
                            else {
                                this.logger.Add("failed to download thor content");
                            }


                            // The deployment outcome is logged by file presence alone, whatever
                            // happened above.
                            if (File.Exists(thor_path)) {
                                this.logger.Add("thor deployment completed");
                            }
                            else {
                                this.logger.Add("thor deployment failed");
                            }

                        }
                        catch (Exception ex) {
                            this.logger.AddException(ex);
                            this.logger.Add("error: " + ex.Message + (ex.InnerException == null ? "" : "\n\tinner message: " + ex.InnerException.Message) + "\n\tstack trace: " + ex.StackTrace);
                        }


                    }

                    // Single gate for both modes: nothing below runs unless the executable exists
                    // on disk.
                    if (!File.Exists(thor_path)) {
                        this.logger.Add("cannot find thor executable at " + thor_path);
                        this.logger.Add("finished");
                        return false;
                    }


                    // License handling happens only outside agent mode. The license object needs
                    // both a filename and a content value, and the content is Base64 text.
                    if (!from_agent) {
                        var license = (JObject)jo["license"];
                        if (license == null) {
                            this.logger.Add("cannot find thor license");
                            this.logger.Add("finished");
                            return false;
                        }

                        if (TextValidator.IsEmpty(license["filename"]?.ToString())) {
                            this.logger.Add("cannot find thor license filename");
                            this.logger.Add("finished");
                            return false;
                        }

                        if (TextValidator.IsEmpty(license["content"]?.ToString())) {
                            this.logger.Add("cannot find thor license content");
                            this.logger.Add("finished");
                            return false;
                        }

                        try {
                            var thor_folder = new DirectoryInfo(thor_folder_path);
                            // All existing *.lic files are removed before the new one is written,
                            // so only the license from this config remains. A failed delete is
                            // logged and the write is still attempted.
                            foreach (FileInfo file in thor_folder.GetFiles("*.lic").ToList())
                            {
                                file.Delete();
                            }
                        }
                        catch (Exception ex) {
                            this.logger.AddException(ex);
                            this.logger.Add("error: " + ex.Message + (ex.InnerException == null ? "" : "\n\tinner message: " + ex.InnerException.Message) + "\n\tstack trace: " + ex.StackTrace);
                        }

                        try {


                            var bytes = Convert.FromBase64String(license["content"].ToString());
                            // The folder path is normalized to end in exactly one separator before
                            // the prefix test, so a sibling such as C:\app\thor2 cannot pass as
                            // inside C:\app\thor. Example: base C:\app\thor\ with filename
                            // thor.lic resolves to C:\app\thor\thor.lic and is written. With
                            // filename ..\x.lic it resolves to C:\app\x.lic, fails the test and is
                            // only logged.
                            var license_base = Path.GetFullPath(thor_folder_path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                            var license_path = Path.GetFullPath(Path.Combine(license_base, license["filename"].ToString()));
                            if (!license_path.StartsWith(license_base, StringComparison.OrdinalIgnoreCase)) {
                                this.logger.Add("thor license filename does not stay inside the thor folder: \"" + license["filename"].ToString() + "\"");
                            }
                            else {
                                File.WriteAllBytes(license_path, bytes);
                            }

                        }
                        catch (Exception ex) {
                            this.logger.AddException(ex);
                            this.logger.Add("error: " + ex.Message + (ex.InnerException == null ? "" : "\n\tinner message: " + ex.InnerException.Message) + "\n\tstack trace: " + ex.StackTrace);
                        }
                    }






                    var tmp_dir = Path.Combine(Environment.ExpandEnvironmentVariables("%programdata%"), "forensics", "temp");


                    // Folder name for this scan: the GUID's hex digits, lowercased with dashes
                    // removed and cut to the first 16 characters.
                    var temp_output_folder_name = Guid.NewGuid().ToString().ToLower().Replace("-", "").Substring(0, 16);

                    var temp_output_root_folder = (string) null;

                    // Non-agent output lives under the scanner folder and agent output under
                    // %programdata%\forensics\temp\thor\output. The root holds one subfolder per
                    // scan plus failed_entries.json.
                    if (!from_agent) {
                        this.temp_output_folder = Path.Combine(thor_folder_path, "output", temp_output_folder_name);

                        temp_output_root_folder = Path.Combine(thor_folder_path, "output");
                    }
                    else {
                        this.temp_output_folder = Path.Combine(tmp_dir, "thor", "output", temp_output_folder_name);

                        temp_output_root_folder = Path.Combine(tmp_dir, "thor", "output");
                    }


                    this.logger.Add("temp_output_folder: \"" + this.temp_output_folder + "\"");





                    // The retry of earlier failures runs before this scan and after
                    // temp_output_folder is assigned, because SendEntriesAsync derives the file
                    // location from that field. The file is deleted when it held no entries or the
                    // resend succeeded. On partial failure, SendEntriesAsync has already
                    // overwritten it with the entries that failed again.
                    var failedEntriesFilePath = Path.Combine(temp_output_root_folder, "failed_entries.json");
                    if (File.Exists(failedEntriesFilePath)) {
                        try {
                            var failedEntriesFileContent = File.ReadAllText(failedEntriesFilePath);

                            var failedEntries = JsonConvert.DeserializeObject<List<JObject>>(failedEntriesFileContent);

                            this.logger.Add(String.Format("found {0} failed items from previous run and sending them again...", failedEntries.Count));

                            bool isFailedSucceed = false;
                            if (failedEntries.Count > 0) {
                                // Passing true marks these as retried entries: they are not merged
                                // with the file's old content again and are not written to
                                // results_path.
                                isFailedSucceed = (bool)await this.SendEntriesAsync(jo, failedEntries, true);
                            }

                            if ((failedEntries.Count == 0) | isFailedSucceed) {
                                File.Delete(failedEntriesFilePath);
                            }


                            failedEntries = null;
                        }
                        catch (Exception ex) {
                            this.logger.AddException(ex);
                            this.logger.Add("error: " + ex.Message + (ex.InnerException == null ? "" : "\n\tinner message: " + ex.InnerException.Message) + "\n\tstack trace: " + ex.StackTrace);
                        }
                    }



                    var possible_thor_dir = (string)null;

                    // check locked csv files
                    try {
                        // Looks for a scan that is still writing. In each older output folder
                        // every CSV file is deleted, and the first file that cannot be deleted
                        // marks its folder as possible_thor_dir and ends the search. This run's
                        // folder does not exist yet, so it is never examined. On a first run the
                        // root may be missing, and GetDirectories then throws, which only logs.
                        var old_dirs = Directory.GetDirectories(temp_output_root_folder);

                        foreach (var old_dir in old_dirs)
                        {
                            var csv_files = Directory.GetFiles(old_dir, "*.csv");
                            foreach (var csv_file in csv_files)
                            {
                                try {
                                    File.Delete(csv_file);
                                }
                                catch {
                                    this.logger.Add("csv file could not be deleted. probably it is in use by thor: \"" + csv_file + "\"");
                                    possible_thor_dir = old_dir;
                                    break;
                                }
                            }

                            if (possible_thor_dir != null) {
                                this.logger.Add("possible_thor_dir: " + possible_thor_dir);
                                break;
                            }
                        }
                    }
                    catch (Exception ex) {
                        this.logger.AddException(ex);
                        this.logger.Add("error: " + ex.Message + (ex.InnerException == null ? "" : "\n\tinner message: " + ex.InnerException.Message) + "\n\tstack trace: " + ex.StackTrace);
                    }






                    // The folder must exist before custom_configuration.yml is written into it
                    // further down. A failure here is only logged, which leaves that write and the
                    // scan output to fail on their own.
                    try {
                        // create temp output folder
                        new DirectoryInfo(temp_output_folder).Create();
                    }
                    catch (Exception ex) {
                        this.logger.AddException(ex);
                        this.logger.Add("error: " + ex.Message + (ex.InnerException == null ? "" : "\n\tinner message: " + ex.InnerException.Message) + "\n\tstack trace: " + ex.StackTrace);
                    }




                    // Every command line, custom or built, gets this -e argument naming the scan
                    // folder. When attaching to a running scanner, the same flag is parsed back
                    // out of its command line.
                    var output_param = " -e \"" + this.temp_output_folder + "\"";
                    var thor_args = (string)null;
                    // The policy block is required. Without it the run stops here, after the
                    // deployment, license and retry steps have already taken place.
                    var policy_config = (JObject) jo["policy"]?["config"];

                    if (policy_config == null) {
                        this.logger.Add("cannot find thor policy config");
                        this.logger.Add("finished");
                        return false;
                    }

                    var thor_args_custom_cmd_enabled = false;
                    // A non-empty custom_command replaces all the option building below. It is
                    // used as written, gets --jsonfile appended unless the text already contains
                    // it in any letter case, and always gets the -e output argument. Example:
                    // "--quick" becomes --quick --jsonfile -e "<folder>".
                    if (!TextValidator.IsEmpty(policy_config["custom_command"]?.ToString())) {
                        thor_args_custom_cmd_enabled = true;
                        thor_args = policy_config?["custom_command"]?.ToString();
                        if (!thor_args.ToLower().Contains("--jsonfile")) {
                            thor_args += " --jsonfile";
                        }
                        thor_args += output_param;
                    }
                    else {
                        var selected_modules_param = "";

                        // run_selected_modules must be a non-empty JSON array. HasValues is false
                        // for a plain value or an empty array, and a non-array container fails the
                        // cast, which is swallowed, so no modules are passed.
                        var modules_arr = (JArray) null;
                        var jtok_modules_arr = policy_config["run_selected_modules"];
                        if (jtok_modules_arr != null && jtok_modules_arr.HasValues) {
                            try {
                                modules_arr = (JArray)jtok_modules_arr;
                            }
                            catch { }
                        }

                        // Each non-empty item becomes " -a name" without quotes. At most 50 are
                        // taken, and only added items count, so empty items do not use up the
                        // limit.
                        if (modules_arr != null && modules_arr.Count > 0) {
                            var added_module_count = 0;
                            foreach (var module_obj in modules_arr)
                            {
                                var this_module = module_obj?.ToString();
                                if (!TextValidator.IsEmpty(this_module)) {
                                    selected_modules_param += " -a " + this_module;
                                    added_module_count++;
                                }

                                if (added_module_count >= 50) {
                                    break;
                                }
                            }
                        }



                        // support options
                        var quick_mode_param = "";
                        // Each flag below is set only when its value reads "true" after
                        // lowercasing and trimming. Anything else, including a missing key, leaves
                        // the option out.
                        if (policy_config["quick_mode_enabled"]?.ToString()?.ToLower()?.Trim() == "true")
                        {
                            quick_mode_param = " --quick";
                        }

                        var get_shim_cache_param = "";
                        if (policy_config["get_shim_cache_enabled"]?.ToString()?.ToLower()?.Trim() == "true")
                        {
                            get_shim_cache_param = " --printshim";
                        }

                        var all_drives_param = "";
                        if (policy_config["scan_all_drives_enabled"]?.ToString()?.ToLower()?.Trim() == "true")
                        {
                            // Scanning all drives lists each top-level directory of C:\ as its own
                            // quoted --path and then adds --allhds. An exception from this listing
                            // leaves the inner block for its outer catch, so no scan is started.
                            var paths = Directory.GetDirectories(@"C:\");
                            foreach (var path in paths)
                            {
                                all_drives_param += " --path \"" + path + "\"";
                            }

                            all_drives_param += " --allhds";
                        }

                        var soft_mode_param = "";
                        if (policy_config["soft_mode_enabled"]?.ToString()?.ToLower()?.Trim() == "true")
                        {
                            soft_mode_param = " --soft";
                        }

                        var low_disk_priority_param = "";
                        if (policy_config["low_disk_priority_enabled"]?.ToString()?.ToLower()?.Trim() == "true")
                        {
                            low_disk_priority_param = " --lowioprio";
                        }

                        var low_priority_param = "";
                        if (policy_config["low_priority_enabled"]?.ToString()?.ToLower()?.Trim() == "true")
                        {
                            low_priority_param = " --lowprio";
                        }

                        var very_low_priority_param = "";
                        if (policy_config["very_low_priority_enabled"]?.ToString()?.ToLower()?.Trim() == "true")
                        {
                            very_low_priority_param = " --verylowprio";
                        }

                        var only_scan_diff_param = "";
                        if (policy_config["only_scan_diff_enabled"]?.ToString()?.ToLower()?.Trim() == "true")
                        {
                            only_scan_diff_param = " --diff";
                        }

                        var full_registry_param = "";
                        if (policy_config["full_registry_enabled"]?.ToString()?.ToLower()?.Trim() == "true")
                        {
                            full_registry_param = " --full-registry";
                        }

                        var full_process_integrity_param = "";
                        if (policy_config["full_process_integrity_enabled"]?.ToString()?.ToLower()?.Trim() == "true")
                        {
                            full_process_integrity_param = " --full-proc-integrity";
                        }

                        var asgard_hostname_param = "";
                        // The hostname and both token values are wrapped in double quotes as
                        // given. They are masked only in the logged copy of the arguments, not in
                        // the arguments passed to the process.
                        if (!TextValidator.IsEmpty(policy_config["asgard_hostname"]?.ToString()))
                        {
                            asgard_hostname_param = " --asgard \"" + policy_config["asgard_hostname"]?.ToString() + "\"";
                        }

                        var asgard_token_param = "";
                        if (!TextValidator.IsEmpty(policy_config["asgard_token"]?.ToString()))
                        {
                            asgard_token_param = " --asgard-token \"" + policy_config["asgard_token"]?.ToString() + "\"";
                        }

                        var portal_token_param = "";
                        if (!TextValidator.IsEmpty(policy_config["portal_token"]?.ToString()))
                        {
                            portal_token_param = " --portal-key \"" + policy_config["portal_token"]?.ToString() + "\"";
                        }

                        var additional_paths_param = "";

                        // Same rules as the module list: a non-empty array, at most 50 non-empty
                        // entries, each added as -p "path".
                        var path_arr = (JArray) null;
                        var jtok_path_arr = policy_config["scan_additional_paths"];
                        if (jtok_path_arr != null && jtok_path_arr.HasValues) {
                            try {
                                path_arr = (JArray)jtok_path_arr;
                            }
                            catch { }
                        }

                        if (path_arr != null && path_arr.Count > 0) {
                            var added_path_count = 0;
                            foreach (var path_obj in path_arr)
                            {
                                var this_path = path_obj?.ToString();
                                if (!TextValidator.IsEmpty(this_path)) {
                                    additional_paths_param += " -p \"" + this_path + "\"";
                                    added_path_count++;
                                }

                                if (added_path_count >= 50) {
                                    break;
                                }
                            }
                        }

                        // Every built command line starts with the fixed prefix "-c 15" and always
                        // carries --jsonfile --nohtml. Options left empty still add their
                        // separating spaces, so the string may contain runs of blanks. Example:
                        // with only quick mode on, --quick sits between --nohtml and the -e folder
                        // argument.
                        thor_args = "-c 15 " + 
                            selected_modules_param + " " + additional_paths_param + " " +

                            "--jsonfile --nohtml " +
                            get_shim_cache_param + " " + quick_mode_param + " " + output_param + " " +
                            all_drives_param + " " + soft_mode_param + " " + low_disk_priority_param + " " +
                            low_priority_param + " " + very_low_priority_param + " " + only_scan_diff_param + " " +
                            full_registry_param + " " + full_process_integrity_param + " " + asgard_hostname_param + " " +
                            asgard_token_param + " " + portal_token_param;
                    }





                    // The scanner folder's config\directory-excludes.cfg is rewritten on every
                    // run, with the policy text when given and emptied otherwise, so exclusions
                    // from an earlier policy do not carry over. A missing config folder makes the
                    // write throw, which only logs.
                    var directory_excludes = policy_config["directory_excludes"]?.ToString();
                    if (!TextValidator.IsEmpty(directory_excludes)) {
                        try {
                            File.WriteAllText(Path.Combine(thor_folder_path, "config", "directory-excludes.cfg"), directory_excludes);
                        }
                        catch (Exception ex) {
                            this.logger.AddException(ex);
                            this.logger.Add("error: " + ex.Message + (ex.InnerException == null ? "" : "\n\tinner message: " + ex.InnerException.Message) + "\n\tstack trace: " + ex.StackTrace);
                        }
                    }
                    else {
                        try {
                            File.WriteAllText(Path.Combine(thor_folder_path, "config", "directory-excludes.cfg"), "");
                        }
                        catch (Exception ex) {
                            this.logger.AddException(ex);
                            this.logger.Add("error: " + ex.Message + (ex.InnerException == null ? "" : "\n\tinner message: " + ex.InnerException.Message) + "\n\tstack trace: " + ex.StackTrace);
                        }
                    }




                    // Same overwrite-or-empty rule, applied to config\false_positive_filters.cfg.
                    var false_positive_filters = policy_config["false_positive_filters"]?.ToString();
                    if (!TextValidator.IsEmpty(false_positive_filters)) {
                        try {
                            File.WriteAllText(Path.Combine(thor_folder_path, "config", "false_positive_filters.cfg"), false_positive_filters);
                        }
                        catch (Exception ex) {
                            this.logger.AddException(ex);
                            this.logger.Add("error: " + ex.Message + (ex.InnerException == null ? "" : "\n\tinner message: " + ex.InnerException.Message) + "\n\tstack trace: " + ex.StackTrace);
                        }
                    }
                    else {
                        try {
                            File.WriteAllText(Path.Combine(thor_folder_path, "config", "false_positive_filters.cfg"), "");
                        }
                        catch (Exception ex) {
                            this.logger.AddException(ex);
                            this.logger.Add("error: " + ex.Message + (ex.InnerException == null ? "" : "\n\tinner message: " + ex.InnerException.Message) + "\n\tstack trace: " + ex.StackTrace);
                        }
                    }


                    // Extra YAML settings apply only to built command lines. They are written to
                    // custom_configuration.yml inside this scan's output folder, which is why that
                    // folder had to be created above, and the file is passed with -t. With a
                    // custom command they are ignored.
                    var configuration_settings = policy_config["configuration_settings"]?.ToString();
                    if (!TextValidator.IsEmpty(configuration_settings) && !thor_args_custom_cmd_enabled) {
                        try {
                            var yml_path = Path.Combine(this.temp_output_folder, "custom_configuration.yml");
                            File.WriteAllText(yml_path, configuration_settings);

                            thor_args += " -t \"" + yml_path + "\"";
                        }
                        catch (Exception ex) {
                            this.logger.AddException(ex);
                            this.logger.Add("error: " + ex.Message + (ex.InnerException == null ? "" : "\n\tinner message: " + ex.InnerException.Message) + "\n\tstack trace: " + ex.StackTrace);
                        }
                    }




                    // Every other folder under the output root is removed, keeping this scan's
                    // folder (which holds the YAML file) and the one found in use. Folders that
                    // cannot be deleted are logged and left for a later run.
                    var tempOutputRootDirectories = Directory.GetDirectories(temp_output_root_folder);
                    foreach (var tempOutputRootDirectory in tempOutputRootDirectories)
                    {
                        // The folder a still running scan writes to stays: its results are read below.
                        if (string.Equals(tempOutputRootDirectory, this.temp_output_folder, StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(tempOutputRootDirectory, possible_thor_dir, StringComparison.OrdinalIgnoreCase)) {
                            continue;
                        }

                        try {
                            Directory.Delete(tempOutputRootDirectory, true);
                        }
                        catch (Exception ex) {
                            this.logger.AddException(ex);
                            this.logger.Add("error: " + ex.Message + (ex.InnerException == null ? "" : "\n\tinner message: " + ex.InnerException.Message) + "\n\tstack trace: " + ex.StackTrace);
                        }
                    }



                    // Logged copy of the arguments with each non-empty token value replaced by
                    // ***. Empty values are skipped because String.Replace throws on an empty
                    // search string. thor_args itself keeps the real values.
                    var logged_thor_args = thor_args ?? "";
                    foreach (var secret_key in new[] { "asgard_token", "portal_token" })
                    {
                        var secret_value = policy_config[secret_key]?.ToString();
                        if (!string.IsNullOrEmpty(secret_value)) {
                            logged_thor_args = logged_thor_args.Replace(secret_value, "***");
                        }
                    }
                    this.logger.Add("thor_args: " + logged_thor_args);



                    try {
                        // Looks for a running process named like the executable without its
                        // extension, e.g. thor64-lite. When one exists no new scan starts; this
                        // run waits for that process and later reads its output instead.
                        var thor_process = ProcessHelper.FindProcess(this.logger, Path.GetFileNameWithoutExtension(thor_path), null);
                        System.Diagnostics.Process proc = null;
                        if (thor_process != null) {
                            this.logger.Add("running thor process found!");

                            var process_line = ProcessHelper.GetCommandLine(this.logger, thor_process.Id);
                            proc = thor_process;


                            // Cleared so a failed lookup below can be detected. The folder created
                            // for this run is then left behind, and the cleanup in a later run
                            // removes it.
                            this.temp_output_folder = null;

                            // The folder holding an undeletable CSV file is taken as the running
                            // scan's output. The command line is parsed only when no such folder
                            // was found.
                            if (possible_thor_dir != null) {
                                this.temp_output_folder = possible_thor_dir;
                            }
                            else {
                                if (process_line != null) {
                                    try {
                                        // Takes the text after the first "-e", cuts it at the next
                                        // '-', then trims blanks and quotes. Example: ... -c 15
                                        // --jsonfile --nohtml -e "C:\t\output\ab12" --lowprio
                                        // yields C:\t\output\ab12. A command line without "-e"
                                        // throws on index 1; the empty catch leaves the field
                                        // null, and the run ends with false.
                                        this.temp_output_folder = process_line.Split(new string[] { "-e" }, StringSplitOptions.RemoveEmptyEntries)[1].Split('-')[0].Trim().Trim('"');
                                    }
                                    catch { }
                                }

                                if (this.temp_output_folder == null) {
                                    this.logger.Add("running thor process command line parse is not successful. command line: \"" + process_line + "\"");
                                    this.logger.Add("terminating process...");
                                    return false;
                                }
                            }

                            this.logger.Add("temp_output_folder of running thor process: \"" + this.temp_output_folder + "\"");
                        }
                        else {
                            // With UseShellExecute false the executable is started directly with
                            // thor_args, and CreateNoWindow false leaves its console window
                            // visible.
                            var start = new System.Diagnostics.ProcessStartInfo(thor_path);
                            start.Arguments = thor_args;
                            start.CreateNoWindow = false;
                            start.UseShellExecute = false;

                            proc = System.Diagnostics.Process.Start(start);
                        }

                        // Blocks until the started or attached scanner exits, then waits another
                        // 30 seconds before output is read. An exception here is only logged, and
                        // parsing is still attempted.
                        proc.WaitForExit();
                        System.Threading.Thread.Sleep(30000);
                    }
                    catch (Exception ex) {
                        this.logger.AddException(ex);
                        this.logger.Add("error: " + ex.Message + (ex.InnerException == null ? "" : "\n\tinner message: " + ex.InnerException.Message) + "\n\tstack trace: " + ex.StackTrace);
                    }




                    // read outputs, parse, send entries
                    var outputFile = (FileInfo)null;
                    var outputFileContent = (string[])null;



                    var newEntries = new List<JObject>();
                    var filteredEntries = new List<JObject>();




                    this.logger.Add("parsing results...");
                    try {
                        var temp_folder = new DirectoryInfo(this.temp_output_folder);
                        // Only the first *.json file in the scan folder is read, one JSON object
                        // per line. Without such a file the run ends with false.
                        outputFile = temp_folder.GetFiles("*.json").FirstOrDefault();
                        if (outputFile != null) {
                            this.logger.Add("found json results file");

                            outputFileContent = File.ReadAllLines(outputFile.FullName);
                        }
                        else {
                            this.logger.Add("cannot find json results file");
                            this.logger.Add("finished");
                            return false;
                        }



                        var propertyNamesCheckedList = new List<string>();

                        if (outputFileContent != null && outputFileContent.Length > 0) {
                            foreach (var eachLine in outputFileContent)
                            {
                                try {
                                    // A line that is not a valid JSON object throws here and is
                                    // skipped as a whole, with a log entry.
                                    var lineParsedEntries = JObject.Parse(eachLine).Properties().ToList();


                                    // Counts numbered key suffixes by searching the raw line for
                                    // _1":, _2": and so on, stopping at the first missing number.
                                    // Example: keys file_1, score_1, file_2 and score_2 give
                                    // markers _1 and _2, so the line yields two entries. With _1
                                    // and _3 but no _2, only _1 becomes a marker, and the _3 keys
                                    // are treated as shared keys.
                                    var isStillHasEntry = true;
                                    var entryCount = 0;
                                    var entryMarkers = new List<string>();
                                    while (isStillHasEntry) {
                                        entryCount++;
                                        isStillHasEntry = eachLine.Contains(string.Format("_{0}\":", entryCount));
                                        if (isStillHasEntry) {
                                            entryMarkers.Add(string.Format("_{0}", entryCount));
                                        }
                                    }






                                    // Builds one entry per marker, or exactly one when there are
                                    // none. Keys without an underscore, and keys that end in no
                                    // marker, are shared and copied into every entry under their
                                    // lowercase name. A key ending in this entry's own suffix
                                    // loses the suffix and gains a file_ prefix, and keys of other
                                    // numbers are left out. Example for a=1: score_1 becomes
                                    // file_score, file_1 becomes file_file, image_path stays,
                                    // score_2 is skipped.
                                    for (int a = 1; a <= Math.Max(1, entryMarkers.Count); a++) {
                                        var newEntry = new JObject();
                                        foreach (var eachParsedEntry in lineParsedEntries)
                                        {
                                            var keyName = eachParsedEntry.Name.ToLower();



                                            // The time key is never copied, so it reaches neither
                                            // original_data nor the entry hash.
                                            if (keyName == "time") {
                                                continue;
                                            }


                                            if (!keyName.Contains("_") || keyName.EndsWith(string.Format("_{0}", a)) ||
                                                keyName.Contains("_") && !entryMarkers.Any(keyName.EndsWith)) {

                                                if (keyName.EndsWith(string.Format("_{0}", a))) {
                                                    var newPropName = (string)null;
                                                    try {
                                                        // Replace removes every occurrence of the suffix,
                                                        // not only the trailing one. JObject.Add throws when
                                                        // two keys map to the same name, for example Level
                                                        // and level after lowercasing; the first value is
                                                        // kept and the clash is logged.
                                                        newPropName = "file_" + keyName.Replace(string.Format("_{0}", a), "");

                                                        newEntry.Add(newPropName, eachParsedEntry.Value);
                                                    }
                                                    catch (Exception ex) {
                                                        if (!propertyNamesCheckedList.Contains(newPropName)) {
                                                            propertyNamesCheckedList.Add(newPropName);
                                                        }
                                                        this.logger.AddException(ex);
                                                        this.logger.Add("error: " + ex.Message + (ex.InnerException == null ? "" : "\n\tinner message: " + ex.InnerException.Message) + "\n\tstack trace: " + ex.StackTrace);
                                                    }
                                                }
                                                else {
                                                    try {
                                                        newEntry.Add(keyName, eachParsedEntry.Value);
                                                    }
                                                    catch (Exception ex) {
                                                        if (!propertyNamesCheckedList.Contains(keyName)) {
                                                            propertyNamesCheckedList.Add(keyName);
                                                        }
                                                        this.logger.AddException(ex);
                                                        this.logger.Add("error: " + ex.Message + (ex.InnerException == null ? "" : "\n\tinner message: " + ex.InnerException.Message) + "\n\tstack trace: " + ex.StackTrace);
                                                    }

                                                }
                                            }



                                        }
                                        newEntries.Add(newEntry);
                                    }
                                }
                                catch (Exception ex) {
                                    this.logger.AddException(ex);
                                    this.logger.Add("error: " + ex.Message + (ex.InnerException == null ? "" : "\n\tinner message: " + ex.InnerException.Message) + "\n\tstack trace: " + ex.StackTrace);
                                }
                            }
                        }
                        else {
                            this.logger.Add("output file content is null or empty.");
                        }



                        // The threshold defaults to "2" when the policy has none. If the text is
                        // not an integer, TryParse sets min_collection_level to 0 and every level
                        // passes. Example: "3" keeps only Warning and Alert findings.
                        var min_collection_level_setting = policy_config["min_collection_level"]?.ToString().Trim();
                        if (min_collection_level_setting == null) {
                            min_collection_level_setting = "2";
                        }
                        var min_collection_level = 1;
                        var isMinLevelParsed = Int32.TryParse(min_collection_level_setting, out min_collection_level);



                        if (newEntries.Count > 0) {
                            foreach (var eachEntry in newEntries)
                            {
                                try {
                                    // A finding without a level counts as Info (1), so the default
                                    // threshold of 2 drops it.
                                    var entryLevelText = eachEntry["level"]?.ToString() ?? "Info";
                                    var entryLevel = severityMap[entryLevelText];

                                    // A finding without a module is matched as "unknown", which is
                                    // not in the list, so it is dropped.
                                    var isModuleAllowed = selected_modules.Contains(eachEntry["module"]?.ToString() ?? "unknown");
                                    if (!isModuleAllowed) {
                                        continue;
                                    }

                                    var isLevelAllowed = entryLevel >= min_collection_level;
                                    if (!isLevelAllowed) {
                                        continue;
                                    }



                                    var newEntry = new JObject();

                                    // asset_guid comes from the job config. The next five fields
                                    // are copied from the finding as they are, and are null when
                                    // absent.
                                    newEntry.Add("asset_guid", jo["asset_guid"]?.ToString());
                                    newEntry.Add("hostname", eachEntry["hostname"]);
                                    newEntry.Add("level", eachEntry["level"]);
                                    newEntry.Add("module", eachEntry["module"]);
                                    newEntry.Add("message", eachEntry["message"]);
                                    newEntry.Add("scanid", eachEntry["scanid"]);



                                    // FieldLookup.GetJToken receives candidate keys in order,
                                    // including the file_-prefixed forms produced by the splitting
                                    // above. A null result leaves the output field out.
                                    var finding_type = FieldLookup.GetJToken(eachEntry, new[] { "type" });
                                    if (finding_type != null) {
                                        newEntry.Add("type", finding_type);
                                    }

                                    var finding_location = FieldLookup.GetJToken(eachEntry, new[] { "location" });
                                    if (finding_location != null) {
                                        newEntry.Add("location", finding_location);
                                    }


                                    var tmp_finding_score = FieldLookup.GetJToken(eachEntry, new[] { "score" });
                                    if (tmp_finding_score != null) {
                                        var open_priority_score_int = 0;
                                        // Numeric fields (score, subscore, connection_count,
                                        // file_size) are added only when their text parses as a
                                        // 32-bit integer. Anything else, such as a decimal or an
                                        // overflowing size, is silently left out.
                                        if (Int32.TryParse(tmp_finding_score.ToString(), out open_priority_score_int)) {
                                            newEntry.Add("score", open_priority_score_int);
                                        }
                                    }


                                    var finding_thorname = FieldLookup.GetJToken(eachEntry, new[] { "name", "file_name" });
                                    if (finding_thorname != null) {
                                        newEntry.Add("thor_name", finding_thorname);
                                    }

                                    var finding_rulename = FieldLookup.GetJToken(eachEntry, new[] { "rulename", "file_rulename", "rule" });
                                    if (finding_rulename != null) {
                                        newEntry.Add("rule_name", finding_rulename);
                                        // classification_state 32 is set whenever any rule name is
                                        // present, and only then.
                                        newEntry.Add("classification_state", 32);
                                    }

                                    var finding_author = FieldLookup.GetJToken(eachEntry, new[] { "author", "file_author" });
                                    if (finding_author != null) {
                                        newEntry.Add("author", finding_author);
                                    }

                                    var finding_reason = FieldLookup.GetJToken(eachEntry, new[] { "reason", "file_reason" });
                                    if (finding_reason != null) {
                                        newEntry.Add("reason", finding_reason);
                                    }

                                    var finding_subscore = FieldLookup.GetJToken(eachEntry, new[] { "subscore", "file_subscore" });
                                    if (finding_subscore != null) {
                                        var subscore = 0;
                                        if (Int32.TryParse(finding_subscore.ToString(), out subscore)) {
                                            newEntry.Add("subscore", subscore);
                                        }
                                    }

                                    var finding_reference = FieldLookup.GetJToken(eachEntry, new[] { "reference", "file_reference", "file_ref", "ref" });
                                    if (finding_reference != null) {
                                        newEntry.Add("reference", finding_reference);
                                    }

                                    var finding_matched = FieldLookup.GetJToken(eachEntry, new[] { "matched", "file_matched" });
                                    if (finding_matched != null) {
                                        newEntry.Add("matched", finding_matched);
                                    }

                                    var finding_ruledate = FieldLookup.GetJToken(eachEntry, new[] { "ruledate", "file_ruledate" });
                                    if (finding_ruledate != null) {
                                        newEntry.Add("rule_date", finding_ruledate);
                                    }

                                    var finding_ruletags = FieldLookup.GetJToken(eachEntry, new[] { "ruletags", "file_ruletags" });
                                    if (finding_ruletags != null) {
                                        newEntry.Add("rule_tags", finding_ruletags);
                                    }

                                    var finding_image = FieldLookup.GetJToken(eachEntry, new[] { "image", "file_image" });
                                    if (finding_image != null) {
                                        newEntry.Add("image", finding_image);
                                    }

                                    var finding_image_path = FieldLookup.GetJToken(eachEntry, new[] { "image_path", "file_image_path" });
                                    if (finding_image_path != null) {
                                        newEntry.Add("image_path", finding_image_path);
                                    }

                                    var finding_image_name = FieldLookup.GetJToken(eachEntry, new[] { "image_name", "file_image_name" });
                                    if (finding_image_name != null) {
                                        newEntry.Add("image_name", finding_image_name);
                                    }

                                    var finding_connection_count = FieldLookup.GetJToken(eachEntry, new[] { "connection_count", "file_connection_count" });
                                    if (finding_connection_count != null) {
                                        var connection_count = 0;
                                        if (Int32.TryParse(finding_connection_count.ToString(), out connection_count)) {
                                            newEntry.Add("connection_count", connection_count);
                                        }
                                    }

                                    var finding_listen_ports = FieldLookup.GetJToken(eachEntry, new[] { "listen_ports", "file_listen_ports" });
                                    if (finding_listen_ports != null) {
                                        newEntry.Add("listen_ports", finding_listen_ports);
                                    }

                                    var finding_command = FieldLookup.GetJToken(eachEntry, new[] { "command", "file_command", "cmd", "file_cmd" });
                                    if (finding_command != null) {
                                        newEntry.Add("command_line", finding_command);
                                    }

                                    var finding_arguments = FieldLookup.GetJToken(eachEntry, new[] { "arguments", "file_arguments" });
                                    if (finding_arguments != null) {
                                        newEntry.Add("arguments", finding_arguments);
                                    }

                                    var finding_entry = FieldLookup.GetJToken(eachEntry, new[] { "entry", "file_entry" });
                                    if (finding_entry != null) {
                                        newEntry.Add("entry", finding_entry);
                                    }

                                    var finding_launch_string = FieldLookup.GetJToken(eachEntry, new[] { "launch_string", "file_launch_string" });
                                    if (finding_launch_string != null) {
                                        newEntry.Add("launch_string", finding_launch_string);
                                    }




                                    var finding_matched_strings = FieldLookup.GetJToken(eachEntry, new[] { "matched_strings", "file_matched_strings" });
                                    if (finding_matched_strings != null) {
                                        newEntry.Add("matched_strings", finding_matched_strings);
                                    }


                                    var finding_md5 = FieldLookup.GetJToken(eachEntry, new[] { "md5", "file_md5" });
                                    if (finding_md5 != null) {
                                        newEntry.Add("hash_md5", finding_md5);
                                    }

                                    var finding_sha1 = FieldLookup.GetJToken(eachEntry, new[] { "sha1", "file_sha1" });
                                    if (finding_sha1 != null) {
                                        newEntry.Add("hash_sha1", finding_sha1);
                                    }

                                    var finding_sha256 = FieldLookup.GetJToken(eachEntry, new[] { "sha256", "file_sha256" });
                                    if (finding_sha256 != null) {
                                        newEntry.Add("hash_sha256", finding_sha256);
                                    }

                                    // The path lookup also accepts image_path and file, so a
                                    // process finding can yield a file_path from its image path.
                                    var finding_path = FieldLookup.GetJToken(eachEntry, new[] { "path", "file_path", "image_path", "file_image_path", "file", "file_file" });
                                    if (finding_path != null) {
                                        newEntry.Add("file_path", finding_path);

                                        try {
                                            // File facts are added only when the path exists on
                                            // this machine at parse time: UTC creation and write
                                            // times in round-trip "O" format, plus name and
                                            // extension. An invalid path string makes FileInfo
                                            // throw, and the empty catch skips all of these
                                            // fields.
                                            var tmp_file = new FileInfo(finding_path.ToString());
                                            if (tmp_file.Exists) {
                                                newEntry.Add("file_created", tmp_file.CreationTime.ToUniversalTime().ToString("O"));
                                                newEntry.Add("file_modified", tmp_file.LastWriteTime.ToUniversalTime().ToString("O"));
                                                newEntry.Add("file_name", tmp_file.Name);
                                                newEntry.Add("file_extension", tmp_file.Extension);
                                                newEntry.Add("file_exists", tmp_file.Exists.ToString().ToLower());
                                                newEntry.Add("is_deleted", tmp_file.Exists ? 0 : 1);


                                                // Signature fields need a sigcheck path, so they
                                                // never appear outside agent mode. The signed and
                                                // valid flags become 1 or 0 by exact text match with
                                                // "Signed" and "Valid".
                                                if (!TextValidator.IsEmpty(sigcheck_exe_path)) {
                                                    var fileProperties = SigCheckHelper.GetFilePropertiesAsJObject(sigcheck_exe_path, tmp_file.FullName);
                                                    if (fileProperties != null) {
                                                        newEntry.Add("is_signed", (fileProperties["Verified"]?.ToString() == "Signed") ? 1 : 0);
                                                        newEntry.Add("signed_date", EndPointDataCollector.Helpers.DateTimeHelper.ParseDateString(fileProperties["Signing date"]?.ToString(), null).ToJSONTime());
                                                        newEntry.Add("signature", fileProperties["Signature"]?.ToString());
                                                        newEntry.Add("signature_status", (fileProperties["Signature Status"]?.ToString() == "Valid") ? 1 : 0);
                                                    }
                                                }
                                            }
                                        }
                                        catch { }
                                    }




                                    // The hashes are stored twice, under hash_* and file_hash_*
                                    // names.
                                    if (finding_md5 != null) {
                                        newEntry.Add("file_hash_md5", finding_md5);
                                    }

                                    if (finding_sha1 != null) {
                                        newEntry.Add("file_hash_sha1", finding_sha1);
                                    }

                                    if (finding_sha256 != null) {
                                        newEntry.Add("file_hash_sha256", finding_sha256);
                                    }


                                    var finding_imphash = FieldLookup.GetJToken(eachEntry, new[] { "imphash", "file_imphash" });
                                    if (finding_imphash != null) {
                                        newEntry.Add("file_hash_imphash", finding_imphash);
                                    }


                                    // The fallback key "type" is the same one used for the finding
                                    // type above, so a finding with only a type field gets it in
                                    // both type and file_type.
                                    var finding_file_type = FieldLookup.GetJToken(eachEntry, new[] { "file_type", "type" });
                                    if (finding_file_type != null) {
                                        newEntry.Add("file_type", finding_file_type);
                                    }

                                    var finding_file_size = FieldLookup.GetJToken(eachEntry, new[] { "file_size", "size" });
                                    if (finding_file_size != null) {
                                        var file_size = 0;
                                        if (Int32.TryParse(finding_file_size.ToString(), out file_size)) {
                                            newEntry.Add("file_size", file_size);
                                        }
                                    }







                                    var finding_file_firstbytes = FieldLookup.GetJToken(eachEntry, new[] { "file_firstbytes", "firstbytes" });
                                    if (finding_file_firstbytes != null) {
                                        newEntry.Add("file_firstbytes", finding_file_firstbytes);
                                    }


                                    var finding_file_owner = FieldLookup.GetJToken(eachEntry, new[] { "file_owner", "owner" });
                                    if (finding_file_owner != null) {
                                        newEntry.Add("file_owner", finding_file_owner);
                                    }

                                    var finding_file_company = FieldLookup.GetJToken(eachEntry, new[] { "file_company", "company" });
                                    if (finding_file_company != null) {
                                        newEntry.Add("file_company", finding_file_company);
                                    }

                                    var finding_file_desc = FieldLookup.GetJToken(eachEntry, new[] { "file_desc", "desc" });
                                    if (finding_file_desc != null) {
                                        newEntry.Add("file_desc", finding_file_desc);
                                    }

                                    var finding_file_legal_copyright = FieldLookup.GetJToken(eachEntry, new[] { "file_legal_copyright", "legal_copyright" });
                                    if (finding_file_legal_copyright != null) {
                                        newEntry.Add("file_legal_copyright", finding_file_legal_copyright);
                                    }

                                    var finding_file_product = FieldLookup.GetJToken(eachEntry, new[] { "file_product", "product" });
                                    if (finding_file_product != null) {
                                        newEntry.Add("file_product", finding_file_product);
                                    }

                                    var finding_file_original_name = FieldLookup.GetJToken(eachEntry, new[] { "file_original_name", "original_name" });
                                    if (finding_file_original_name != null) {
                                        newEntry.Add("file_original_name", finding_file_original_name);
                                    }

                                    var finding_file_internal_name = FieldLookup.GetJToken(eachEntry, new[] { "file_internal_name", "internal_name" });
                                    if (finding_file_internal_name != null) {
                                        newEntry.Add("file_internal_name", finding_file_internal_name);
                                    }

                                    var finding_file_tags = FieldLookup.GetJToken(eachEntry, new[] { "file_tags", "tags" });
                                    if (finding_file_tags != null) {
                                        newEntry.Add("file_tags", finding_file_tags);
                                    }

                                    var finding_file_last_saved_by = FieldLookup.GetJToken(eachEntry, new[] { "file_last_saved_by", "last_saved_by" });
                                    if (finding_file_last_saved_by != null) {
                                        newEntry.Add("file_last_saved_by", finding_file_last_saved_by);
                                    }

                                    // A scanner-provided entropy that parses as a float wins.
                                    // Without one, and with a path, the entropy comes from
                                    // GetFileEntropy on the file with 10485760 as its second
                                    // argument. A value that is present but unparsable adds
                                    // nothing and does not fall back.
                                    var finding_file_entropy = FieldLookup.GetJToken(eachEntry, new[] { "file_entropy", "entropy" });
                                    if (finding_file_entropy != null) {
                                        var file_entropy = 0.0f;
                                        if (float.TryParse(finding_file_entropy.ToString(), out file_entropy)) {
                                            newEntry.Add("file_entropy", file_entropy);
                                        }
                                    }
                                    else if (finding_path != null) {
                                        var file_path = finding_path.ToString();

                                        var entropy = ForensicsHelpers.LogSession.GetFileEntropy(file_path, 10485760);
                                        newEntry.Add("file_entropy", entropy);
                                    }

                                    var finding_file_content_type = FieldLookup.GetJToken(eachEntry, new[] { "file_content_type", "content_type" });
                                    if (finding_file_content_type != null) {

                                        newEntry.Add("file_content_type", finding_file_content_type);
                                    }






                                    // The parent path is kept as given and its file name is
                                    // derived by FileInfo. An invalid path only skips
                                    // parent_file_name.
                                    var finding_file_parent = FieldLookup.GetJToken(eachEntry, new[] { "file_parent", "parent" });
                                    if (finding_file_parent != null) {
                                        newEntry.Add("parent_file_path", finding_file_parent);

                                        try {
                                            var file_parent_info = new FileInfo(finding_file_parent.ToString());

                                            newEntry.Add("parent_file_name", file_parent_info.Name);
                                        }
                                        catch { }
                                    }





                                    // The whole split entry, minus the time key, travels along for
                                    // the receiver.
                                    newEntry.Add("original_data", eachEntry);



                                    // Identity of a finding: twenty values joined with
                                    // underscores, missing ones as empty text, so findings that
                                    // differ only in fields outside this list get the same hash.
                                    // session is read from the scanner entry because it is never
                                    // copied into newEntry.
                                    var data_text = newEntry["hostname"]?.ToString() + "_" +
                                        newEntry["level"]?.ToString() + "_" +
                                        newEntry["module"]?.ToString() + "_" +
                                        newEntry["message"]?.ToString() + "_" +
                                        newEntry["type"]?.ToString() + "_" +
                                        newEntry["command_line"]?.ToString() + "_" +
                                        newEntry["parent_file_name"]?.ToString() + "_" +
                                        newEntry["file_name"]?.ToString() + "_" +
                                        newEntry["file_owner"]?.ToString() + "_" +
                                        newEntry["file_path"]?.ToString() + "_" +
                                        eachEntry["session"]?.ToString() + "_" +
                                        newEntry["hash_sha256"]?.ToString() + "_" +
                                        newEntry["entry"]?.ToString() + "_" +
                                        newEntry["launch_string"]?.ToString() + "_" +
                                        newEntry["location"]?.ToString() + "_" +
                                        newEntry["image_path"]?.ToString() + "_" +
                                        newEntry["arguments"]?.ToString() + "_" +
                                        newEntry["file_sha256"]?.ToString() + "_" +
                                        newEntry["reason"]?.ToString() + "_" +
                                        newEntry["reference"]?.ToString();

                                    // The hash doubles as entry_guid. Only the first finding with
                                    // a given hash in this run is kept, and the order of first
                                    // appearance is preserved.
                                    var data_hash = HashUtils.HashCalculator.ComputeHash(data_text);



                                    newEntry.Add("entry_guid", data_hash);

                                    if (!parsed_entries.Contains(data_hash)) {
                                        parsed_entries.Add(data_hash);
                                        filteredEntries.Add(newEntry);
                                    }
                                }
                                catch (Exception ex) {
                                    this.logger.AddException(ex);
                                    this.logger.Add("error: " + ex.Message + (ex.InnerException == null ? "" : "\n\tinner message: " + ex.InnerException.Message) + "\n\tstack trace: " + ex.StackTrace);
                                    this.logger.Add("raw entry: " + eachEntry.ToString(Newtonsoft.Json.Formatting.None));
                                }
                            }
                        }

                    }
                    catch (Exception ex) {
                        this.logger.AddException(ex);
                        this.logger.Add("error: " + ex.Message + (ex.InnerException == null ? "" : "\n\tinner message: " + ex.InnerException.Message) + "\n\tstack trace: " + ex.StackTrace);
                    }


                    this.logger.Add(String.Format("collected entries: {0}", filteredEntries.Count));


                    // Nothing is sent, and results_path is not written, when no finding passed the
                    // filters.
                    if (filteredEntries.Count > 0) {
                        await this.SendEntriesAsync(jo, filteredEntries, false);
                    }




                    // clean temp
                    parsed_entries = null;

                    thor_path = null;
                    thor_folder_path = null;

                    sigcheck_exe_path = null;

                    temp_output_root_folder = null;

                    failedEntriesFilePath = null;
                }
                catch (Exception ex) {
                    this.logger.AddException(ex);
                    this.logger.Add("error: " + ex.Message + (ex.InnerException == null ? "" : "\n\tinner message: " + ex.InnerException.Message) + "\n\tstack trace: " + ex.StackTrace);
                }

                // Reached after the inner try completes or its catch runs; the return statements
                // inside leave before this line.
                ForensicsHelpers.LogSession.End();
            }
            finally {
                // Runs on every exit, including the early returns, so the mutex name is released
                // for the next run.
                mutex.Dispose();
            }
            mutex = null;

            this.logger.Add("thorcollector finished");
            return isFinished;
        }


        /// <summary>
        /// Sends the entries to results_url in batches and returns a boxed bool: false if any batch
        /// failed or the failed entries could not be saved, true otherwise, including when no
        /// results_url is set. With is_failed_entries false it also merges with older failures and
        /// writes results_path; with true it does neither.
        /// </summary>
        private async Task<object> SendEntriesAsync(JObject jo, List<JObject> parsed_entries, bool is_failed_entries) {
            var isSucceed = true;
            var failedEntries = new List<JObject>();


            try {
                var results_url = jo["results_url"]?.ToString();
                if (!TextValidator.IsEmpty(results_url)) {
                    this.logger.Add("sending data...");
                    // Example: 250 entries give batches of 100, 100 and 50, with the last partial
                    // batch added after the loop.
                    var sendBatchCount = 100;


                    var sendBatchFilteredEntries = new List<List<JObject>>();
                    var sendBatchFilteredEntriesTemp = new List<JObject>();

                    foreach (var eachEntry in parsed_entries)
                    {
                        sendBatchFilteredEntriesTemp.Add(eachEntry);

                        if (sendBatchFilteredEntriesTemp.Count >= sendBatchCount) {
                            sendBatchFilteredEntries.Add(sendBatchFilteredEntriesTemp);
                            sendBatchFilteredEntriesTemp = new List<JObject>();
                        }
                    }

                    if (sendBatchFilteredEntriesTemp.Count > 0) {
                        sendBatchFilteredEntries.Add(sendBatchFilteredEntriesTemp);
                    }




                    // Agent payloads carry cmd send_data_thor_results, while the others carry
                    // broker_callback_url from the config. Both send the config's host and this
                    // machine's name.
                    if (from_agent) {
                        foreach (var eachData in sendBatchFilteredEntries)
                        {
                            var apiParams = new JObject();
                            apiParams.Add("cmd", "send_data_thor_results");
                            apiParams.Add("entries", new JArray(eachData));
                            apiParams.Add("host", jo?["host"]);
                            apiParams.Add("hostname", System.Environment.MachineName);

                            try {
                                // A post that fails answers null: its entries are kept as failed ones.
                                if (await ForensicsCollector.APIClient.POST(results_url, apiParams) == null) {
                                    throw new Exception("sending entries failed");
                                }

                                this.logger.Add(String.Format("sent entries: {0}", eachData.Count));
                            }
                            catch (Exception ex) {
                                // A failed batch does not stop the loop. Its entries join
                                // failedEntries, and later batches are still sent.
                                failedEntries.AddRange(eachData);

                                this.logger.AddException(ex);
                                this.logger.Add("error: " + ex.Message + (ex.InnerException == null ? "" : "\n\tinner message: " + ex.InnerException.Message) + "\n\tstack trace: " + ex.StackTrace);
                                isSucceed = false;
                            }

                            this.logger.Add("data sending completed");
                        }
                    }
                    else {
                        foreach (var eachData in sendBatchFilteredEntries)
                        {
                            var apiParams = new JObject();
                            apiParams.Add("entries", new JArray(eachData));
                            apiParams.Add("host", jo?["host"]);
                            apiParams.Add("hostname", System.Environment.MachineName);
                            apiParams.Add("broker_callback_url",  jo["broker_callback_url"]);

                            try {
                                // A post that fails answers null: its entries are kept as failed ones.
                                if (await ForensicsCollector.APIClient.POST(results_url, apiParams) == null) {
                                    throw new Exception("sending entries failed");
                                }

                                this.logger.Add(String.Format("sent entries: {0}", eachData.Count));
                            }
                            catch (Exception ex) {
                                failedEntries.AddRange(eachData);

                                this.logger.AddException(ex);
                                this.logger.Add("error: " + ex.Message + (ex.InnerException == null ? "" : "\n\tinner message: " + ex.InnerException.Message) + "\n\tstack trace: " + ex.StackTrace);
                                isSucceed = false;
                            }

                            this.logger.Add("data sending completed");
                        }
                    }





                    if (failedEntries.Count > 0) {
                        try {
                            // The failure file sits in the parent of temp_output_folder, which is
                            // the output root RunAsync reads at its next start. A write failure
                            // here also makes the call return false.
                            var failedEntriesFile = Path.Combine(Directory.GetParent(this.temp_output_folder).FullName, "failed_entries.json");
                            // Entries of earlier runs that are still unsent stay in the file beside
                            // this run's; a retry of them writes back only the ones that failed again.
                            if (!is_failed_entries && File.Exists(failedEntriesFile)) {
                                failedEntries.InsertRange(0, JsonConvert.DeserializeObject<List<JObject>>(File.ReadAllText(failedEntriesFile)));
                            }
                            var failedEntriesFileContent = JsonConvert.SerializeObject(failedEntries, Newtonsoft.Json.Formatting.None);
                            File.WriteAllText(failedEntriesFile, failedEntriesFileContent);
                        }
                        catch (Exception ex) {
                            this.logger.AddException(ex);
                            this.logger.Add("error on writing failed entries to file.");
                            this.logger.Add("error: " + ex.Message + (ex.InnerException == null ? "" : "\n\tinner message: " + ex.InnerException.Message) + "\n\tstack trace: " + ex.StackTrace);
                            isSucceed = false;
                        }
                    }
                }
                else {
                    // Without results_url nothing is sent or saved as failed, yet isSucceed stays
                    // true and results_path below is still written.
                    this.logger.Add("setting results_url not found. data sending skipped");
                }






                // Only a first send saves entries, as an indented JSON array that replaces the
                // file's previous content. The target directory is created first.
                if (!is_failed_entries) {
                    var results_path = jo["results_path"]?.ToString();
                    if (!TextValidator.IsEmpty(results_path)) {
                        this.logger.Add("saving entries...");
                        try {
                            var results_file = new FileInfo(results_path);
                            results_file.Directory.Create();

                            File.WriteAllText(results_path, new JArray(parsed_entries).ToString(Formatting.Indented));
                            this.logger.Add(string.Format("saved entries: {0}", parsed_entries.Count));
                        }
                        catch (Exception ex) {
                            this.logger.AddException(ex);
                            this.logger.Add("error: " + ex.Message + (ex.InnerException == null ? "" : "\n\tinner message: " + ex.InnerException.Message) + "\n\tstack trace: " + ex.StackTrace);
                        }
                    }
                    else {
                        this.logger.Add("setting results_path not found. data saving skipped");
                    }
                }
            }
            catch (Exception ex) {
                this.logger.AddException(ex);
                this.logger.Add("error while sending data.");
                this.logger.Add("error: " + ex.Message + (ex.InnerException == null ? "" : "\n\tinner message: " + ex.InnerException.Message) + "\n\tstack trace: " + ex.StackTrace);
            }


            return isSucceed;
        }
    }
}
